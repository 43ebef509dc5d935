// Example: installs the channel's release from the update service into a folder, then verifies it
// and, with --play, starts it. Usage: <folder> [channel] [--play]
using FenraTo.Core;

try
{
    if (args.Length < 1) throw new ArgumentException("Uso: <pasta> [canal] [--play]");
    // The channel is the first argument after the folder that is not "--play", so "<folder> --play
    // beta" also picks beta; with none it is "stable".
    var channel = args.Skip(1).FirstOrDefault(a => a != "--play") ?? "stable";
    using var api = new ApiClient(TrustConfig.Embedded());
    var (bootstrap, _) = await api.BootstrapAsync();
    Console.WriteLine(bootstrap.Message + " (servidor: " + bootstrap.ServerStatus + ")");
    foreach (var news in bootstrap.News) Console.WriteLine("Notícia: " + news.Title);
    // The token is set before installing, because the file action answers 401 without a known
    // Bearer token.
    api.Token = (await api.SendAsync<SessionReply>("session", new { })).Token;
    // The bootstrap maps each channel to a release id, which is then fetched as a signed manifest.
    var (release, raw) = await api.ManifestAsync(bootstrap.Releases[channel]);
    var installer = new Installer(args[0], api.Trust);
    var report = await installer.InstallAsync(raw, api, 0, new Progress<TransferProgress>(p => Console.WriteLine($"{p.Phase} {p.Percent:0}%")));
    Console.WriteLine($"Versão {report.Version}: {report.Downloaded} baixados, {report.Kept} mantidos, {report.Removed} removidos.");
    Console.WriteLine((await installer.MissingAsync(release)).Count + " arquivos diferentes do manifesto.");
    if (args.Contains("--play")) (await installer.PlayAsync(release)).WaitForExit();
}
catch (Exception exception)
{
    // Any failure, from a missing argument to a refused signature, ends with its message and exit
    // code 1.
    Console.Error.WriteLine(exception.Message);
    return 1;
}
return 0;
