/*
 * Immutable records for service replies: startup configuration with release maps, legal data and
 * news, session and pending-eligibility results, and download progress with a derived percentage.
 */
namespace FenraTo.Core;

/// <summary>
/// Positional record, so AccessPolicy is the only parameter with a default, taking "verified_adult"
/// when construction omits it.
/// </summary>
public record Bootstrap(
    string Environment,
    bool ProductionReady,
    DateTimeOffset ExpiresAt,
    string Message,
    bool Maintenance,
    string ServerStatus,
    int? PlayersOnline,
    LegalCatalog Legal,
    Dictionary<string,string> Releases,
    Dictionary<string,string> ReleaseVersions,
    Dictionary<string,string> Links,
    List<NewsItem> News,
    string LauncherRelease,
    string AccessPolicy = "verified_adult");

public record SessionReply(string SessionId, string Token, string AgeNonce, string AccountName,
    bool Eligible, bool Accepted, string LinkUrl, string VerificationUrl);

public record PendingReply(bool Eligible, bool Accepted, bool AccountLinked, string AccountName, string Message);

public record TransferProgress(string Phase, long Received, long Total, double BytesPerSecond, TimeSpan? Remaining)
{
    /// <summary>
    /// Yields 0 when Total is zero or negative, which avoids dividing by zero, and clamps to 0–100,
    /// so 150 received of 100 total reports 100.
    /// </summary>
    public double Percent => Total > 0 ? Math.Clamp((double)Received / Total * 100, 0, 100) : 0;
}
