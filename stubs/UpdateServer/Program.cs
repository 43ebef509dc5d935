// Stand-in for the update service (<apiBase>api.php?action=...), which is not part of this code:
// serves a catalogue folder, signed with the development key whose public half is in trust.json.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using FenraTo.Core;

if (args.Length < 1) { Console.Error.WriteLine("Uso: UpdateServer <pastaDoCatalogo> [url]"); return 1; }
var app = UpdateServer.Start(args[0], args.Length > 1 ? args[1] : TrustConfig.Embedded().ApiBase);
Console.WriteLine("Servidor substituto em " + app.Urls.First());
await app.WaitForShutdownAsync();
return 0;

public static class UpdateServer
{
    // Read once: the key is embedded in this assembly and never changes while it runs.
    static readonly string SigningKey = new StreamReader(typeof(UpdateServer).Assembly.GetManifestResourceStream("dev-signing-key.pem")!).ReadToEnd();

    /// <summary>
    /// Starts the server on url ("http://127.0.0.1:0" takes a free port); Urls holds the address.
    /// The catalogue is read anew on each request, so it may change while the server runs.
    /// </summary>
    public static WebApplication Start(string catalog, string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Urls.Add(url);
        var tokens = new ConcurrentDictionary<string, bool>();
        var folder = Path.GetFullPath(catalog);
        app.MapMethods("/api.php", ["GET", "POST"], (HttpRequest r) => Handle(r, folder, tokens));
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    static async Task<IResult> Handle(HttpRequest r, string catalog, ConcurrentDictionary<string, bool> tokens)
    {
        var release = r.Query["release"].ToString();
        switch (r.Query["action"].ToString())
        {
            case "bootstrap":
                return Signed(Dated(Path.Combine(catalog, "bootstrap.json")));
            case "manifest":
                return await Manifest(catalog, release) is { } manifest ? Signed(manifest) : Error(404, "Versão desconhecida.");
            case "session" when HttpMethods.IsPost(r.Method):
                // Sign-in stand-in: any caller gets a fresh token, kept for the file action.
                var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
                tokens[token] = true;
                return Results.Json(new SessionReply(Guid.NewGuid().ToString("n"), token, "", "Jogador", true, true, "", ""), Json.Options);
            case "file":
                if (!tokens.ContainsKey(r.Headers.Authorization.ToString().Replace("Bearer ", ""))) return Error(401, "Sessão inválida.");
                foreach (var path in List(catalog, release))
                    if (await Authenticity.HashAsync(path, r.HttpContext.RequestAborted) == r.Query["sha"])
                        return Results.File(path, "application/octet-stream", enableRangeProcessing: true);
                return Error(404, "Arquivo desconhecido.");
            default:
                return Error(400, "Ação desconhecida.");
        }
    }

    static string[] List(string catalog, string release)
    {
        var files = Path.Combine(catalog, "releases", release, "files");
        return release.Length > 0 && Path.GetFileName(release) == release && Directory.Exists(files)
            ? Directory.GetFiles(files, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray() : [];
    }

    static JsonObject Dated(string path)
    {
        var document = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        document["expiresAt"] ??= DateTimeOffset.UtcNow.AddDays(1);
        return document;
    }

    // The manifest's files are taken from the release folder itself: path, size and hash.
    static async Task<JsonObject?> Manifest(string catalog, string release)
    {
        var folder = Path.Combine(catalog, "releases", release);
        var paths = List(catalog, release);
        if (paths.Length == 0 || !File.Exists(Path.Combine(folder, "release.json"))) return null;
        var manifest = Dated(Path.Combine(folder, "release.json"));
        var list = new JsonArray();
        foreach (var path in paths)
            list.Add(new JsonObject
            {
                ["path"] = Path.GetRelativePath(Path.Combine(folder, "files"), path).Replace('\\', '/'),
                ["size"] = new FileInfo(path).Length,
                ["sha256"] = await Authenticity.HashAsync(path, default)
            });
        manifest["releaseId"] = release;
        manifest["files"] = list;
        return manifest;
    }

    static IResult Signed(JsonObject document)
    {
        var payload = Encoding.UTF8.GetBytes(document.ToJsonString());
        using var key = ECDsa.Create();
        key.ImportFromPem(SigningKey);
        var signature = key.SignData(payload, HashAlgorithmName.SHA256);
        return Results.Text(Json.Write(new SignedEnvelope("dev", Convert.ToBase64String(payload), Convert.ToBase64String(signature))), "application/json");
    }

    static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
}
