using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;

/// <summary>
/// The stand-in console from stubs/, started as its own process on a free loopback port.
/// </summary>
public sealed class ConsoleStandIn : IDisposable
{
    public const string ProfileId = "profile-1";
    public readonly string Url, ConsoleInstanceId = Guid.NewGuid().ToString("D"), EnrollmentToken = Contract.NewToken();
    public readonly HttpClient Operator;
    readonly Process _process;

    public ConsoleStandIn()
    {
        Url = $"http://127.0.0.1:{FreePort()}";
        var dll = typeof(ConsoleStandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ConsoleStandIn").Value!;
        var start = new ProcessStartInfo("dotnet") { Environment = { ["Logging__LogLevel__Default"] = "Warning" } };
        foreach (var argument in new[] { dll, "--urls", Url, "--ConsoleInstanceId", ConsoleInstanceId, "--EnrollmentToken", EnrollmentToken, "--ProfileId", ProfileId })
            start.ArgumentList.Add(argument);
        _process = Process.Start(start)!;
        Operator = new HttpClient { BaseAddress = new Uri(Url + "/operator/agents/") };
        // Readiness is polled with blocking calls, since a constructor cannot await: attempts 0 to
        // 149 are caught and retried after 200 ms (about 30 s in all), while a failure on attempt
        // 150 fails the filter and propagates.
        for (var attempt = 0; ; attempt++)
        {
            try { Operator.GetAsync("").Result.EnsureSuccessStatusCode(); break; }
            catch when (attempt < 150) { Thread.Sleep(200); }
        }
    }

    public static int FreePort()
    {
        // Binding port 0 lets the OS pick a free port; the listener is released when disposed,
        // before the port is used.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        // The whole process tree is killed so nothing started by the dotnet host keeps running
        // after the tests.
        _process.Kill(entireProcessTree: true);
        _process.Dispose();
        Operator.Dispose();
    }
}

public class ContractClientTests(ConsoleStandIn console) : IClassFixture<ConsoleStandIn>
{
    /// <summary>
    /// Each call makes a new temporary directory, so no two clients share a state file unless a
    /// test passes the same path.
    /// </summary>
    static string StatePath() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "contract.json");

    static Inventory Inventory() => new()
    {
        Hostname = "desk-1", AgentVersion = "1.0.0", Capabilities = [.. Contract.Capabilities],
        Os = new OsInfo { Name = "Windows 11", Version = "10.0.22631", Architecture = "x86_64" }
    };

    ContractClient Client(string statePath) => new(console.Url, statePath, allowInsecureHttp: true)
    {
        ProfileToken = console.EnrollmentToken, DeploymentConsoleInstanceId = console.ConsoleInstanceId, DeploymentProfileId = ConsoleStandIn.ProfileId
    };

    /// <summary>
    /// The operator list is an array of agent records; Single throws unless exactly one matches the
    /// installation id.
    /// </summary>
    async Task<JsonElement> ConsoleRecord(string installationId) =>
        (await console.Operator.GetFromJsonAsync<JsonElement>("")).EnumerateArray().Single(a => a.GetProperty("installation_id").GetString() == installationId);

    async Task Approve(string installationId) =>
        (await console.Operator.PostAsync($"{(await ConsoleRecord(installationId)).GetProperty("agent_id").GetString()}/approve", null)).EnsureSuccessStatusCode();

    /// <summary>
    /// The same client makes both calls, so the approved credential is the one it proposed while
    /// pending.
    /// </summary>
    async Task<ContractClient> Enrolled(string? statePath = null)
    {
        var client = Client(statePath ?? StatePath());
        var installationId = Guid.NewGuid().ToString("D");
        Assert.Null(await client.EnsureEnrolledAsync(Inventory, installationId, default));
        await Approve(installationId);
        Assert.NotNull(await client.EnsureEnrolledAsync(Inventory, installationId, default));
        return client;
    }

