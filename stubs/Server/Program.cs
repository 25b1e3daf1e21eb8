// Stand-in server for what SolreLia talks to and this machine cannot reach: the BelnoRa web API
// (sign-in, session upload, Forza track classification), the update feed (version document and
// installer download), the crash-report server and the SMTP server that "Email Debug Log" uses.
// It listens on this machine only and stores what it gets under the data folder given at start.
// Sign-in checks users.json; track recognition is plain: the nearest point in tracks.json.
//
//   dotnet run --project stubs/Server -- --data DIR [--http-port 5080] [--smtp-port 2587]
//       [--cert PFX] [--version X.Y.Z.W] [--installer PATH]
// Files in the data folder change its answers while it runs: version.txt (the feed's version),
// api-key.txt (the upload key it accepts), tracks.json (the reference points). The last track
// classification request is kept as classify-last.json.
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Storage;

// Reads the options as flag/value pairs, creates the sessions, crash-reports and mail folders,
// loads users.json from beside the program and maps the HTTP routes. It starts the SMTP listener
// in the background only when a certificate is given, then blocks in app.Run until the web host
// stops.
var opts = ParseArgs(args);
string dataDir = Path.GetFullPath(opts.GetValueOrDefault("data", "stand-in-data"));
int httpPort = int.Parse(opts.GetValueOrDefault("http-port", "5080"));
int smtpPort = int.Parse(opts.GetValueOrDefault("smtp-port", "2587"));
// SolreLia's own AssemblyVersion, so that by default the program is up to date.
string defaultVersion = opts.GetValueOrDefault("version", "1.0.0.0");
string installerPath = opts.GetValueOrDefault("installer", null);
string certPath = opts.GetValueOrDefault("cert", null);
const string UploadApiKey = "YOUR_UPLOAD_API_KEY";
const string SmtpUser = "diagnostics.mailbox@example.com";
const string SmtpPassword = "SMTP_APP_PASSWORD";

string sessionsDir = Dir("sessions"), crashDir = Dir("crash-reports"), mailDir = Dir("mail");
var users = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json"))).AsArray();
var sessionLock = new object();

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{httpPort}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

app.MapPost("/api/auth/login", async (HttpRequest req) =>
{
    var body = await ReadJson(req);
    string email = (string)body?["email"], password = (string)body?["password"];
    var user = users.FirstOrDefault(u => string.Equals((string)u["email"], email, StringComparison.OrdinalIgnoreCase)
                                         && (string)u["password"] == password);
    if (user == null)
        return Results.Json(new { message = "Invalid email or password." }, statusCode: 401);
    return Results.Json(new
    {
        token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
        user = new { uid = (string)user["uid"], email = (string)user["email"], displayName = (string)user["displayName"] }
    });
});

