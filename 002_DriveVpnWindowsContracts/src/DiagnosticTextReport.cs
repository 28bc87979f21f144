/*
 * Builds a text report of summary lines plus as many activity lines as fit a limit on the
 * JSON-encoded text.
 */
using System.Text.Json;

namespace Drive.Vpn.Windows.Contracts;

public static class DiagnosticTextReport
{
    public static string Build(
        IReadOnlyList<string> summary,
        IReadOnlyList<string> activity)
    {
        var report = string.Join(Environment.NewLine, summary);
        for (var start = 0; start < activity.Count; start++)
        {
            var next = report + Environment.NewLine + activity[start];
            // Escaping counts toward the limit; the overflowing entry and all later ones become
            // one count line.
            if (JsonSerializer.Serialize(next).Length > 23840)
            {
                return report + Environment.NewLine +
                    $"{activity.Count - start} older activity entries omitted to fit the diagnostic response.";
            }
            report = next;
        }
        return report;
    }
}
