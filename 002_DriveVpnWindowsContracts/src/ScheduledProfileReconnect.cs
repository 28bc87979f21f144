/*
 * Checks that a pending reconnect still targets the expected profile and exact revision.
 */
namespace Drive.Vpn.Windows.Contracts;

public static class ScheduledProfileReconnect
{
    public static bool Matches(
        Guid? pendingProfileId,
        string? pendingRevision,
        Guid expectedProfileId,
        string? expectedRevision)
    {
        // A null pending profile never matches, but two null revisions do; revisions compare
        // case-sensitively.
        return pendingProfileId == expectedProfileId &&
            string.Equals(pendingRevision, expectedRevision, StringComparison.Ordinal);
    }
}
