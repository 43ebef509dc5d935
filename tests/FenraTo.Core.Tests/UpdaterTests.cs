/*
 * Runs the built updater as a separate dotnet process with --apply and reads its exit code and the
 * error note it writes. The test checks that it refuses a manifest of the wrong kind and an
 * untrusted api base. On a host without DPAPI, it must stop once it reaches the token. The state
 * folder holds the signed launcher manifest and a token file, which each run reuses.
 */
using System.Diagnostics;

namespace FenraTo.Core.Tests;

public class UpdaterTests
{
    [Fact]
    public async Task RefusesWhatIsNotTheTrustedLauncherAndStopsAtTheTokenWithoutDpapi()
    {
        var stand = new Stand();
        stand.Release("launcher-1", 1, new() { ["FenraTo.Launcher.exe"] = "x" }, kind: "launcher");
        var root = Stand.Temp();
        var state = Directory.CreateDirectory(Path.Combine(root, "state")).FullName;
        // Some token content is needed so that a run can get as far as reading it.
        File.WriteAllText(Path.Combine(state, "token.bin"), "dGVzdA==");
        async Task<int> Run(string rootArgument, string apiBase)
        {
            // DOTNET_HOST_PATH, when set, names the dotnet host that is running these tests.
            using var updater = Process.Start(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
                [Path.Combine(AppContext.BaseDirectory, "FenraTo.Updater.dll"), "--apply", int.MaxValue.ToString(), rootArgument, Path.Combine(state, "launcher.json"), Path.Combine(state, "token.bin"), apiBase]);
            await updater.WaitForExitAsync();
            return updater.ExitCode;
        }
        async Task<string> Apply(string release, string apiBase)
        {
            File.WriteAllText(Path.Combine(state, "launcher.json"), await stand.Raw(release));
            // Every refusal exits with 1 and leaves its message in updater-error.txt inside the
            // state folder.
            Assert.Equal(1, await Run(root, apiBase));
            return File.ReadAllText(Path.Combine(state, "updater-error.txt"));
        }
        var trusted = TrustConfig.Embedded().ApiBase;
        // game-1 has kind "game", so it is not a launcher update.
        Assert.Contains("Pacote não é uma atualização do launcher.", await Apply("game-1", trusted));
        // A signed launcher manifest is refused when the api base differs from the embedded one.
        Assert.Contains("Origem de atualização não autorizada.", await Apply("launcher-1", "http://127.0.0.1:1/"));
        // With kind and origin accepted, the run reaches the token, which needs DPAPI and
        // therefore Windows; this case expects a host other than Windows.
        Assert.Contains("DPAPI exige Windows.", await Apply("launcher-1", trusted));
        // A root the parser rejects still ends with the note, under the updater's own folder.
        // Deleted first, so a note left by an earlier run cannot pass for this one.
        var ownNote = Path.Combine(AppContext.BaseDirectory, "state", "updater-error.txt");
        if (File.Exists(ownNote)) File.Delete(ownNote);
        Assert.Equal(1, await Run("", trusted));
        Assert.Contains("Autoatualização não concluída", File.ReadAllText(ownNote));
    }
}
