/*
 * Unit checks of the pure rules: version parsing and play permission, path containment, manifest
 * signatures and validation, and progress percentage. Game builds a manifest that passes Validate,
 * so each case can change a single field to break exactly one rule.
 */
namespace FenraTo.Core.Tests;

public class RulesTests
{
    /// <summary>
    /// The single file's hash is 64 lower-case hex characters, the only form Validate accepts.
    /// </summary>
    static ReleaseManifest Game(string version = "1.0.0", long sequence = 1, string minPlayable = "1.0.0", bool mandatory = false) =>
        new("game", "stable", "game-1", version, sequence, minPlayable, "1.0.0", mandatory, DateTimeOffset.UtcNow.AddDays(1), "Game.exe", [new("Game.exe", 1, new string('a', 64))], "");

    [Fact]
    public void VersionsCountMissingPartsAsZeroAndRuleWhatMayBePlayed()
    {
        Assert.Equal(Versions.Parse("1.2"), Versions.Parse("1.2.0"));
        Assert.Equal(Versions.Parse("1.0.0"), Versions.Launcher);
        Assert.Throws<InvalidDataException>(() => Versions.Parse("um"));
        Assert.True(Versions.CanPlay(Game(), Game("1.1.0", 2)));
        Assert.False(Versions.CanPlay(Game(), Game("1.1.0", 2, mandatory: true)));
        Assert.False(Versions.CanPlay(Game(), Game("2.0.0", 2, "1.5")));
    }

    [Fact]
    public void SafePathsKeepEveryPathInsideItsRoot()
    {
        var root = Stand.Temp();
        Assert.Throws<IOException>(() => SafePaths.Inside(root, "../x"));
        // "../<root name>x/a" resolves to a sibling folder whose path text begins with the root's
        // text; the separator check must reject it.
        Assert.Throws<IOException>(() => SafePaths.Inside(root, "../" + Path.GetFileName(root) + "x/a"));
        // A root given with a trailing separator still yields the plain combined path.
        Assert.Equal(Path.Combine(root, "state", "a.txt"), SafePaths.Inside(root + Path.DirectorySeparatorChar, "state/a.txt"));
        // The cases are an empty path, a leading slash, a drive colon, a backslash, an empty
        // segment, a "." segment, a ".." segment, and the reserved folder written in another case.
        foreach (var path in new[] { "", "/etc/x", "C:/x", "a\\b", "a//b", "./a", "a/../b", ".FenraTo/installed.json" })
            Assert.Throws<InvalidDataException>(() => SafePaths.ValidateRelative(path));
        SafePaths.ValidateRelative("data/a.bin");
        var link = Path.Combine(root, "link");
        // The link points to another temp folder; NoLinks walks up from a.bin, which does not
        // exist yet, and stops at the link.
        Directory.CreateSymbolicLink(link, Stand.Temp());
        Assert.Throws<IOException>(() => SafePaths.NoLinks(Path.Combine(link, "a.bin")));
    }

    [Fact]
    public async Task AuthenticityRefusesForgedEnvelopesAndUnsafeManifests()
    {
        var stand = new Stand();
        using var api = new ApiClient(stand.Trust);
        var (release, raw) = await api.ManifestAsync("game-1");
        var signed = Json.Read<SignedEnvelope>(raw);
        // The payload is swapped for a manifest with version 9.0.0 while the old signature is
        // kept, so VerifyData fails.
        var forged = signed with { Payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Json.Write(release with { Version = "9.0.0" }))) };
        Assert.Throws<InvalidDataException>(() => Authenticity.Verify<ReleaseManifest>(Json.Write(forged), stand.Trust));
        // A different key id is refused before any signature check.
        Assert.Throws<InvalidDataException>(() => Authenticity.Verify<ReleaseManifest>(Json.Write(signed with { KeyId = "outra" }), stand.Trust));
        var expired = Game() with { ExpiresAt = DateTimeOffset.UtcNow.AddDays(-1) };
        // allowExpired lets an expired manifest through; without it, the same manifest fails in
        // the loop below.
        Authenticity.Validate(expired, true);
        var file = Game().Files[0];
        // Each manifest breaks one rule: it is expired, has a path that leaves its root, repeats a
        // path, or names an entry point that is not in the file list.
        foreach (var manifest in new[] { expired, Game() with { Files = [file with { Path = "../Game.exe" }] }, Game() with { Files = [file, file] }, Game() with { EntryPoint = "Outro.exe" } })
            Assert.Throws<InvalidDataException>(() => Authenticity.Validate(manifest));
    }

    [Fact]
    public void PercentIsClampedAndZeroWithoutATotal()
    {
        // 512 of 2048 is 25 percent; 4096 of 2048 is clamped to 100; a total of 0 gives 0 rather
        // than a division by zero.
        Assert.Equal(25, new TransferProgress("", 512, 2048, 0, null).Percent);
        Assert.Equal(100, new TransferProgress("", 4096, 2048, 0, null).Percent);
        Assert.Equal(0, new TransferProgress("", 512, 0, 0, null).Percent);
    }
}
