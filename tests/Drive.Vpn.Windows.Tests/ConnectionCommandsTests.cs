/*
 * Runs each `drivevpn` job through ConnectionCommands.RunAsync against a pipe server that the test
 * hosts itself under TunnelServiceProtocol.PipeName. The RunAsync helper starts the server side on
 * a background task. That task reads one JSON request line and records it, then either answers
 * with one line or disconnects. Meanwhile Console.Out is swapped for a StringWriter so the printed
 * result can be checked. The theory table pairs command-line arguments with the exact request the
 * service must receive, and the "Console" collection keeps these tests from running in parallel
 * with others in that collection.
 */
using System.IO.Pipes;
using System.Text.Json;
using Drive.Vpn.Windows.Contracts;

namespace Drive.Vpn.Windows.Tests;

/// <summary>
/// Each `drivevpn` job through ConnectionCommands.RunAsync, against the test's own end of the
/// service pipe (a Unix socket on this machine).
/// </summary>
[Collection("Console")]
public class ConnectionCommandsTests
{
    /// <summary>
    /// Fixed GUIDs, so the argument strings, the expected requests and the literal GUID strings in
    /// the bad-argument cases all match.
    /// </summary>
    private static readonly Guid Organization = Guid.Parse("6a0c8a3e-51b7-4b50-9c35-8a3f1f0d2a11");
    private static readonly Guid Profile = Guid.Parse("0f4d7a55-2a39-4a0e-8c55-3b5a3a7e1b22");

