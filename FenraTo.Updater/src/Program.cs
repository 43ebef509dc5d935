/*
 * Applies a signed launcher update from the command line, then restarts the launcher. It checks
 * the arguments, confines the envelope and token paths to the launcher root, and verifies the
 * envelope against the embedded trust config. It then waits for the parent launcher to exit,
 * installs the release and re-checks it. Any failure is written to an error file instead.
 */
using System.Diagnostics;
using FenraTo.Core;

// Declared outside the try so the catch block can place its error file under the launcher root
// once it is known.
string? root = null;
try
{
    if (args.Length != 6 || args[0] != "--apply")
        throw new ArgumentException("Uso interno: --apply <parentPID> <launcherRoot> <signedEnvelopeFile> <protectedTokenFile> <apiBase>");
    var parent = int.Parse(args[1]);
    root = SafePaths.Root(args[2]);
    // Both paths are made root-relative with forward slashes before SafePaths.Inside resolves them
    // under the root.
    var signedFile = SafePaths.Inside(root, Path.GetRelativePath(root, Path.GetFullPath(args[3])).Replace('\\','/'), false);
    var tokenPath = SafePaths.Inside(root, Path.GetRelativePath(root, Path.GetFullPath(args[4])).Replace('\\','/'), false);
    var trust = TrustConfig.Embedded();
    if (args[5] != trust.ApiBase) throw new IOException("Origem de atualização não autorizada.");
    var envelope = File.ReadAllText(signedFile);
    var release = Authenticity.Verify<ReleaseManifest>(envelope, trust);
    Authenticity.Validate(release, false);
    if (release.Kind != "launcher" || release.EntryPoint != "FenraTo.Launcher.exe")
        throw new IOException("Pacote não é uma atualização do launcher.");
    try
    {
        // GetProcessById throws ArgumentException when the parent has already exited, so that case
        // is skipped and installation proceeds.
        using var p = Process.GetProcessById(parent);
        if (!p.WaitForExit(60000)) throw new IOException("O launcher ainda está em execução.");
    }
    catch (ArgumentException) { }
    using var api = new ApiClient(trust);
    api.Token = LocalSecret.Unprotect(File.ReadAllText(tokenPath));
    var installer = new Installer(root, trust);
    await installer.InstallAsync(envelope, api, 0, null);
    var missing = await installer.MissingAsync(release, null);
    if (missing.Count != 0) throw new IOException("Falha ao conferir o launcher instalado.");
    // The token file is deleted only after the install and the re-check have both succeeded.
    File.Delete(tokenPath);
    Process.Start(new ProcessStartInfo(SafePaths.Inside(root, release.EntryPoint, true))
    { WorkingDirectory = root, UseShellExecute = false });
}
catch (Exception exception)
{
    // If the failure happened before root was assigned, for example from bad arguments, the error
    // file goes under AppContext.BaseDirectory.
    SafePaths.WriteAtomic(SafePaths.Inside(root ?? AppContext.BaseDirectory,
        "state/updater-error.txt"), "Autoatualização não concluída: " + exception.Message +
        "\nA instalação anterior foi preservada/recuperada quando a aplicação foi iniciada.\n");
    Environment.ExitCode = 1;
}
