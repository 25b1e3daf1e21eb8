/*
 * Holds one crash report as a plain data object, written to and read from JSON under snake_case
 * keys set by the attributes. CrashReporter fills every property when a report is built, and the
 * pending file's name comes from the timestamp, component and id.
 */
using System;
using System.Collections.Generic;

namespace SolreLia
{
    /// <summary>Structured crash report serialized as JSON for submission to the crash report server.</summary>
    public class CrashReport
    {
        [Newtonsoft.Json.JsonProperty("id")]             public string   Id            { get; set; }
        /// <summary>
        /// Set in UTC when the report is built; its seconds-resolution text also starts the pending
        /// file name, so the names sort in the order the reports were made.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("timestamp")]      public DateTime Timestamp     { get; set; }
        [Newtonsoft.Json.JsonProperty("source")]         public string   Source        { get; set; }
        [Newtonsoft.Json.JsonProperty("exception_type")] public string   ExceptionType { get; set; }
        [Newtonsoft.Json.JsonProperty("message")]        public string   Message       { get; set; }
        [Newtonsoft.Json.JsonProperty("stack_trace")]    public string   StackTrace    { get; set; }
        /// <summary>
        /// Holds the newest DebugLog lines, at most about 10 KB by default, in time order and
        /// joined by newlines.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("log_context")]    public string   LogContext     { get; set; }
        [Newtonsoft.Json.JsonProperty("app_version")]    public string   AppVersion    { get; set; }
        [Newtonsoft.Json.JsonProperty("os_version")]     public string   OsVersion     { get; set; }
        [Newtonsoft.Json.JsonProperty("machine_name")]   public string   MachineName   { get; set; }
        [Newtonsoft.Json.JsonProperty("dotnet_version")] public string   DotNetVersion { get; set; }
        [Newtonsoft.Json.JsonProperty("component")]      public string   Component     { get; set; }
        [Newtonsoft.Json.JsonProperty("user_email")]     public string   UserEmail     { get; set; }
        /// <summary>
        /// Holds one label, the component name after a fixed prefix.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("labels")]         public List<string> Labels     { get; set; }
        [Newtonsoft.Json.JsonProperty("device_platform")] public string  DevicePlatform { get; set; }
        /// <summary>
        /// Filled with the machine name, so it always matches MachineName.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("device_model")]   public string  DeviceModel    { get; set; }
    }
}
