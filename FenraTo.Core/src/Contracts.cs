/*
 * Positional records carrying release manifests, legal texts, news and install results; they hold
 * data only and get value equality from the record type.
 */
namespace FenraTo.Core;

public record ReleaseFile(string Path, long Size, string Sha256);
/// <summary>
/// Files is a List, which compares by reference, so two manifests with identical entries are equal
/// only when they share the same list instance.
/// </summary>
public record ReleaseManifest(
    string Kind, string Channel, string ReleaseId, string Version, long Sequence,
    string MinPlayableVersion, string MinLauncherVersion, bool Mandatory,
    DateTimeOffset ExpiresAt, string EntryPoint, List<ReleaseFile> Files, string Notes);
public record LegalDocument(string Id, string Title, string Version, string Sha256, string Content, string ConfirmationType);
public record LegalCatalog(string SetId, bool Draft, List<LegalDocument> Documents);
public record NewsItem(string Title, string Body, string Date);
public record InstallReport(int Downloaded, int Kept, int Removed, string Version);
