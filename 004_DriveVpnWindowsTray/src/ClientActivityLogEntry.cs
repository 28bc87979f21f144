/*
 * Holds one activity message with its UTC time and an occurrence count that defaults to one.
 */
namespace Drive.Vpn.Windows.Tray;

internal sealed record ClientActivityLogEntry(
    DateTimeOffset OccurredAtUtc,
    string Message,
    int OccurrenceCount = 1);
