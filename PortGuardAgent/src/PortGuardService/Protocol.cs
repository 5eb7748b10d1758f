/*
 * Declares the JSON shapes of the protocol, with each property mapped to a snake_case name through
 * JsonPropertyName. Types whose members are all nullable or defaulted, such as ProtocolInfo,
 * IdentityInfo, HeartbeatInfo and PollInfo, accept JSON with fields missing: absent fields keep
 * null, false, zero or their initializer value. Types with required members, such as Inventory and
 * ResultBody, must set those members in every object initializer. During deserialization, a
 * missing required field makes System.Text.Json throw a JsonException. Timestamps are kept as raw
 * strings throughout, so no date parsing or format checking happens at this layer.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace PortGuardService;
/// <summary>
/// Initializers act as defaults for fields the JSON omits. For example, {"heartbeat_seconds":30}
/// yields 30, 3, 90 and 10.
/// </summary>
internal sealed class Timing
{
    [JsonPropertyName("heartbeat_seconds")] public int HeartbeatSeconds { get; set; } = 15;
    [JsonPropertyName("poll_after_seconds")] public int PollAfterSeconds { get; set; } = 3;
    [JsonPropertyName("offline_after_seconds")] public int OfflineAfterSeconds { get; set; } = 90;
    [JsonPropertyName("jitter_percent")] public int JitterPercent { get; set; } = 10;
}
/// <summary>
/// ProductionReady reads as false when absent, and the three lists stay null rather than empty when
/// omitted.
/// </summary>
internal sealed class ProtocolInfo
{
    [JsonPropertyName("contract_version")] public string? ContractVersion { get; set; }
    [JsonPropertyName("console_instance_id")] public string? ConsoleInstanceId { get; set; }
    [JsonPropertyName("server_time")] public string? ServerTime { get; set; }
    [JsonPropertyName("transport")] public string? Transport { get; set; }
    [JsonPropertyName("authentication")] public string? Authentication { get; set; }
    [JsonPropertyName("production_ready")] public bool ProductionReady { get; set; }
    [JsonPropertyName("supported_commands")] public List<string>? SupportedCommands { get; set; }
    [JsonPropertyName("enrollment_extensions")] public List<string>? EnrollmentExtensions { get; set; }
    [JsonPropertyName("inventory_extensions")] public List<string>? InventoryExtensions { get; set; }
}
/// <summary>
/// CredentialVersion falls back to 0 when missing. Timing is null when absent, rather than an
/// instance carrying the defaults above.
/// </summary>
internal sealed class IdentityInfo
{
    [JsonPropertyName("console_instance_id")] public string? ConsoleInstanceId { get; set; }
    [JsonPropertyName("agent_id")] public string? AgentId { get; set; }
    [JsonPropertyName("installation_id")] public string? InstallationId { get; set; }
    [JsonPropertyName("credential_version")] public int CredentialVersion { get; set; }
    [JsonPropertyName("enrolled_at")] public string? EnrolledAt { get; set; }
    [JsonPropertyName("state")] public string? State { get; set; }
    [JsonPropertyName("timing")] public Timing? Timing { get; set; }
}
/// <summary>
/// Accepted defaults to false and LastSequence to 0 when the JSON omits them.
/// </summary>
internal sealed class HeartbeatInfo
{
    [JsonPropertyName("agent_id")] public string? AgentId { get; set; }
    [JsonPropertyName("server_time")] public string? ServerTime { get; set; }
    [JsonPropertyName("accepted")] public bool Accepted { get; set; }
    [JsonPropertyName("last_sequence")] public long LastSequence { get; set; }
    [JsonPropertyName("timing")] public Timing? Timing { get; set; }
}
/// <summary>
/// Delivery and LeaseId arrive together inside PollInfo. Command may still be null if the JSON
/// omits it.
/// </summary>
internal sealed class Delivery
{
    [JsonPropertyName("command")] public CommandInfo? Command { get; set; }
    [JsonPropertyName("lease_id")] public string? LeaseId { get; set; }
    [JsonPropertyName("lease_expires_at")] public string? LeaseExpiresAt { get; set; }
}
internal sealed class CommandInfo
{
    [JsonPropertyName("command_id")] public string? CommandId { get; set; }
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }
}
/// <summary>
/// Delivery is null when the JSON has no delivery. PollAfterSeconds keeps 3 only when the field is
/// missing; an explicit 0 stays 0.
/// </summary>
internal sealed class PollInfo
{
    [JsonPropertyName("delivery")] public Delivery? Delivery { get; set; }
    [JsonPropertyName("server_time")] public string? ServerTime { get; set; }
    [JsonPropertyName("poll_after_seconds")] public int PollAfterSeconds { get; set; } = 3;
}
/// <summary>
/// Hostname, AgentVersion, Os and Capabilities are required. DiskCapacity and HostResources are
/// optional and can be left null.
/// </summary>
internal sealed class Inventory
{
    [JsonPropertyName("hostname")] public required string Hostname { get; set; }
    [JsonPropertyName("agent_version")] public required string AgentVersion { get; set; }
    [JsonPropertyName("os")] public required OsInfo Os { get; set; }
    [JsonPropertyName("capabilities")] public required List<string> Capabilities { get; set; }
    [JsonPropertyName("disk_capacity")] public DiskCapacity? DiskCapacity { get; set; }
    [JsonPropertyName("host_resources")] public HostResources? HostResources { get; set; }
}
internal sealed class OsInfo
{
    [JsonPropertyName("name")] public required string Name { get; set; }
    [JsonPropertyName("version")] public required string Version { get; set; }
    [JsonPropertyName("architecture")] public required string Architecture { get; set; }
    [JsonPropertyName("build")] public string? Build { get; set; }
    [JsonPropertyName("edition")] public string? Edition { get; set; }
}
/// <summary>
/// Volumes is required but may be an empty list, with Status and Message still set.
/// </summary>
internal sealed class DiskCapacity
{
    [JsonPropertyName("collected_at")] public required string CollectedAt { get; set; }
    [JsonPropertyName("status")] public required string Status { get; set; }
    [JsonPropertyName("volumes")] public required List<DiskVolume> Volumes { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}
/// <summary>
/// Byte counts are long because, for a 500 GiB volume, TotalBytes is 536,870,912,000, well above
/// the int limit of 2,147,483,647.
/// </summary>
internal sealed class DiskVolume
{
    [JsonPropertyName("volume_id")] public required string VolumeId { get; set; }
    [JsonPropertyName("capacity_group")] public required string CapacityGroup { get; set; }
    [JsonPropertyName("label")] public required string Label { get; set; }
    [JsonPropertyName("mount_points")] public required List<string> MountPoints { get; set; }
    [JsonPropertyName("filesystem")] public required string Filesystem { get; set; }
    [JsonPropertyName("total_bytes")] public required long TotalBytes { get; set; }
    [JsonPropertyName("used_bytes")] public required long UsedBytes { get; set; }
    [JsonPropertyName("available_bytes")] public required long AvailableBytes { get; set; }
}
/// <summary>
/// Unlike DiskCapacity, every member here is optional, so a report can carry only a status and
/// message with neither Cpu nor Memory.
/// </summary>
internal sealed class HostResources
{
    [JsonPropertyName("collected_at")] public string? CollectedAt { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("cpu")] public HostCpu? Cpu { get; set; }
    [JsonPropertyName("memory")] public HostMemory? Memory { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}
/// <summary>
/// Both values are required whenever a cpu object is present.
/// </summary>
internal sealed class HostCpu
{
    [JsonPropertyName("percent")] public required double Percent { get; set; }
    [JsonPropertyName("cores")] public required int Cores { get; set; }
}
/// <summary>
/// Uses long byte counts like DiskVolume, and all three are required when memory is present.
/// </summary>
internal sealed class HostMemory
{
    [JsonPropertyName("total_bytes")] public required long TotalBytes { get; set; }
    [JsonPropertyName("used_bytes")] public required long UsedBytes { get; set; }
    [JsonPropertyName("available_bytes")] public required long AvailableBytes { get; set; }
}
/// <summary>
/// LeaseId, State and FinishedAt are required. StartedAt, Evidence and Error are optional and are
/// omitted when null if written with DurableJson.Options.
/// </summary>
internal sealed class ResultBody
{
    [JsonPropertyName("lease_id")] public required string LeaseId { get; set; }
    [JsonPropertyName("state")] public required string State { get; set; }
    [JsonPropertyName("started_at")] public string? StartedAt { get; set; }
    [JsonPropertyName("finished_at")] public required string FinishedAt { get; set; }
    [JsonPropertyName("evidence")] public Evidence? Evidence { get; set; }
    [JsonPropertyName("error")] public ErrorBody? Error { get; set; }
}
/// <summary>
/// Policy and Devices are required. NativeDetails is an optional free-form string.
/// </summary>
internal sealed class Evidence
{
    [JsonPropertyName("policy")] public required string Policy { get; set; }
    [JsonPropertyName("devices")] public required List<DeviceResult> Devices { get; set; }
    [JsonPropertyName("native_details")] public string? NativeDetails { get; set; }
}
/// <summary>
/// DeviceId, Outcome and ObservedState must be set for every device entry. NativeCode and Message
/// may be null.
/// </summary>
internal sealed class DeviceResult
{
    [JsonPropertyName("device_id")] public required string DeviceId { get; set; }
    [JsonPropertyName("outcome")] public required string Outcome { get; set; }
    [JsonPropertyName("observed_state")] public required string ObservedState { get; set; }
    [JsonPropertyName("native_code")] public string? NativeCode { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}
/// <summary>
/// Code and Message are both required, so an error object always carries both.
/// </summary>
internal sealed class ErrorBody
{
    [JsonPropertyName("code")] public required string Code { get; set; }
    [JsonPropertyName("message")] public required string Message { get; set; }
}
