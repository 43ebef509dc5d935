/*
 * Talks to the launcher's update server: it refuses any base address that is not HTTPS, except
 * plain HTTP to a loopback address in development mode, and optionally attaches a bearer Token to
 * requests. Plain JSON calls go through SendAsync. The bootstrap catalog and release manifests are
 * fetched as raw text and checked by Authenticity before their parsed values are returned.
 * DownloadAsync resumes partial files with Range requests, can throttle speed, reports progress
 * and accepts a file only when its size and SHA-256 match the signed manifest.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FenraTo.Core;

public sealed class ApiClient : IDisposable
{
    readonly HttpClient http;
    readonly Uri baseUri;

    public TrustConfig Trust { get; }
    public string Token { get; set; } = "";

    public ApiClient(TrustConfig trust)
    {
        Trust = trust;
        baseUri = new Uri(trust.ApiBase, UriKind.Absolute);
        if (baseUri.Scheme != "https" && (!trust.Development || baseUri.Scheme != "http" || (baseUri.Host != "127.0.0.1" && baseUri.Host != "[::1]")))
            throw new InvalidOperationException("O servidor de atualização precisa usar HTTPS. HTTP só é aceito no teste local.");
        // Redirects are not followed, so a 3xx reaches the callers as a non-success status and
        // fails there.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(40) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("FenraToLauncher/" + Versions.Launcher);
    }

    /// <summary>
    /// The relative path resolves against baseUri, so a base ending in "/v1/" yields
    /// ".../v1/api.php?action=..."; extra is appended as given, so callers must escape their own
    /// values.
    /// </summary>
    public Uri Endpoint(string action, string extra = "") =>
        new(baseUri, "api.php?action=" + Uri.EscapeDataString(action) + extra);

    public async Task<T> SendAsync<T>(string action, object? body = null, CancellationToken ct = default)
    {
        // A null body means GET; any other body is serialized to JSON and POSTed.
        using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, Endpoint(action));
        if (Token.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (body != null) request.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, ct);
        var raw = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            string message;
            // A missing "error" key or a body that is not JSON falls into the catch, giving the
            // generic message with the numeric status.
            try { message = Json.Read<Dictionary<string, JsonElement>>(raw)["error"].GetString() ?? "Solicitação recusada."; }
            catch { message = "Serviço indisponível (HTTP " + (int)response.StatusCode + ")."; }
            throw new HttpRequestException(message, null, response.StatusCode);
        }
        // Unlike BootstrapAsync and ManifestAsync, this result is parsed without any signature
        // check.
        return Json.Read<T>(raw);
    }

    public async Task<(Bootstrap Bootstrap, string Raw)> BootstrapAsync(CancellationToken ct = default)
    {
        var raw = await GetTextAsync(Endpoint("bootstrap"), ct);
        var value = Authenticity.Verify<Bootstrap>(raw, Trust);
        // Expiry is checked only after the signature passes, so an old but validly signed catalog
        // is still refused.
        if (value.ExpiresAt <= DateTimeOffset.UtcNow) throw new InvalidDataException("Catálogo de serviços expirado.");
        foreach (var document in value.Legal.Documents)
            if (Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(document.Content))).ToLowerInvariant() != document.Sha256)
                throw new InvalidDataException("Documento legal corrompido.");
        return (value, raw);
    }

    async Task<string> GetTextAsync(Uri uri, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (Token.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        using var response = await http.SendAsync(request, ct);
        // A failure status throws here without reading an error body, unlike SendAsync.
        response.EnsureSuccessStatusCode();
        // The 32 MiB cap applies only when Content-Length is sent; a missing header compares as
        // false and the body is read in full.
        if (response.Content.Headers.ContentLength > 32L * 1024 * 1024) throw new IOException("Resposta muito grande.");
        return await response.Content.ReadAsStringAsync(ct);
    }

    public async Task<(ReleaseManifest Release, string Raw)> ManifestAsync(string release, CancellationToken ct = default)
    {
        var raw = await GetTextAsync(Endpoint("manifest", "&release=" + Uri.EscapeDataString(release)), ct);
        var value = Authenticity.Verify<ReleaseManifest>(raw, Trust);
        Authenticity.Validate(value);
        return (value, raw);
    }

    public async Task DownloadAsync(ReleaseManifest release, ReleaseFile file, string destination,
        int speedKiB, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        SafePaths.NoLinks(destination);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // An existing file with the right size and hash is kept, and nothing is downloaded.
        if (File.Exists(destination) && new FileInfo(destination).Length == file.Size && await Authenticity.HashAsync(destination, ct) == file.Sha256) return;
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Whatever is already on disk counts as downloaded, and the request resumes after it.
            var offset = File.Exists(destination) ? new FileInfo(destination).Length : 0L;
            // A file at or past the signed size that did not pass the hash check cannot be
            // completed, so it is discarded and fetched from zero.
            if (offset >= file.Size) { File.Delete(destination); offset = 0; }
            using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint("file", "&release=" + Uri.EscapeDataString(release.ReleaseId) + "&sha=" + file.Sha256));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.PartialContent))
                throw new HttpRequestException("Download recusado (HTTP " + (int)response.StatusCode + ").", null, response.StatusCode);
            // A 206 must start exactly at the requested offset; otherwise the appended bytes would
            // not line up.
            if (response.StatusCode == HttpStatusCode.PartialContent && response.Content.Headers.ContentRange?.From != offset)
                throw new IOException("Resposta de retomada inválida.");
            // A 200 means the server ignored Range and sent the whole file, so writing restarts
            // and the file is recreated.
            if (response.StatusCode == HttpStatusCode.OK) offset = 0;
            var expected = file.Size - offset;
            // With Size 1000 and offset 400, the response must declare 600 bytes.
            if (response.Content.Headers.ContentLength is long rangeSize && rangeSize != expected)
                throw new IOException("Tamanho de download diferente do manifesto assinado.");
            await using (var networkStream = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = new FileStream(destination, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, 128 * 1024, true))
            {
                var buffer = new byte[128 * 1024];
                var total = offset;
                var throttle = Stopwatch.StartNew();
                int read;
                while ((read = await networkStream.ReadAsync(buffer, ct)) > 0)
                {
                    total += read;
                    if (total > file.Size) throw new IOException("Download excedeu o limite assinado.");
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    if (speedKiB > 0)
                    {
                        // At speedKiB 512, 1 MiB read in this request should take 2 s; if only 1.5
                        // s have passed, the loop waits 0.5 s.
                        var expectedTime = (double)(total - offset) / (speedKiB * 1024);
                        var delay = expectedTime - throttle.Elapsed.TotalSeconds;
                        if (delay > 0) await Task.Delay(TimeSpan.FromSeconds(delay), ct);
                    }
                    // The 0.01 s floor keeps the first reports from dividing by zero.
                    var speed = (double)(total - offset) / Math.Max(throttle.Elapsed.TotalSeconds, .01);
                    progress?.Report(new TransferProgress("Baixando " + file.Path, total, file.Size, speed,
                        speed > 0 ? TimeSpan.FromSeconds((file.Size - total) / speed) : null));
                }
                await output.FlushAsync(ct);
            }
            // After a failed check the file is deleted, so the second attempt starts from zero; a
            // second failure ends in the exception below.
            if (new FileInfo(destination).Length == file.Size && await Authenticity.HashAsync(destination, ct) == file.Sha256) return;
            File.Delete(destination);
        }
        throw new IOException("SHA-256 não confere. O arquivo não foi instalado.");
    }

    public void Dispose() => http.Dispose();
}