app.MapPost("/api/sessions", async (HttpRequest req) =>
{
    string keyFile = Path.Combine(dataDir, "api-key.txt");
    if (req.Headers["X-Api-Key"] != (File.Exists(keyFile) ? File.ReadAllText(keyFile).Trim() : UploadApiKey))
        return Results.Json(new { message = "Invalid API key." }, statusCode: 401);
    JsonObject session;
    try
    {
        Stream body = req.Body;
        if (req.Headers.ContentEncoding.ToString().Contains("gzip"))
            body = new GZipStream(body, CompressionMode.Decompress);
        session = JsonNode.Parse(await new StreamReader(body).ReadToEndAsync()) as JsonObject;
    }
    catch (Exception) { session = null; }
    if (session == null || session["start_time"] == null || session["samples"] is not JsonArray)
        return Results.Json(new { message = "Body is not a session JSON." }, statusCode: 400);

    string key = $"{session["driver_email"]}|{session["track"]}|{session["start_time"]}";
    string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16].ToLowerInvariant();
    string path = Path.Combine(sessionsDir, $"{session["start_time"]}_{id}.json");
    lock (sessionLock)
    {
        if (File.Exists(path))
            return Results.Json(new { message = "Session already exists." }, statusCode: 409);
        File.WriteAllText(path, session.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
    return Results.Json(new { id }, statusCode: 201);
});

app.MapPost("/api/forza/classify-track", async (HttpRequest req) =>
{
    var request = await ReadJson(req);
    File.WriteAllText(Path.Combine(dataDir, "classify-last.json"), request?.ToJsonString() ?? "");
    var first = request?["samples"]?.AsArray().FirstOrDefault();
    if (first == null)
        return Results.Json(new { message = "No samples." }, statusCode: 400);
    // tracks.json in the data folder, when present, replaces the shipped reference points.
    string tracksFile = Path.Combine(dataDir, "tracks.json");
    var tracks = JsonNode.Parse(File.ReadAllText(File.Exists(tracksFile) ? tracksFile
        : Path.Combine(AppContext.BaseDirectory, "tracks.json"))).AsArray();
    if (tracks.Count == 0)
        return Results.Json(new { message = "No reference tracks to classify against." }, statusCode: 503);
    double x = (double)first["x"], z = (double)first["z"];
    var nearest = tracks.OrderBy(t => Math.Pow((double)t["x"] - x, 2) + Math.Pow((double)t["z"] - z, 2)).First();
    return Results.Json(new { trackName = (string)nearest["name"] });
});

app.MapGet("/api/version/solrelia.json", (HttpRequest req) =>
{
    string versionFile = Path.Combine(dataDir, "version.txt");
    string version = File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : defaultVersion;
    return Results.Json(new { version, url = $"{req.Scheme}://{req.Host}/downloads/SolreLia_Setup.exe" });
});

app.MapGet("/downloads/SolreLia_Setup.exe", () =>
    installerPath != null && File.Exists(installerPath)
        ? Results.File(File.ReadAllBytes(installerPath), "application/octet-stream", "SolreLia_Setup.exe")
        : Results.NotFound());

app.MapPost("/api/crash-report", async (HttpRequest req) =>
{
    var report = await ReadJson(req);
    string id = (string)report?["id"] ?? Guid.NewGuid().ToString("N");
    File.WriteAllText(Path.Combine(crashDir, $"{Path.GetFileName(id)}.json"), report?.ToJsonString() ?? "");
    return Results.Ok();
});

if (certPath != null)
{
    var smtpOptions = new SmtpServerOptionsBuilder()
        .ServerName("localhost")
        .Endpoint(e => e.Endpoint(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, smtpPort))
            .Certificate(X509CertificateLoader.LoadPkcs12FromFile(certPath, ""))
#pragma warning disable SYSLIB0039 // TLS 1.0: the most that Mono's SmtpClient offers
            .SupportedSslProtocols(System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls12)
#pragma warning restore SYSLIB0039
            .AllowUnsecureAuthentication(false)
            .AuthenticationRequired(true))
        .Build();
    var services = new SmtpServer.ComponentModel.ServiceProvider();
    services.Add(new MailStore(mailDir));
    services.Add(new DelegatingUserAuthenticator((user, password) => user == SmtpUser && password == SmtpPassword));
    _ = new SmtpServer.SmtpServer(smtpOptions, services).StartAsync(CancellationToken.None);
}

Console.WriteLine($"Stand-in server: http://127.0.0.1:{httpPort}, SMTP {(certPath != null ? smtpPort.ToString() : "off")}, data {dataDir}");
app.Run();

string Dir(string name) => Directory.CreateDirectory(Path.Combine(dataDir, name)).FullName;

static async Task<JsonNode> ReadJson(HttpRequest req)
{
    try { return JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()); }
    catch (Exception) { return null; }
}

static Dictionary<string, string> ParseArgs(string[] args)
{
    var d = new Dictionary<string, string>();
    for (int i = 0; i + 1 < args.Length; i += 2)
        d[args[i].TrimStart('-')] = args[i + 1];
    return d;
}

/// <summary>Stores each received message as an .eml file.</summary>
class MailStore(string dir) : MessageStore
{
    public override async Task<SmtpServer.Protocol.SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
        ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        string path = Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.eml");
        await File.WriteAllBytesAsync(path, buffer.ToArray(), cancellationToken);
        return SmtpServer.Protocol.SmtpResponse.Ok;
    }
}