    /// <summary>
    /// Returns the exit code, everything printed and the request the server decoded. A null reply
    /// makes the server disconnect without answering, a string is sent as it stands, and any other
    /// object is serialized to JSON first.
    /// </summary>
    private static async Task<(int Code, string Output, TunnelServiceRequest? Request)> RunAsync(
        string[] args, object? reply)
    {
        TunnelServiceRequest? received = null;
        // One server instance, created before the command runs so the client has a pipe to connect
        // to.
        using var server = new NamedPipeServerStream(TunnelServiceProtocol.PipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var serve = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            // leaveOpen keeps the pipe usable after the reader is disposed, so the reply can still
            // be written on it.
            using var reader = new StreamReader(server, leaveOpen: true);
            // Only the first line is read, because the exchange is one request line followed by
            // one reply line.
            received = JsonSerializer.Deserialize<TunnelServiceRequest>((await reader.ReadLineAsync())!);
            // Disconnecting without writing stands for a service that closes without replying.
            if (reply is null) { server.Disconnect(); return; }
            await using var writer = new StreamWriter(server, leaveOpen: true) { AutoFlush = true };
            // A string reply is written verbatim so that non-JSON answers can be tested. AutoFlush
            // sends the line immediately.
            await writer.WriteLineAsync(reply as string ?? JsonSerializer.Serialize(reply));
        });
        var output = new StringWriter();
        var original = Console.Out;
        Console.SetOut(output);
        try
        {
            var code = await ConnectionCommands.RunAsync(args);
            // Waiting for the server task means `received` is set before it is returned, and any
            // exception from that task surfaces here. The 10-second bound throws TimeoutException
            // rather than hanging the run.
            await serve.WaitAsync(TimeSpan.FromSeconds(10));
            return (code, output.ToString(), received);
        }
        finally { Console.SetOut(original); }
    }

    /// <summary>
    /// Each row holds the arguments and the full expected request, compared with Assert.Equal. For
    /// example, "off" must become AutoConnectAllowed false, "connect" must add ConnectionOrigin
    /// "UserManual", and "--json" must not change the request.
    /// </summary>
    public static TheoryData<string[], TunnelServiceRequest> Jobs => new()
    {
        { ["connections"], new(TunnelServiceCommand.ListOrganizationConnections) },
        { ["connect", Organization.ToString(), Profile.ToString()],
            new(TunnelServiceCommand.ConnectOrganizationProfile, ProfileId: Profile, ConnectionOrigin: "UserManual", DeploymentId: Organization) },
        { ["disconnect", Organization.ToString()], new(TunnelServiceCommand.DisconnectOrganization, DeploymentId: Organization) },
        { ["disconnect-all"], new(TunnelServiceCommand.DisconnectAllUserConnections) },
        { ["auto-connect", Organization.ToString(), "off"],
            new(TunnelServiceCommand.SetOrganizationAutoConnect, DeploymentId: Organization, AutoConnectAllowed: false) },
        { ["keep-connected", Organization.ToString(), Profile.ToString(), "on"],
            new(TunnelServiceCommand.SetPersistentConnection, ProfileId: Profile, DeploymentId: Organization, KeepConnected: true) },
        { ["disable-concurrency", "--json"], new(TunnelServiceCommand.DisableConcurrentConnections) },
    };

    [Theory]
    [MemberData(nameof(Jobs))]
    public async Task EachCommandSendsItsRequestAndSucceedsOnTheServiceReply(string[] args, TunnelServiceRequest expected)
    {
        // Every job gets the same successful reply, so it must exit 0 and print the service's
        // message.
        var (code, output, request) = await RunAsync(args, new TunnelServiceResponse(true, "Done by service."));

        Assert.Equal(0, code);
        Assert.Equal(expected, request);
        Assert.Contains("Done by service.", output);
    }

    [Fact]
    public async Task ConnectionsPrintsOneLinePerRow()
    {
        // The organization name contains a newline, and the expected text shows it printed as a
        // space, which keeps each row on one line.
        var row = new OrganizationConnectionInformation(Organization, "Contoso\nLabs", Profile, "Office", true, true, 10, 20,
            true, true, false, false, true, "", KeepConnected: true, PersistenceStatus: "Kept");

        var (code, output, _) = await RunAsync(["connections"], new TunnelServiceResponse(true, "1 connection", Connections: [row]));

        Assert.Equal(0, code);
        Assert.Contains($"{Organization}  {Profile}  Contoso Labs / Office  Transport verified  Auto: Managed  Keep connected: Kept", output);
    }

    [Fact]
    public async Task CapacityFailureReplacesTheServiceMessageInJson()
    {
        // With --json and a failed reply that carries a capacity code, the exit code is 1. The
        // JSON "message" becomes VpnCapacityNotice.Message(false, code) instead of "raw service
        // text".
        var (code, output, _) = await RunAsync(["connect", Organization.ToString(), Profile.ToString(), "--json"],
            new TunnelServiceResponse(false, "raw service text", FailureCode: VpnCapacityNotice.ComputerLimit));

        Assert.Equal(1, code);
        using var json = JsonDocument.Parse(output);
        Assert.False(json.RootElement.GetProperty("succeeded").GetBoolean());
        Assert.Equal(VpnCapacityNotice.ComputerLimit, json.RootElement.GetProperty("code").GetString());
        Assert.Equal(VpnCapacityNotice.Message(false, VpnCapacityNotice.ComputerLimit), json.RootElement.GetProperty("message").GetString());
    }

    /// <summary>
    /// Each case fails validation: an unparsable GUID, the capitalised "On" where the table uses
    /// "on"/"off", and an all-zero GUID, which the expected text reports as not non-empty.
    /// </summary>
    [Theory]
    [InlineData("connect", "not-a-guid", "0f4d7a55-2a39-4a0e-8c55-3b5a3a7e1b22")]
    [InlineData("auto-connect", "6a0c8a3e-51b7-4b50-9c35-8a3f1f0d2a11", "On")]
    [InlineData("disconnect", "00000000-0000-0000-0000-000000000000")]
    public async Task BadArgumentsExitTwoWithoutReachingTheService(params string[] args)
    {
        var output = new StringWriter();
        var original = Console.Out;
        Console.SetOut(output);
        // The console is captured by hand here because the RunAsync helper would also start a pipe
        // server. Exit code 2 must come without one.
        try { Assert.Equal(2, await ConnectionCommands.RunAsync(args)); }
        finally { Console.SetOut(original); }
        Assert.Contains(args[0] == "auto-connect" ? "Usage: drivevpn" : "non-empty organization/profile GUID", output.ToString());
    }

    [Theory]
    [InlineData(null, "The service did not respond.")]
    [InlineData("not json", "The service could not complete the request.")]
    public async Task ServiceClosingWithoutReplyOrAnsweringOtherThanJsonIsATransportFailure(string? reply, string message)
    {
        // A null reply makes the server disconnect after reading the request, and "not json" is
        // written raw. Either way the request did arrive, so the exit code of 1 comes after
        // sending.
        var (code, output, request) = await RunAsync(["disconnect-all"], reply);

        Assert.Equal(TunnelServiceCommand.DisconnectAllUserConnections, request!.Command);
        Assert.Equal(1, code);
        Assert.Contains(message, output);
    }
}
