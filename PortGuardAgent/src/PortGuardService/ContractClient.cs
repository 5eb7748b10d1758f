/*
 * Talks to the console over JSON HTTP and keeps the agent's contract state in a file at statePath,
 * written by Save through DurableJson. Callers set the deployment values (ProfileToken,
 * DeploymentConsoleInstanceId, DeploymentProfileId) before EnsureEnrolledAsync, which checks the
 * console, stores a proposed credential and inventory, and posts the enrollment. Once the console
 * reports "enrolled", the proposed token becomes the bearer that SendAsync attaches to every later
 * call. Heartbeats, polling, results, rotation and discovery all pass through SendAsync, which
 * caps the answer's size and turns failures into ContractException. Timing is refreshed from any
 * answer that carries one.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
namespace PortGuardService;
/// <summary>
/// The agent's side of the console contract: plain JSON under Contract.BasePath. Every state change
/// is written before the request that depends on it, so a restart resumes with the same enrollment
/// key and the same proposed credential.
/// </summary>
internal sealed class ContractClient : IDisposable
{
    /// <summary>
    /// Used only to serialize request bodies, so anonymous members such as CredentialDigest go out
    /// as credential_digest; answers are parsed without these options.
    /// </summary>
    static readonly JsonSerializerOptions Wire = new(DurableJson.Options) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    /// <summary>
    /// One HttpClient serves every request for the client's lifetime and is released in Dispose.
    /// </summary>
    readonly HttpClient _http = new();
    readonly string _base, _statePath;

    public ContractClient(string serverUrl, string statePath, bool allowInsecureHttp = false)
    {
        // Since && binds tighter than ||, this rejects a relative or unparsable URL, or any scheme
        // other than https unless allowInsecureHttp is set and the scheme is http; a plain-http
        // URL without consent fails with insecure_server_url.
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps && !(allowInsecureHttp && uri.Scheme == Uri.UriSchemeHttp))
        {
            throw new ContractException("insecure_server_url", "The console must be reached over https.");
        }
        // Trailing slashes are trimmed before the base path and a final slash are added, so
        // relative paths such as "heartbeats" join without a doubled slash.
        _base = serverUrl.TrimEnd('/') + Contract.BasePath + "/";
        _statePath = statePath;
        // A missing file starts an empty state and nothing is written until the first Save; a file
        // holding JSON null throws instead of being treated as empty.
        State = File.Exists(statePath)
            ? JsonSerializer.Deserialize<ContractState>(File.ReadAllText(statePath)) ?? throw new InvalidDataException("Invalid contract state")
            : new ContractState();
    }

    public ContractState State { get; }
    public Timing Timing { get; private set; } = new();
    public ProtocolInfo? LastProtocol { get; private set; }
    /// <summary>
    /// These three deployment values are set by the caller after construction and are read only by
    /// EnsureEnrolledAsync.
    /// </summary>
    public string? ProfileToken { get; set; }
    public string? DeploymentConsoleInstanceId { get; set; }
    public string? DeploymentProfileId { get; set; }

    /// <summary>
    /// Returns null while the console holds the enrollment for approval.
    /// </summary>
    public async Task<IdentityInfo?> EnsureEnrolledAsync(Func<Inventory> inventory, string installationId, CancellationToken token)
    {
        // An enrolled state answers from the file alone: no request is made and the inventory
        // delegate is never called.
        if (State.Enrolled)
        {
            return new IdentityInfo { AgentId = State.AgentId, ConsoleInstanceId = State.ConsoleInstanceId, InstallationId = State.InstallationId, CredentialVersion = State.CredentialVersion, EnrolledAt = State.EnrolledAt, State = "enrolled" };
        }
        // The enrollment token is sent only to the console instance that the deployment names.
        if (!string.IsNullOrEmpty(DeploymentConsoleInstanceId) &&
            (await DiscoverAsync(token)).ConsoleInstanceId != DeploymentConsoleInstanceId)
        {
            throw new ContractException("console_instance_mismatch", "The console is not the one this agent was deployed for.");
        }
        if (!Contract.TokenOk(ProfileToken))
        {
            throw new ContractException("invalid_enrollment_token", "The deployment holds no valid enrollment token.");
        }
        // The ??= keeps a token and inventory proposed on an earlier pending attempt, and Save
        // runs before the POST, so a restart or crash resends exactly what the console may already
        // have recorded.
        State.InstallationId = installationId;
        State.NextAgentToken ??= Contract.NewToken();
        State.EnrollmentInventory ??= inventory();
        Save();
        var identity = await SendAsync<IdentityInfo>(HttpMethod.Post, "enrollments", new
        {
            State.InstallationId, State.EnrollmentKey, ProfileToken, ProfileId = DeploymentProfileId,
            CredentialDigest = Contract.Digest(State.NextAgentToken), Inventory = State.EnrollmentInventory
        }, token);
        Timing = identity.Timing ?? Timing;
        // Any state other than "enrolled" counts as pending; NextAgentToken stays saved so the
        // next call proposes the same credential.
        if (identity.State != "enrolled")
        {
            State.ConnectionState = "pending_approval";
            Save();
            return null;
        }
        // The proposed token becomes the bearer only after the console confirms it, and it is
        // cleared from NextAgentToken in the same save.
        State.AgentToken = State.NextAgentToken;
        State.NextAgentToken = null;
        State.AgentId = identity.AgentId;
        State.ConsoleInstanceId = identity.ConsoleInstanceId;
        State.CredentialVersion = identity.CredentialVersion;
        State.EnrolledAt = identity.EnrolledAt;
        State.ConnectionState = "enrolled";
        Save();
        return identity;
    }

    /// <summary>
    /// The counter is saved before the number is handed out, so a restart never reuses it: a stored
    /// 4 becomes 5, is saved, and 5 is returned.
    /// </summary>
    public long NextSequence()
    {
        State.Sequence++;
        Save();
        return State.Sequence;
    }

    public async Task<HeartbeatInfo> HeartbeatAsync(long sequence, Inventory inventory, string policy, CancellationToken token)
    {
        var heartbeat = await SendAsync<HeartbeatInfo>(HttpMethod.Post, "heartbeats", new { Sequence = sequence, Inventory = inventory, Policy = policy }, token);
        Timing = heartbeat.Timing ?? Timing;
        // A refused sequence moves the counter past the console's last one.
        if (!heartbeat.Accepted && heartbeat.LastSequence > State.Sequence)
        {
            State.Sequence = heartbeat.LastSequence;
            Save();
        }
        return heartbeat;
    }

    public Task<PollInfo> PollAsync(CancellationToken token) =>
        SendAsync<PollInfo>(HttpMethod.Post, "commands/poll", null, token);

    /// <summary>
    /// The command id is escaped so it stays a single path segment; the answer is parsed but not
    /// returned.
    /// </summary>
    public Task SendResultAsync(string commandId, ResultBody result, CancellationToken token) =>
        SendAsync<JsonElement>(HttpMethod.Post, $"commands/{Uri.EscapeDataString(commandId)}/result", result, token);

    /// <summary>
    /// The rotate request is still authorized with the current AgentToken, because the new token is
    /// promoted only after success; a failed call leaves NextAgentToken saved for the next attempt.
    /// </summary>
    public async Task RotateAsync(CancellationToken token)
    {
        State.NextAgentToken ??= Contract.NewToken();
        Save();
        var identity = await SendAsync<IdentityInfo>(HttpMethod.Post, "credentials/rotate", new { CredentialDigest = Contract.Digest(State.NextAgentToken) }, token);
        Timing = identity.Timing ?? Timing;
        State.AgentToken = State.NextAgentToken;
        State.NextAgentToken = null;
        State.CredentialVersion = identity.CredentialVersion;
        Save();
    }

    public async Task<ProtocolInfo> DiscoverAsync(CancellationToken token)
    {
        var protocol = await SendAsync<ProtocolInfo>(HttpMethod.Get, "protocol", null, token);
        // Only an exact version match is accepted, and LastProtocol is left unchanged when it
        // fails.
        if (protocol.ContractVersion != Contract.Version)
        {
            throw new ContractException("unsupported_contract_version", $"The console speaks contract {protocol.ContractVersion}.");
        }
        return LastProtocol = protocol;
    }

    public void Dispose() => _http.Dispose();

    void Save() => DurableJson.Write(_statePath, State);

    async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken token)
    {
        using var request = new HttpRequestMessage(method, _base + path);
        // Enrollment requests go without a bearer because the state is not yet enrolled.
        if (State.Enrolled) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", State.AgentToken);
        // Passing body.GetType() serializes anonymous objects by their runtime members rather than
        // as object.
        if (body != null) request.Content = JsonContent.Create(body, body.GetType(), options: Wire);
        // ResponseHeadersRead leaves the body unread, so the loop below can stop at the limit
        // instead of buffering the whole answer.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        var status = (int)response.StatusCode;
        // One byte more than the limit is read, so an oversized answer is seen without reading it all.
        var buffer = new byte[Contract.MaxBody + 1];
        var length = 0;
        await using (var stream = await response.Content.ReadAsStreamAsync(token))
        {
            // The loop stops at end of stream or when the buffer of MaxBody + 1 bytes is full: an
            // answer of exactly MaxBody bytes passes, one byte more trips the check below. That
            // check comes before the status, so an oversized error answer also becomes
            // response_too_large.
            for (int read; length < buffer.Length && (read = await stream.ReadAsync(buffer.AsMemory(length), token)) > 0;) length += read;
        }
        if (length > Contract.MaxBody)
        {
            throw new ContractException("response_too_large", "The console's answer exceeds the contract's limit.", status);
        }
        var text = buffer.AsSpan(0, length);
        if (!response.IsSuccessStatusCode)
        {
            // The error body is parsed on a best-effort basis; non-JSON falls back to code
            // http_{status} and an empty message. 429 and any 5xx are marked retryable, and
            // Retry-After counts only in its delta form, in whole seconds, so a 503 with
            // "Retry-After: 30" yields retryable and 30.
            ErrorBody? error = null;
            try { error = JsonSerializer.Deserialize<ErrorBody>(text); } catch (JsonException) { }
            throw new ContractException(error?.Code ?? $"http_{status}", error?.Message ?? "", status,
                status == 429 || status >= 500, (int)(response.Headers.RetryAfter?.Delta?.TotalSeconds ?? 0));
        }
        // An answer whose JSON is null becomes invalid_response instead of a null result.
        return JsonSerializer.Deserialize<T>(text) ?? throw new ContractException("invalid_response", "The console's answer is empty.", status);
    }
}
