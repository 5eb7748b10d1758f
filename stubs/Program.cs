// Stand-in for the management console (a server that commands other machines, not rebuilt here).
// It answers the agent's contract for real, in memory, so that ContractClient runs against it and a
// Windows tester has something to enroll with. Nothing is persisted; the operator endpoints are
// unauthenticated, so bind it to 127.0.0.1 with --urls.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PortGuardService;

// Serves the agent contract from one in-memory list of agents, and every handler that reads or
// changes that list holds a lock on it. An agent first posts to /enrollments and gets 202 until an
// operator approves it through /operator/agents/{agentId}/approve; after that, an enrollment with
// the same credential digest gets 200. From then on, each agent endpoint finds the agent by the
// SHA-256 hex digest of its bearer token. Operators queue commands, and /commands/poll hands them
// out one at a time under 60-second leases. The first result sent under any of a command's leases
// is the one kept. Heartbeats update stored state only when their sequence number is higher than
// the last one accepted.
var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options =>
{
    options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
    options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
});
var app = builder.Build();
var consoleInstanceId = app.Configuration["ConsoleInstanceId"] ?? Guid.NewGuid().ToString("D");
var profileId = app.Configuration["ProfileId"] ?? "default";
var enrollmentToken = app.Configuration["EnrollmentToken"] ?? Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
Console.WriteLine($"console_instance_id={consoleInstanceId} profile_id={profileId} enrollment_token={enrollmentToken}");
var timing = new Timing();
var agents = new List<Agent>();

