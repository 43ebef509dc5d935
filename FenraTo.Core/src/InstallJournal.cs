/*
 * Holds the state of an installation in progress: its phase, previous and incoming identifiers,
 * and each file changed.
 */
namespace FenraTo.Core;

public sealed record FileChange(string Path, bool Existed, bool Delete);

public sealed class InstallJournal
{
    public string Phase { get; set; } = "applying";
    public string? Previous { get; set; }
    public string Incoming { get; set; } = "";
    public List<FileChange> Changes { get; set; } = new();
}
