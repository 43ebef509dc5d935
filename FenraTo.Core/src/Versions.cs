namespace FenraTo.Core;

public static class Versions
{
    /// <summary>
    /// The launcher's own version is the Core assembly's, set by Version in the build file.
    /// </summary>
    public static Version Launcher { get; } = Parse(typeof(Versions).Assembly.GetName().Version!.ToString());
    /// <summary>
    /// Missing parts count as 0, so "1", "1.2" and "1.2.0.0" compare as written in manifests.
    /// </summary>
    public static Version Parse(string text) =>
        Version.TryParse(text?.Contains('.') == false ? text + ".0" : text, out var v)
            ? new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : throw new InvalidDataException("Versão inválida: " + text + ".");
    public static bool CanPlay(ReleaseManifest installed, ReleaseManifest latest) =>
        Parse(installed.Version) >= Parse(latest.MinPlayableVersion) && !(latest.Mandatory && installed.Sequence < latest.Sequence);
}
