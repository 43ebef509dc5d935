/*
 * Drives Installer end to end against a Stand catalogue and compares the install folder through
 * Tree, a sorted list of relative paths and contents. Any refused or rolled-back operation must
 * therefore leave the folder exactly as it was. Install signs in, fetches the signed manifest text
 * and installs it, optionally through an installer built with test delegates. Copy snapshots a
 * folder in the middle of an operation, so a crash can be replayed from that snapshot.
 */
namespace FenraTo.Core.Tests;

public class InstallerTests
{
    readonly Stand stand = new();
    readonly string root = Stand.Temp();

    async Task<InstallReport> Install(string release, Installer? installer = null)
    {
        using var api = await stand.SignedIn();
        return await (installer ?? new Installer(root, stand.Trust)).InstallAsync(await stand.Raw(release), api, 0, null);
    }

    // The operation lock is held open while an install runs, so it is left out of copies and views.
    IEnumerable<string> Files(string folder) => Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith("operation.lock")).Order();
    /// <summary>
    /// Each line is "relative=content"; the files are read as text, which suits Stand's small text
    /// files.
    /// </summary>
    string Tree() => string.Join("\n", Files(root).Select(f => Path.GetRelativePath(root, f) + "=" + File.ReadAllText(f)));
    void Copy(string from, string to)
    {
        foreach (var file in Files(from))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    [Fact]
    public async Task InstallsThenUpdatesOnlyWhatChanged()
    {
        // The first install fetches all three of game-1's files; "1.1.0" is the version Stand
        // gives to sequence 1.
        Assert.Equal(new InstallReport(3, 0, 0, "1.1.0"), await Install("game-1"));
        Assert.Equal("game-1", new Installer(root, stand.Trust).Installed()?.Release.ReleaseId);
        stand.Release("game-2", 2, new() { ["Game.exe"] = Stand.Game, ["data/a.bin"] = "AAAA" });
        // game-2 keeps Game.exe, changes data/a.bin and drops data/b.bin, so one file is fetched,
        // one kept and one removed, at version 1.2.0.
        Assert.Equal(new InstallReport(1, 1, 1, "1.2.0"), await Install("game-2"));
        Assert.Equal("AAAA", File.ReadAllText(Path.Combine(root, "data/a.bin")));
        Assert.False(File.Exists(Path.Combine(root, "data/b.bin")));
        // After two installs the history has two lines.
        Assert.Equal(2, File.ReadAllLines(Path.Combine(root, ".fenrato/history.jsonl")).Length);
    }

    [Fact]
    public async Task RefusesDowngradeChannelChangeLowDiskAndAnOldLauncherLeavingTheTree()
    {
        // game-0 has a lower sequence than the installed game-1, beta-1 is on another channel, and
        // game-9 needs launcher 9.0.0 while this build is 1.0.0.
        stand.Release("game-0", 0, new() { ["Game.exe"] = Stand.Game });
        stand.Release("beta-1", 1, new() { ["Game.exe"] = Stand.Game }, channel: "beta");
        stand.Release("game-9", 9, new() { ["Game.exe"] = Stand.Game }, minLauncherVersion: "9.0.0");
        await Install("game-1");
        var before = Tree();
        // The installer built with a delegate that returns 0 covers the low-disk case; every one
        // of the four attempts must throw IOException.
        foreach (var (release, installer) in new[] { ("game-0", null), ("beta-1", null), ("game-1", new Installer(root, stand.Trust, _ => 0)), ("game-9", (Installer?)null) })
            await Assert.ThrowsAsync<IOException>(() => Install(release, installer));
        // None of the refusals may change the installed tree.
        Assert.Equal(before, Tree());
    }

    [Fact]
    public async Task AFaultIsRolledBackAndAnInterruptedInstallIsRecovered()
    {
        await Install("game-1");
        stand.Release("game-2", 2, new() { ["Game.exe"] = Stand.Game, ["data/a.bin"] = "AAAA" });
        var before = Tree();
        var crashed = Stand.Temp();
        // Here the fourth constructor delegate runs during the install: it copies the folder as it
        // is at that moment and then fails, which forces a rollback.
        var faulty = new Installer(root, stand.Trust, null, _ => { Copy(root, crashed); throw new IOException("falha"); });
        await Assert.ThrowsAsync<IOException>(() => Install("game-2", faulty));
        // After the fault, the tree is back to game-1.
        Assert.Equal(before, Tree());
        Directory.Delete(root, true);
        // Restoring the copy taken mid-install puts the folder in the state a crash would leave,
        // with the journal still present.
        Copy(crashed, root);
        Assert.True(File.Exists(Path.Combine(root, ".fenrato/journal.json")));
        var installer = new Installer(root, stand.Trust);
        // Recover must produce the same tree that the rollback did.
        installer.Recover();
        Assert.Equal(before, Tree());
        // CleanTemporary then removes the staging folder.
        installer.CleanTemporary();
        Assert.False(Directory.Exists(Path.Combine(root, ".fenrato/downloads")));
    }

    [Fact]
    public async Task AChangedFileIsFoundBlocksPlayAndIsRepairedAlone()
    {
        await Install("game-1");
        // Editing a.bin after the install makes it differ from the hash in the installed manifest.
        File.WriteAllText(Path.Combine(root, "data/a.bin"), "mexido");
        var installer = new Installer(root, stand.Trust);
        var installed = installer.Installed()!.Value.Release;
        Assert.Equal("data/a.bin", Assert.Single(await installer.MissingAsync(installed)).Path);
        // Play refuses while any file differs, and its message points to repair.
        Assert.Contains("use Reparar", (await Assert.ThrowsAsync<IOException>(() => installer.PlayAsync(installed))).Message);
        // Reinstalling the same release fetches only a.bin and keeps the other two files.
        Assert.Equal(new InstallReport(1, 2, 0, "1.1.0"), await Install("game-1"));
    }

    [Fact]
    public async Task PlayStartsTheEntryPointUnlessNothingIsInstalledOrAnUpdateIsMandatory()
    {
        var installer = new Installer(root, stand.Trust);
        using var api = new ApiClient(stand.Trust);
        var (latest, _) = await api.ManifestAsync("game-1");
        // With nothing installed, Play refuses even a valid manifest.
        Assert.Equal("Instale o cliente primeiro.", (await Assert.ThrowsAsync<IOException>(() => installer.PlayAsync(latest))).Message);
        await Install("game-1");
        // Game.exe is a shell script, so outside Windows it needs the execute bit before it can
        // start.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Path.Combine(root, "Game.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using (var game = await installer.PlayAsync(latest)) await game.WaitForExitAsync();
        // The script writes played.txt relative to its working directory, and the file is found
        // here in the install root.
        Assert.True(File.Exists(Path.Combine(root, "played.txt")));
        // game-2 is mandatory and its sequence 2 is above the installed 1, so Play must refuse it.
        stand.Release("game-2", 2, new() { ["Game.exe"] = Stand.Game }, mandatory: true);
        var mandatory = (await api.ManifestAsync("game-2")).Release;
        Assert.StartsWith("Atualização obrigatória", (await Assert.ThrowsAsync<IOException>(() => installer.PlayAsync(mandatory))).Message);
    }
}
