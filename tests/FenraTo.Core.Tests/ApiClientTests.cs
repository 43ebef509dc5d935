/*
 * Runs ApiClient against a Stand that serves its own catalogue, checking that the bootstrap and
 * manifests are verified and that errors and downloads behave as expected. xUnit builds a new
 * class instance for each test, so every test gets a fresh Stand and its own server. That lets a
 * test rewrite the catalogue files between calls, since the server reads them again on every
 * request.
 */
namespace FenraTo.Core.Tests;

public class ApiClientTests
{
    readonly Stand stand = new();

    [Fact]
    public async Task BootstrapIsVerifiedAndRefusedWhenCorruptOrExpired()
    {
        using var api = new ApiClient(stand.Trust);
        var (bootstrap, _) = await api.BootstrapAsync();
        Assert.Equal("Olá", bootstrap.Message);
        Assert.Equal("verified_adult", bootstrap.AccessPolicy);
        // The legal document's content stays "Termos" while its hash is that of other text, so the
        // bootstrap must be refused as corrupt.
        stand.Boot(Stand.Hash("Outro texto"));
        Assert.Equal("Documento legal corrompido.", (await Assert.ThrowsAsync<InvalidDataException>(() => api.BootstrapAsync())).Message);
        // The hash is right this time, but the expiry is a minute in the past; the server keeps a
        // given expiresAt and only fills in one a day ahead when none is set.
        stand.Boot(Stand.Hash("Termos"), DateTimeOffset.UtcNow.AddMinutes(-1));
        Assert.Equal("Catálogo de serviços expirado.", (await Assert.ThrowsAsync<InvalidDataException>(() => api.BootstrapAsync())).Message);
    }

    [Fact]
    public async Task ManifestCarriesTheSignedFilesOfItsRelease()
    {
        using var api = new ApiClient(stand.Trust);
        var (release, raw) = await api.ManifestAsync("game-1");
        var file = release.Files.Single(f => f.Path == "data/a.bin");
        // Size 4 and the hash of "aaaa" match the bytes Stand wrote for data/a.bin.
        Assert.Equal((4, Stand.Hash("aaaa")), (file.Size, file.Sha256));
        Assert.Equal("game-1", Authenticity.Verify<ReleaseManifest>(raw, stand.Trust).ReleaseId);
        // The server answers 404 for an unknown release, which surfaces here as
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.ManifestAsync("desconhecida"));
    }

    [Fact]
    public async Task SendAsyncReadsTheReplyOrThrowsTheServersErrorElseTheStatus()
    {
        using var api = new ApiClient(stand.Trust);
        Assert.NotEmpty((await api.SendAsync<SessionReply>("session", new { })).Token);
        // The server's 400 reply carries an error text, and that text becomes the exception
        // message.
        Assert.Equal("Ação desconhecida.", (await Assert.ThrowsAsync<HttpRequestException>(() => api.SendAsync<SessionReply>("nada"))).Message);
        // Without bootstrap.json the server's file read throws and it answers 500 with no error
        // text, so the message falls back to the status code.
        File.Delete(Path.Combine(stand.Catalog, "bootstrap.json"));
        Assert.Equal("Serviço indisponível (HTTP 500).", (await Assert.ThrowsAsync<HttpRequestException>(() => api.SendAsync<Bootstrap>("bootstrap"))).Message);
    }

    [Fact]
    public async Task DownloadRefetchesABadResumedPartWholeAndNeedsAToken()
    {
        var root = Stand.Temp();
        var staged = Path.Combine(root, ".fenrato/downloads/game-1/data/a.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
        // Two bytes are staged where a resumed download of a.bin would continue; they are not a
        // prefix of "aaaa", yet the installed file must come out whole.
        File.WriteAllText(staged, "xx");
        using var api = await stand.SignedIn();
        var raw = await stand.Raw("game-1");
        await new Installer(root, stand.Trust).InstallAsync(raw, api, 64, null);
        Assert.Equal("aaaa", File.ReadAllText(Path.Combine(root, "data/a.bin")));
        // The server does not know an empty token, and a fresh root has nothing already in place,
        // so the first download is refused with 401.
        api.Token = "";
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => new Installer(Stand.Temp(), stand.Trust).InstallAsync(raw, api, 0, null));
        Assert.Equal("Download recusado (HTTP 401).", refused.Message);
    }
}
