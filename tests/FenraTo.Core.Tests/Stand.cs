/*
 * Writes release game-1 and a bootstrap into a temp catalogue, starts UpdateServer on a free
 * loopback port and builds a TrustConfig aimed at it. Tests may change the catalogue at any time
 * through Release and Boot, because the server reads it again on each request. SignedIn returns a
 * client with a session token. Raw returns the exact signed manifest text that Installer takes.
 */
using System.Security.Cryptography;
using System.Text;

namespace FenraTo.Core.Tests;

// A catalogue of the test's own in a temp folder, served by the stand-in on a free loopback port.
sealed class Stand
{
    /// <summary>
    /// Written as Game.exe; when run, it writes played.txt in its working directory.
    /// </summary>
    public const string Game = "#!/bin/sh\necho ok > played.txt\n";
    public readonly string Catalog = Temp();
    public readonly TrustConfig Trust;

    public Stand()
    {
        Release("game-1", 1, new() { ["Game.exe"] = Game, ["data/a.bin"] = "aaaa", ["data/b.bin"] = "bbbb" });
        Boot(Hash("Termos"));
        // Requests go to <apiBase>api.php, so the server's address needs a trailing slash.
        Trust = TrustConfig.Embedded() with { ApiBase = UpdateServer.Start(Catalog, "http://127.0.0.1:0").Urls.First() + "/" };
    }

    public static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fenrato-" + Guid.NewGuid().ToString("n"))).FullName;
    /// <summary>
    /// This is the same lower-case hex form Authenticity.HashAsync gives, so Hash("aaaa") equals
    /// the manifest hash of a file written as "aaaa".
    /// </summary>
    public static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// The legal document's content is always "Termos", so only sha = Hash("Termos") gives a
    /// consistent bootstrap; a null expiresAt lets the server add one a day ahead.
    /// </summary>
    public void Boot(string sha, DateTimeOffset? expiresAt = null) => File.WriteAllText(Path.Combine(Catalog, "bootstrap.json"), Json.Write(new
    {
        message = "Olá", serverStatus = "online", expiresAt, launcherRelease = "launcher-1",
        legal = new { setId = "l1", documents = new[] { new { id = "terms", title = "Termos", version = "1", sha256 = sha, content = "Termos" } } },
        releases = new Dictionary<string, string> { ["stable"] = "game-1" }
    }));

    // The first file is the entry point; the version follows the sequence.
    public void Release(string id, long sequence, Dictionary<string, string> files, string kind = "game", string channel = "stable", string minLauncherVersion = "1.0.0", bool mandatory = false)
    {
        var folder = Path.Combine(Catalog, "releases", id);
        foreach (var (path, text) in files)
        {
            var file = Path.Combine(folder, "files", path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, text);
        }
        // Sequence 2 gives version "1.2.0"; releaseId and the file list are left out because the
        // server adds them from the folder.
        File.WriteAllText(Path.Combine(folder, "release.json"), Json.Write(new { kind, channel, version = "1." + sequence + ".0", sequence, minPlayableVersion = "1.0.0", minLauncherVersion, mandatory, entryPoint = files.Keys.First(), notes = "" }));
    }

    public async Task<ApiClient> SignedIn()
    {
        var api = new ApiClient(Trust);
        // The caller owns and disposes the returned client.
        api.Token = (await api.SendAsync<SessionReply>("session", new { })).Token;
        return api;
    }

    public async Task<string> Raw(string release)
    {
        using var api = new ApiClient(Trust);
        // The envelope text exactly as served, which InstallAsync takes.
        return (await api.ManifestAsync(release)).Raw;
    }
}
