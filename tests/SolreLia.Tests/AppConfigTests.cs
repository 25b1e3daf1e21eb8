using System;
using System.IO;
using Xunit;

namespace SolreLia.Tests
{
    /// <summary>AppConfig lives beside SolreLia.exe, here the test output folder; each test starts without one.</summary>
    public class AppConfigTests : IDisposable
    {
        /// <summary>
        /// Taken from a fresh instance so the tests delete the same file that Save writes and Load
        /// reads.
        /// </summary>
        private readonly string _path = new AppConfig().ConfigFilePath;

        public AppConfigTests() => File.Delete(_path);
        public void Dispose() => File.Delete(_path);

        [Fact]
        public void SaveThenLoadGivesSettingsBackWithoutPlainPassword()
        {
            var cfg = new AppConfig { MinSpeedMph = 33, MinLapNumber = 4, Email = "d@x.com", Password = "s3cret-pass", UserUid = "u1", DisplayName = "Dee", AutoUpdate = false };
            cfg.Save();

            // The saved file never holds the password as plain text, yet Load gives it back
            // unchanged.
            Assert.DoesNotContain("s3cret-pass", File.ReadAllText(_path));
            var loaded = AppConfig.Load();
            Assert.Equal(33, loaded.MinSpeedMph);
            Assert.Equal(4, loaded.MinLapNumber);
            Assert.Equal("d@x.com", loaded.Email);
            Assert.Equal("s3cret-pass", loaded.Password);
            Assert.Equal("u1", loaded.UserUid);
            Assert.Equal("Dee", loaded.DisplayName);
            Assert.False(loaded.AutoUpdate);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("{ this is not json")]
        [InlineData("null")]
        public void MissingCorruptOrNullFileGivesDefaults(string content)
        {
            // Null writes nothing, so that case covers a missing file; "null" is valid JSON that
            // holds no object.
            if (content != null) File.WriteAllText(_path, content);

            var cfg = AppConfig.Load();

            Assert.Equal(20, cfg.MinSpeedMph);
            Assert.Equal(2, cfg.MinLapNumber);
            Assert.Equal("", cfg.Email);
            Assert.True(cfg.AutoUpdate);
        }
    }
}
