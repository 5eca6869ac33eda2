// Stand-in of the online server list and the mod's download site (the real services can't be had here).

using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WebServices;

public static class WebServicesApp
{
    static readonly JsonSerializerOptions JsonOut = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static WebApplication Build(string[] args)
    {
        string serversFile = null, versionFile = null, zipFile = null, certOut = null;
        string urls = "https://127.0.0.1:443";
        double ttl = 90;
        for (int i = 0; i < args.Length; i++)
        {
            string name = args[i];
            if (i + 1 >= args.Length) throw new ArgumentException("missing value for " + name);
            string value = args[++i];
            switch (name)
            {
                case "--servers": serversFile = value; break;
                case "--version-file": versionFile = value; break;
                case "--zip": zipFile = value; break;
                case "--ttl": ttl = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture); break;
                case "--urls": urls = value; break;
                case "--cert-out": certOut = value; break;
                default: throw new ArgumentException("unknown option " + name);
            }
        }

        // Everything is read once at start.
        var fileEntries = new List<JsonObject>();
        if (serversFile != null)
        {
            var array = JsonNode.Parse(File.ReadAllText(serversFile)) as JsonArray
                ?? throw new InvalidDataException(serversFile + " does not hold a JSON array");
            foreach (var node in array)
                if (node is JsonObject obj) fileEntries.Add(obj);
        }
        string version = versionFile != null ? File.ReadAllText(versionFile).Trim() : null;
        byte[] zip = zipFile != null ? File.ReadAllBytes(zipFile) : null;
        var heartbeats = new HeartbeatStore(TimeSpan.FromSeconds(ttl));

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        builder.Logging.AddFilter("System", LogLevel.Warning);
        builder.WebHost.UseUrls(urls);

        // The certificate is made when there is an https url, or when --cert-out asks for it.
        bool https = urls.Split(';').Any(u => u.Trim().StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        if (https || certOut != null)
        {
            var cert = MakeCertificate();
            string path = Path.GetFullPath(certOut ?? "webservices-cert.crt");
            File.WriteAllText(path, cert.ExportCertificatePem() + "\n");
            Console.WriteLine("certificate written to " + path);
            builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = cert));
        }

        var app = builder.Build();

        app.MapGet("/api/servers", () =>
        {
            var list = new JsonArray();
            foreach (var e in fileEntries.Concat(heartbeats.Live())) list.Add(e.DeepClone());
            return Json(list);
        });

        app.MapGet("/api/server/{address}", (string address) =>
        {
            var found = fileEntries.Concat(heartbeats.Live())
                .FirstOrDefault(e => Str(e, "ip") + ":" + Str(e, "port") == address);
            return found == null ? Results.NotFound() : Json(found);
        });

        app.MapPost("/api/heartbeat", async (HttpRequest request) =>
        {
            JsonObject body;
            try { body = await JsonNode.ParseAsync(request.Body) as JsonObject; }
            catch (JsonException) { body = null; }
            string steamid = body == null ? null : Str(body, "steamid");
            if (string.IsNullOrEmpty(steamid)) return Results.BadRequest(new { ok = false, error = "steamid missing" });

            string servername = Str(body, "servername") ?? "";
            var entry = new JsonObject
            {
                ["ip"] = "",
                ["port"] = "",
                ["servername"] = servername + " (steam)",
                ["players"] = Int(body, "players"),
                ["maxplayers"] = Int(body, "maxplayers"),
                ["days"] = Int(body, "days"),
                ["time"] = Int(body, "time"),
                ["whitelisted"] = false,
                ["partnertext"] = null,
                ["steam"] = true,
                ["steamid"] = steamid,
            };
            heartbeats.Put(steamid, entry);
            Console.WriteLine($"heartbeat {steamid} {servername} {Int(body, "players")}/{Int(body, "maxplayers")}");
            return Results.Ok(new { ok = true });
        });

        app.MapGet("/static/clientmodversion.txt", () =>
            version == null ? Results.NotFound() : Results.Text(version, "text/plain"));

        app.MapGet("/static/SyteRia.zip", (HttpResponse response) =>
        {
            if (zip == null) return Results.NotFound();
            response.ContentLength = zip.Length;
            return Results.Bytes(zip, "application/zip");
        });

        app.Lifetime.ApplicationStarted.Register(() =>
            Console.WriteLine("listening on " + string.Join(" ", app.Urls)));
        return app;
    }

    static IResult Json(JsonNode node) =>
        Results.Content(node.ToJsonString(JsonOut), "application/json");

    static string Str(JsonObject obj, string name) =>
        obj[name] is JsonValue v ? v.ToString() : null;

    static int Int(JsonObject obj, string name) =>
        obj[name] is JsonValue v && v.TryGetValue(out int i) ? i : 0;

    // Self-signed certificate that is its own root, for the host names the mod calls.
    static X509Certificate2 MakeCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=WebServices stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyCertSign, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var san = new SubjectAlternativeNameBuilder();
        foreach (var host in new[] { "www.serverlist.example", "serverlist.example", "www.modportal.example", "modportal.example", "localhost" })
            san.AddDnsName(host);
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());

        var now = DateTimeOffset.UtcNow;
        using var made = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));
        // Export and load again so that the private key is usable by Kestrel on Linux.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    // Games that sent a heartbeat, listed until the ttl has passed since their last one.
    sealed class HeartbeatStore
    {
        readonly TimeSpan ttl;
        readonly Dictionary<string, (JsonObject Entry, DateTime Seen)> entries = new Dictionary<string, (JsonObject, DateTime)>();

        public HeartbeatStore(TimeSpan ttl) { this.ttl = ttl; }

        public void Put(string steamid, JsonObject entry)
        {
            lock (entries) entries[steamid] = (entry, DateTime.UtcNow);
        }

        public List<JsonObject> Live()
        {
            lock (entries)
            {
                var now = DateTime.UtcNow;
                foreach (var key in entries.Where(p => now - p.Value.Seen >= ttl).Select(p => p.Key).ToList())
                    entries.Remove(key);
                return entries.Values.Select(v => v.Entry).ToList();
            }
        }
    }
}
