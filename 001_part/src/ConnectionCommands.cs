/*
 * Parses the command-line arguments into a tunnel service request, sends it as one JSON line over
 * a local named pipe, reads one JSON line back and prints the result as indented JSON or as
 * sanitized text rows. The exit code is 2 for argument errors, 0 when the service reports success
 * and 1 otherwise. When VpnCapacityNotice returns a notice, that notice replaces the service
 * message in both output forms.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using Drive.Vpn.Windows.Contracts;

static class ConnectionCommands {
    public static async Task<int> RunAsync(string[] args) {
        var json = args.Contains("--json");
        TunnelServiceRequest request;
        try { request = ConnectionCommandLine.Parse(args); }
        catch (ArgumentException ex) { Print(false, ex.Message, null, json: json); return 2; }
        try {
            await using var pipe = new NamedPipeClientStream(".", TunnelServiceProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // One three-minute budget covers the connect, the write and the read together, not
            // each step separately.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            await pipe.ConnectAsync(timeout.Token);
            using var reader = new StreamReader(pipe, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            await writer.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), timeout.Token);
            var line = await reader.ReadLineAsync(timeout.Token);
            // A null line means the pipe closed without a reply, so response stays null and the
            // fallback message and exit code 1 apply.
            var response = line is null ? null : JsonSerializer.Deserialize<TunnelServiceResponse>(line);
            Print(response?.Succeeded ?? false, response?.Message ?? "The service did not respond.", response?.Connections, response?.FailureCode, json);
            return response?.Succeeded == true ? 0 : 1;
        } catch (Exception ex) when (ex is IOException or OperationCanceledException or UnauthorizedAccessException or JsonException) {
            Print(false, "The service could not complete the request. Check service status and use a client/service version supporting organization connections.", null, json: json);
            return 1;
        }
    }
    private static void Print(bool succeeded, string message, IReadOnlyList<OrganizationConnectionInformation>? rows, string? code = null, bool json = false) {
        var notice = VpnCapacityNotice.Message(succeeded, code);
        if (notice is not null) message = notice;
        // With a notice, the JSON always reports succeeded as false and includes the failure code,
        // which the ordinary JSON form leaves out.
        if (json && notice is not null) { Console.WriteLine(JsonSerializer.Serialize(new { succeeded = false, message = notice, code, connections = rows }, new JsonSerializerOptions { WriteIndented = true })); return; }
        if (json) { Console.WriteLine(JsonSerializer.Serialize(new { succeeded, message, connections = rows }, new JsonSerializerOptions { WriteIndented = true })); return; }
        // Control characters become spaces so that text from the service cannot break the
        // one-line-per-item layout.
        Console.WriteLine(new string(message.Select(c => char.IsControl(c) ? ' ' : c).ToArray()));
        // The status reads "Transport verified" only when the connection is both installed and
        // verified, "Verifying" when it is installed only, and otherwise "Disconnected".
        foreach (var row in rows ?? Array.Empty<OrganizationConnectionInformation>())
            Console.WriteLine($"{row.DeploymentId}  {row.ProfileId}  {Safe(row.OrganizationName)} / {Safe(row.ProfileName)}  {(row.Installed ? row.TransportVerified ? "Transport verified" : "Verifying" : "Disconnected")}  Auto: {(row.AutoConnectManaged ? "Managed" : row.AutoConnectAllowed ? "Allowed when selected" : "Disabled")}  Keep connected: {Safe(row.PersistenceStatus ?? "Off")}");
    }
    internal static string Safe(string value) => new(value.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
}