string Now(double secondsAhead = 0) => DateTime.UtcNow.AddSeconds(secondsAhead).ToString("O");
IResult Error(int status, string code, string message) => Results.Json(new ErrorBody { Code = code, Message = message }, statusCode: status);
IdentityInfo Identity(Agent agent) => new()
{
    ConsoleInstanceId = consoleInstanceId, AgentId = agent.Approved ? agent.AgentId : null, InstallationId = agent.InstallationId,
    CredentialVersion = agent.CredentialVersion, EnrolledAt = agent.EnrolledAt, State = agent.Approved ? "enrolled" : "pending_approval", Timing = timing
};
string Digest(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
// Only the digest of an approved agent's current credential is known, so a replaced one is refused.
Agent? Bearer(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") ? agents.Find(a => a.Approved && a.Digest == Digest(header[7..])) : null;
}
IResult Unauthorized() => Error(401, "unauthorized", "Unknown or replaced agent credential.");

var api = app.MapGroup("/api/agent/v1");
api.MapGet("/protocol", (HttpRequest request) => new ProtocolInfo
{
    ContractVersion = "1.0.0-draft.1", ConsoleInstanceId = consoleInstanceId, ServerTime = Now(), Transport = request.Scheme,
    Authentication = "bearer", SupportedCommands = ["usb_storage.status/v1", "usb_storage.block/v1", "usb_storage.allow/v1"],
    InventoryExtensions = ["disk_capacity/v1", "host_resources/v1"]
});
api.MapPost("/enrollments", (EnrollRequest body) =>
{
    if (body.ProfileToken != enrollmentToken || body.ProfileId != profileId) return Error(403, "enrollment_refused", "Unknown enrollment token or profile.");
    if (body.EnrollmentKey is null || body.InstallationId is null || body.CredentialDigest is null) return Error(400, "invalid_request", "Enrollment key, installation id and credential digest are required.");
    lock (agents)
    {
        var agent = agents.Find(a => a.EnrollmentKey == body.EnrollmentKey);
        if (agent is null) agents.Add(agent = new Agent { AgentId = Guid.NewGuid().ToString("D"), EnrollmentKey = body.EnrollmentKey, InstallationId = body.InstallationId, Inventory = body.Inventory });
        // Until approval the latest proposed credential counts; after it, only the approved one.
        if (!agent.Approved) agent.Digest = body.CredentialDigest;
        else if (agent.Digest != body.CredentialDigest) return Error(409, "enrollment_conflict", "This enrollment was approved for another credential.");
        return Results.Json(Identity(agent), statusCode: agent.Approved ? 200 : 202);
    }
});
api.MapPost("/heartbeats", (HttpRequest request, HeartbeatRequest body) =>
{
    lock (agents)
    {
        if (Bearer(request) is not { } agent) return Unauthorized();
        var accepted = body.Sequence > agent.LastSequence;
        if (accepted) (agent.LastSequence, agent.LastHeartbeatAt, agent.Inventory, agent.Policy) = (body.Sequence, Now(), body.Inventory, body.Policy);
        return Results.Json(new HeartbeatInfo { AgentId = agent.AgentId, ServerTime = Now(), Accepted = accepted, LastSequence = agent.LastSequence, Timing = timing });
    }
});
api.MapPost("/commands/poll", (HttpRequest request) =>
{
    lock (agents)
    {
        if (Bearer(request) is not { } agent) return Unauthorized();
        // A command without a result is delivered again under a new lease once its lease has run out.
        var command = agent.Commands.Find(c => c.Result is null && (c.LeaseExpiresAt is null || DateTime.Parse(c.LeaseExpiresAt).ToUniversalTime() <= DateTime.UtcNow));
        Delivery? delivery = null;
        if (command is not null)
        {
            command.Leases.Add(Guid.NewGuid().ToString("D"));
            command.LeaseExpiresAt = Now(60);
            delivery = new Delivery { Command = new CommandInfo { CommandId = command.CommandId, Type = command.Type, ExpiresAt = command.ExpiresAt }, LeaseId = command.Leases[^1], LeaseExpiresAt = command.LeaseExpiresAt };
        }
        return Results.Json(new PollInfo { Delivery = delivery, ServerTime = Now(), PollAfterSeconds = timing.PollAfterSeconds });
    }
});
api.MapPost("/commands/{commandId}/result", (HttpRequest request, string commandId, ResultBody body) =>
{
    lock (agents)
    {
        if (Bearer(request) is not { } agent) return Unauthorized();
        var command = agent.Commands.Find(c => c.CommandId == commandId);
        if (command is null) return Error(404, "unknown_command", "No such command for this agent.");
        if (!command.Leases.Contains(body.LeaseId)) return Error(409, "unknown_lease", "The result names a lease this command never had.");
        command.Result ??= body;
        return Results.Json(new { Accepted = true });
    }
});
api.MapPost("/credentials/rotate", (HttpRequest request, RotateRequest body) =>
{
    lock (agents)
    {
        if (Bearer(request) is not { } agent) return Unauthorized();
        if (body.CredentialDigest is null) return Error(400, "invalid_request", "A credential digest is required.");
        agent.Digest = body.CredentialDigest;
        agent.CredentialVersion++;
        return Results.Json(Identity(agent));
    }
});

var operatorApi = app.MapGroup("/operator/agents");
operatorApi.MapGet("/", () =>
{
    lock (agents) return Results.Json(agents.Select(a => new
    {
        a.AgentId, a.InstallationId, State = a.Approved ? "enrolled" : "pending_approval", a.CredentialVersion,
        a.LastSequence, a.LastHeartbeatAt, a.Policy, a.Inventory, a.Commands
    }).ToList());
});
operatorApi.MapPost("/{agentId}/approve", (string agentId) =>
{
    lock (agents)
    {
        if (agents.Find(a => a.AgentId == agentId) is not { } agent) return Error(404, "unknown_agent", "No such agent.");
        agent.Approved = true;
        agent.EnrolledAt ??= Now();
        return Results.Json(Identity(agent));
    }
});
operatorApi.MapPost("/{agentId}/commands", (string agentId, CommandRequest body) =>
{
    lock (agents)
    {
        if (agents.Find(a => a.AgentId == agentId) is not { } agent) return Error(404, "unknown_agent", "No such agent.");
        if (body.Type is not ("status" or "block" or "allow")) return Error(400, "invalid_request", "The type is status, block or allow.");
        var command = new QueuedCommand { CommandId = Guid.NewGuid().ToString("D"), Type = $"usb_storage.{body.Type}/v1", ExpiresAt = Now(600) };
        agent.Commands.Add(command);
        return Results.Json(command);
    }
});
app.Run();

record EnrollRequest(string? InstallationId, string? EnrollmentKey, string? ProfileToken, string? ProfileId, string? CredentialDigest, Inventory? Inventory);
record HeartbeatRequest(long Sequence, Inventory? Inventory, string? Policy);
record RotateRequest(string? CredentialDigest);
record CommandRequest(string? Type);

sealed class Agent
{
    public required string AgentId { get; init; }
    public required string EnrollmentKey { get; init; }
    public required string InstallationId { get; init; }
    public string Digest { get; set; } = "";
    public bool Approved { get; set; }
    public int CredentialVersion { get; set; } = 1;
    public string? EnrolledAt { get; set; }
    public long LastSequence { get; set; }
    public string? LastHeartbeatAt { get; set; }
    public Inventory? Inventory { get; set; }
    public string? Policy { get; set; }
    public List<QueuedCommand> Commands { get; } = [];
}

sealed class QueuedCommand
{
    public required string CommandId { get; init; }
    public required string Type { get; init; }
    public required string ExpiresAt { get; init; }
    public List<string> Leases { get; } = [];
    public string? LeaseExpiresAt { get; set; }
    public ResultBody? Result { get; set; }
}
