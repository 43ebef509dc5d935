using System.Security.Cryptography;
using System.Text;

namespace FenraTo.Core;

public static class Authenticity
{
    /// <summary>
    /// Payload is the base64 of the UTF-8 document; Signature is ECDSA P-256 / SHA-256 over those
    /// bytes, so the document is only read once the bytes are known to be the signed ones.
    /// </summary>
    public static T Verify<T>(string envelope, TrustConfig trust)
    {
        var signed = Json.Read<SignedEnvelope>(envelope);
        if (signed.KeyId != trust.KeyId) throw new InvalidDataException("Chave de assinatura desconhecida.");
        var payload = Convert.FromBase64String(signed.Payload);
        using var key = ECDsa.Create();
        key.ImportFromPem(trust.PublicKeyPem);
        if (!key.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256))
            throw new InvalidDataException("Assinatura inválida.");
        return Json.Read<T>(Encoding.UTF8.GetString(payload));
    }
    public static void Validate(ReleaseManifest manifest, bool allowExpired = false)
    {
        static void Check(bool ok, string message) { if (!ok) throw new InvalidDataException(message); }
        Check(allowExpired || manifest.ExpiresAt > DateTimeOffset.UtcNow, "Manifesto expirado.");
        Check(!string.IsNullOrEmpty(manifest.Kind) && !string.IsNullOrEmpty(manifest.Channel) && !string.IsNullOrEmpty(manifest.Version), "Manifesto incompleto.");
        Versions.Parse(manifest.Version); Versions.Parse(manifest.MinPlayableVersion); Versions.Parse(manifest.MinLauncherVersion);
        // ReleaseId becomes the folder .fenrato/downloads/<ReleaseId>.
        Check(manifest.ReleaseId is { Length: > 0 } id && id is not ("." or "..") && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_'), "Identificador de versão inválido.");
        Check(manifest.Files is { Count: > 0 }, "Manifesto sem arquivos.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            SafePaths.ValidateRelative(file.Path);
            Check(seen.Add(file.Path), "Arquivo repetido no manifesto: " + file.Path);
            // The hash goes unescaped into the download URL, so only lower-case hex is taken.
            Check(file.Size >= 0 && file.Sha256 is { Length: 64 } sha && sha.All(char.IsAsciiHexDigitLower), "Tamanho ou SHA-256 inválido: " + file.Path);
        }
        Check(manifest.EntryPoint is not null && seen.Contains(manifest.EntryPoint), "Executável fora da lista de arquivos.");
    }
    public static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
    }
}