    [Fact]
    public async Task EnrollmentWaitsForApprovalAndSurvivesARestart()
    {
        var statePath = StatePath();
        var installationId = Guid.NewGuid().ToString("D");
        // A mismatched instance throws before EnsureEnrolledAsync saves anything, so the state
        // file is still absent for the next client.
        using (var misdirected = Client(statePath))
        {
            misdirected.DeploymentConsoleInstanceId = Guid.NewGuid().ToString("D");
            Assert.Equal("console_instance_mismatch", (await Assert.ThrowsAsync<ContractException>(() => misdirected.EnsureEnrolledAsync(Inventory, installationId, default))).Code);
        }
        string enrollmentKey, proposed;
        using (var pending = Client(statePath))
        {
            Assert.Null(await pending.EnsureEnrolledAsync(Inventory, installationId, default));
            (enrollmentKey, proposed) = (pending.State.EnrollmentKey, pending.State.NextAgentToken!);
        }
        // The new client reads the file written by the pending one, so it must hold the same
        // enrollment key and proposed token, and re-posting it keeps the enrollment pending.
        using var restarted = Client(statePath);
        Assert.Equal((enrollmentKey, proposed), (restarted.State.EnrollmentKey, restarted.State.NextAgentToken));
        Assert.Null(await restarted.EnsureEnrolledAsync(Inventory, installationId, default));
        Assert.Equal("pending_approval", (await ConsoleRecord(installationId)).GetProperty("state").GetString());
        await Approve(installationId);

        var identity = await restarted.EnsureEnrolledAsync(Inventory, installationId, default);
        Assert.Equal((await ConsoleRecord(installationId)).GetProperty("agent_id").GetString(), identity!.AgentId);
        // After approval the proposed token is the bearer, nothing remains proposed, and the
        // instance id comes from the console.
        Assert.Equal((proposed, null, console.ConsoleInstanceId), (restarted.State.AgentToken, restarted.State.NextAgentToken, restarted.State.ConsoleInstanceId));
        // Once enrolled, the state alone answers: this console address is never asked.
        using var offline = new ContractClient("https://localhost:9", statePath);
        // The inventory delegate throws, so any attempt to gather inventory would fail the test.
        Assert.Equal(identity.AgentId, (await offline.EnsureEnrolledAsync(() => throw new InvalidOperationException(), installationId, default))!.AgentId);
    }

    [Fact]
    public async Task HeartbeatRefusedForARepeatedSequenceMovesTheNextAboveTheConsoles()
    {
        using var client = await Enrolled();
        // Starting at 4, NextSequence gives 5 and the console accepts it; resetting to 0 makes 1 a
        // refused repeat. The counter then moves to 5, the next heartbeat uses 6, and the record
        // ends at last_sequence 6 with the latest policy.
        client.State.Sequence = 4;
        var sequence = client.NextSequence();
        Assert.True((await client.HeartbeatAsync(sequence, Inventory(), "protected", default)).Accepted);
        client.State.Sequence = 0;
        var refused = await client.HeartbeatAsync(client.NextSequence(), Inventory(), "protected", default);
        Assert.Equal((false, sequence), (refused.Accepted, refused.LastSequence));
        Assert.True((await client.HeartbeatAsync(client.NextSequence(), Inventory(), "unprotected", default)).Accepted);
        var record = await ConsoleRecord(client.State.InstallationId!);
        Assert.Equal(("unprotected", sequence + 1), (record.GetProperty("policy").GetString(), record.GetProperty("last_sequence").GetInt64()));
    }

    [Fact]
    public async Task AQueuedCommandIsPolledUnderALeaseAndItsResultRecorded()
    {
        using var client = await Enrolled();
        // A Buddhist-calendar machine culture must not reach the result's UTC stamp.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        // The operator queues a "block" command for this agent and the answer carries its
        // command_id.
        var queued = await (await console.Operator.PostAsJsonAsync($"{client.State.AgentId}/commands", new { type = "block" })).Content.ReadFromJsonAsync<JsonElement>();
        var delivery = (await client.PollAsync(default)).Delivery!;
        Assert.Equal((queued.GetProperty("command_id").GetString(), Contract.CmdBlock), (delivery.Command!.CommandId, delivery.Command.Type));
        // While the first delivery's lease is held, a second poll gets no delivery.
        Assert.Null((await client.PollAsync(default)).Delivery);

        ResultBody Result(string leaseId) => new() { LeaseId = leaseId, State = "verified", FinishedAt = Contract.Stamp() };
        // A made-up lease id is refused with 409 unknown_lease, which is not retryable because
        // only 429 and 5xx are.
        var refused = await Assert.ThrowsAsync<ContractException>(() => client.SendResultAsync(delivery.Command.CommandId!, Result(Guid.NewGuid().ToString("D")), default));
        Assert.Equal(("unknown_lease", 409, false), (refused.Code, refused.Status, refused.Retryable));
        await client.SendResultAsync(delivery.Command.CommandId!, Result(delivery.LeaseId!), default);
        var command = (await ConsoleRecord(client.State.InstallationId!)).GetProperty("commands")[0];
        Assert.Equal("verified", command.GetProperty("result").GetProperty("state").GetString());
        // The stamp is parsed with the invariant culture and must fall within the last five
        // minutes, which a Buddhist-era year would not.
        Assert.InRange(DateTimeOffset.Parse(command.GetProperty("result").GetProperty("finished_at").GetString()!, CultureInfo.InvariantCulture), DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow);
    }

