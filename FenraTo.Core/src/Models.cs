/*
 * Holds the trust settings read from an embedded resource, the shape of a signed envelope, a
 * Windows DPAPI wrapper that turns strings into base64 protected blobs and back, and the JSON
 * options used for every read and write.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenraTo.Core;

public record TrustConfig(string ApiBase,bool Development,string KeyId,string PublicKeyPem,string UpdaterSha256)
{
    public static TrustConfig Embedded()
    {
        // Throws if the trust.json resource was not built into this assembly.
        using var s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("FenraTo.Core.trust.json")??throw new InvalidOperationException("Chave pública não incluída.");
        using var r=new StreamReader(s);return Json.Read<TrustConfig>(r.ReadToEnd());
    }
}
public record SignedEnvelope(string KeyId,string Payload,string Signature);
public static class LocalSecret
{
    [StructLayout(LayoutKind.Sequential)]struct Blob{public int Length;public nint Data;}
    [DllImport("crypt32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern bool CryptProtectData(ref Blob input,string? description,nint entropy,nint reserved,nint prompt,uint flags,out Blob output);
    [DllImport("crypt32.dll",SetLastError=true)]static extern bool CryptUnprotectData(ref Blob input,nint description,nint entropy,nint reserved,nint prompt,uint flags,out Blob output);
    [DllImport("kernel32.dll")]static extern nint LocalFree(nint memory);
    public static string Protect(string value)=>Convert.ToBase64String(Transform(Encoding.UTF8.GetBytes(value),true));
    /// <summary>
    /// Reverses Protect: base64 decode, DPAPI decrypt, then UTF-8 decode.
    /// </summary>
    public static string Unprotect(string value)=>Encoding.UTF8.GetString(Transform(Convert.FromBase64String(value),false));

    static byte[] Transform(byte[] bytes,bool protect)
    {
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("DPAPI exige Windows.");
        // The input is copied into unmanaged memory because the DPAPI calls take a pointer and a
        // length.
        var input=new Blob{Length=bytes.Length,Data=Marshal.AllocHGlobal(bytes.Length)};Blob output=default;
        try{
            Marshal.Copy(bytes,0,input.Data,bytes.Length);
            bool ok=protect?CryptProtectData(ref input,null,nint.Zero,nint.Zero,nint.Zero,1,out output):CryptUnprotectData(ref input,nint.Zero,nint.Zero,nint.Zero,nint.Zero,1,out output);
            // The error code comes from GetLastWin32Error, which works because the imports set
            // SetLastError.
            if(!ok)throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            var result=new byte[output.Length];Marshal.Copy(output.Data,result,0,result.Length);return result;
        }finally{Marshal.FreeHGlobal(input.Data);if(output.Data!=0)LocalFree(output.Data);}
    }
}
public static class Json
{
    /// <summary>
    /// Reading ignores property-name case, while writing uses camelCase with indentation.
    /// </summary>
    public static readonly JsonSerializerOptions Options=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive=true,WriteIndented=true};
    /// <summary>
    /// A document that deserializes to null, such as the JSON literal null, is rejected here.
    /// </summary>
    public static T Read<T>(string value)=>JsonSerializer.Deserialize<T>(value,Options)??throw new InvalidDataException("Documento vazio.");
    public static string Write<T>(T value)=>JsonSerializer.Serialize(value,Options);
}