    [Fact]
    public async Task RotationReplacesTheCredentialAndTheOldOneIsRefused()
    {
        var statePath = StatePath();
        using var client = await Enrolled(statePath);
        // The copy keeps the pre-rotation state, including the old AgentToken, for the stale
        // client below.
        File.Copy(statePath, statePath + ".old");
        await client.RotateAsync(default);
        // One rotation after enrollment reports credential version 2, and the proposed token is
        // consumed.
        Assert.Equal((2, null), (client.State.CredentialVersion, client.State.NextAgentToken));
        Assert.True((await client.HeartbeatAsync(client.NextSequence(), Inventory(), "protected", default)).Accepted);

        // The stale client is already enrolled from the copied file, so it sends the old bearer
        // and gets 401 unauthorized.
        using var stale = new ContractClient(console.Url, statePath + ".old", allowInsecureHttp: true);
        var refused = await Assert.ThrowsAsync<ContractException>(() => stale.HeartbeatAsync(stale.NextSequence(), Inventory(), "protected", default));
        Assert.Equal(("unauthorized", 401), (refused.Code, refused.Status));
    }

    [Fact]
    public async Task DiscoveryReadsTheExtensionsAndPlainHttpNeedsConsent()
    {
        Assert.Equal("insecure_server_url", Assert.Throws<ContractException>(() => new ContractClient(console.Url, StatePath())).Code);
        using var client = Client(StatePath());
        await client.DiscoverAsync(default);
        Assert.Equal(["disk_capacity/v1", "host_resources/v1"], client.LastProtocol!.InventoryExtensions!);
    }

    [Fact]
    public async Task FailedAndOversizedAnswersBecomeContractExceptions()
    {
        using var listener = new HttpListener();
        var prefix = $"http://127.0.0.1:{ConsoleStandIn.FreePort()}/";
        listener.Prefixes.Add(prefix);
        listener.Start();
        var answers = Task.Run(async () =>
        {
            // Two canned answers are served in order, both with "Retry-After: 30": a 503 JSON
            // error, then a 200 whose body is MaxBody + 1 spaces.
            foreach (var (status, body) in new[] { (503, "{\"code\":\"maintenance\",\"message\":\"Back soon\"}"), (200, new string(' ', Contract.MaxBody + 1)) })
            {
                var context = await listener.GetContextAsync();
                context.Response.StatusCode = status;
                context.Response.Headers["Retry-After"] = "30";
                await using (var writer = new StreamWriter(context.Response.OutputStream)) await writer.WriteAsync(body);
            }
        });
        using var client = new ContractClient(prefix, StatePath(), allowInsecureHttp: true);
        var unavailable = await Assert.ThrowsAsync<ContractException>(() => client.PollAsync(default));
        // The 503's code and message come from its JSON body, and it is retryable with RetryAfter
        // taken from the header.
        Assert.Equal(("maintenance", "Back soon", 503, true, 30), (unavailable.Code, unavailable.Message, unavailable.Status, unavailable.Retryable, unavailable.RetryAfter));
        // The oversized 200 is rejected on length before any parsing is tried.
        Assert.Equal("response_too_large", (await Assert.ThrowsAsync<ContractException>(() => client.PollAsync(default))).Code);
        await answers;
    }
}
