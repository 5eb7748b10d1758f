/*
 * Runs either as a Windows service hosting a ControlWorker, or, when given any argument, hands the
 * arguments to a separate client entry point. It reads operating system details once per process,
 * from the registry first and then from WMI. It finds disk drives attached over USB by checking
 * their instance ID or walking their parent device chain through cfgmgr32. It can report, disable
 * or enable those drives with pnputil, checking each change against a fresh WMI query. It also
 * holds the shared contract pieces: command names, token rules, timestamp and digest formats, a
 * structured error type and the JSON shape of the persisted agent state.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.ServiceProcess;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// Top-level statements delegate straight to the static entry point, so its return value becomes
// the process exit code.
return ProtectedAgentEntrypoint.Main(args);

static class ProtectedAgentEntrypoint
{
    /// <summary>
    /// No arguments: the Windows service. Any argument: the local client of the service's pipe.
    /// </summary>
    internal static int Main(string[] args)
    {
        if (args.Length > 0)
        {
            return PortGuardAgent.Main(args).GetAwaiter().GetResult();
        }
        // Run blocks until the host shuts down; the service path then always exits with 0.
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddWindowsService(options => options.ServiceName = "PortGuardAgent");
        builder.Services.AddHostedService<ControlWorker>();
        builder.Build().Run();
        return 0;
    }
}

static class AgentVersion
{
    /// <summary>
    /// ToString(3) keeps major.minor.build; "unknown" is used only when the assembly carries no
    /// version.
    /// </summary>
    internal static readonly string Value =
        typeof(AgentVersion).Assembly.GetName().Version?.ToString(3) ?? "unknown";
}

/// <summary>
/// Immutable result of OsTelemetry; string fields are empty rather than null when a source gave
/// nothing.
/// </summary>
internal sealed record OsSnapshot(
    string Family, string Name, string Edition, string Product, string Version,
    int Build, int BuildRevision, string Release, string Arch, string Locale);

static class OsTelemetry
{
    const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    /// <summary>
    /// Maps registry EditionID values to display names, ignoring case; an ID not listed here is
    /// reported as-is by ResolveEdition.
    /// </summary>
    static readonly Dictionary<string, string> EditionNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Core"] = "Home",
            ["CoreSingleLanguage"] = "Home Single Language",
            ["CoreCountrySpecific"] = "Home (Country Specific)",
            ["Professional"] = "Professional",
            ["ProfessionalN"] = "Professional N",
            ["ProfessionalEducation"] = "Pro Education",
            ["ProfessionalEducationN"] = "Pro Education N",
            ["ProfessionalWorkstation"] = "Pro for Workstations",
            ["ProfessionalWorkstationN"] = "Pro for Workstations N",
            ["Enterprise"] = "Enterprise",
            ["EnterpriseN"] = "Enterprise N",
            ["EnterpriseS"] = "Enterprise LTSC",
            ["EnterpriseSN"] = "Enterprise LTSC N",
            ["EnterpriseSEnterprise"] = "Enterprise LTSC",
            ["Education"] = "Education",
            ["EducationN"] = "Education N",
            ["EducationS"] = "Education LTSC",
            ["EducationSN"] = "Education LTSC N",
            ["Cloud"] = "Windows S",
            ["CloudEdition"] = "Windows 11 SE",
            ["IoTEnterprise"] = "IoT Enterprise",
            ["IoTEnterpriseS"] = "IoT Enterprise LTSC",
            ["ServerStandard"] = "Standard",
            ["ServerStandardEval"] = "Standard (Evaluation)",
            ["ServerDatacenter"] = "Datacenter",
            ["ServerDatacenterEval"] = "Datacenter (Evaluation)",
            ["ServerSolution"] = "Essentials",
            ["ServerStandardCore"] = "Standard",
            ["ServerDatacenterCore"] = "Datacenter",
        };

    /// <summary>
    /// Lazy runs Collect at most once per process, on the first Get, so later calls never re-query
    /// the registry or WMI.
    /// </summary>
    static readonly Lazy<OsSnapshot> Cached = new(Collect);

    internal static OsSnapshot Get() => Cached.Value;

    static OsSnapshot Collect()
    {
        string product = "", edition = "", display = "", installType = "";
        int build = 0, revision = 0;

        // Registry failures are swallowed so that missing keys or access errors leave the defaults
        // (empty strings and 0) for WMI to fill where it can.
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(CurrentVersionKey);
            if (key is not null)
            {
                product = key.GetValue("ProductName") as string ?? "";
                edition = key.GetValue("EditionID") as string ?? "";
                display = key.GetValue("DisplayVersion") as string ?? "";
                installType = key.GetValue("InstallationType") as string ?? "";
                // CurrentBuildNumber is preferred and CurrentBuild is only read when it is absent;
                // ParseInt turns a missing or non-numeric value into 0.
                build = ParseInt(key.GetValue("CurrentBuildNumber") ?? key.GetValue("CurrentBuild"));
                revision = ParseInt(key.GetValue("UBR"));
            }
        }
        catch
        {
        }

        string caption = "", muiLanguage = "";
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Caption,MUILanguages,BuildNumber FROM Win32_OperatingSystem");
            // If WMI returns several rows, the last one wins; the build number from WMI is used
            // only when the registry produced 0.
            foreach (System.Management.ManagementObject os in searcher.Get())
            {
                caption = os["Caption"]?.ToString() ?? "";
                muiLanguage = FirstLanguage(os["MUILanguages"]);
                if (build == 0) build = ParseInt(os["BuildNumber"]);
            }
        }
        catch
        {
            // caption/multilingual state are best-effort enrichment
        }

        bool server = installType.StartsWith("Server", StringComparison.OrdinalIgnoreCase);
        // Builds from 22000 onward are reported as Windows 11, and builds from 10240 onward as
        // Windows 10. The Server and Server Core install types take precedence over the build
        // number.
        string name = server
            ? "Windows Server"
            : build >= 22000 ? "Windows 11" : build >= 10240 ? "Windows 10" : "Windows";
        // Caption and product each fall back to the other, so one populated source fills both; if
        // neither is available both stay empty.
        if (string.IsNullOrWhiteSpace(caption)) caption = product;
        if (string.IsNullOrWhiteSpace(product)) product = caption;

        return new OsSnapshot(
            Family: server ? "Windows Server" : "Windows",
            Name: name,
            Edition: ResolveEdition(edition, caption, name),
            Product: caption,
            Version: Environment.OSVersion.Version.ToString(3),
            Build: build,
            BuildRevision: revision,
            Release: display,
            Arch: RuntimeInformation.OSArchitecture.ToString(),
            Locale: muiLanguage);
    }

    /// <summary>
    /// Example: with no EditionID, caption "Microsoft Windows 11 Pro" and name "Windows 11", the
    /// marker is "Microsoft Windows 11" and the result is "Pro". A caption that does not start with
    /// the marker yields "".
    /// </summary>
    static string ResolveEdition(string editionId, string caption, string name)
    {
        if (!string.IsNullOrWhiteSpace(editionId))
        {
            return EditionNames.TryGetValue(editionId, out var known) ? known : editionId;
        }

        // No EditionID: surface the caption's tail instead.
        var marker = "Microsoft " + name;
        if (!string.IsNullOrWhiteSpace(caption) &&
            caption.StartsWith(marker, StringComparison.OrdinalIgnoreCase))
        {
            return caption[marker.Length..].Trim();
        }

        return "";
    }

    /// <summary>
    /// MUILanguages usually comes back as a string array, whose first entry is taken; a plain
    /// non-blank string is accepted too, and anything else gives "".
    /// </summary>
    static string FirstLanguage(object? value) => value switch
    {
        string[] many when many.Length > 0 => many[0],
        string one when !string.IsNullOrWhiteSpace(one) => one,
        _ => ""
    };

    static int ParseInt(object? value) =>
        int.TryParse(value?.ToString(), out var parsed) ? parsed : 0;
}

/// <summary>
/// Derives from IOException, so callers that catch IOException also receive pnputil rejections and
/// restart-required results.
/// </summary>
internal sealed class NativeUsbException(string message) : System.IO.IOException(message);

static class PnpController
{
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Locate_DevNodeW(out uint node, string id, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Get_Parent(out uint parent, uint node, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_Device_IDW(uint node, System.Text.StringBuilder id, int length, uint flags);

    /// <summary>
    /// Only "StatusAll", "DisableAll" and "EnableAll" are accepted; any other action throws
    /// ArgumentException after the device queries have run.
    /// </summary>
    public static string Execute(string action)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("PnP control requires Windows.");
        }

        using var pnp = new System.Management.ManagementObjectSearcher(
            "SELECT PNPDeviceID,Name,Status,ConfigManagerErrorCode,PNPClass FROM Win32_PnPEntity WHERE PNPClass='DiskDrive'");
        var allDevices = pnp.Get().Cast<System.Management.ManagementObject>().ToList();
        // ToDictionary throws ArgumentException if two drives report the same PNPDeviceID,
        // compared without regard to case.
        var byId = allDevices
            .Where(d => d["PNPDeviceID"] is string)
            .ToDictionary(d => (string)d["PNPDeviceID"]!, StringComparer.OrdinalIgnoreCase);
        using var disks = new System.Management.ManagementObjectSearcher(
            "SELECT PNPDeviceID,InterfaceType,MediaType,Model FROM Win32_DiskDrive");
        var diskById = disks.Get().Cast<System.Management.ManagementObject>()
            .Where(d => d["PNPDeviceID"] is string)
            .ToDictionary(d => (string)d["PNPDeviceID"]!, StringComparer.OrdinalIgnoreCase);
        // Only drives for which UsbStorageTarget.Classify returns a transport are kept, so every
        // candidate has a non-blank InstanceId.
        var candidates = allDevices
            .Where(d => IsUsbStorage(d, byId, diskById))
            .Select(d => new {
                Name = d["Name"]?.ToString(), InstanceId = d["PNPDeviceID"]?.ToString(), Status = d["Status"]?.ToString(),
                ProblemCode = d["ConfigManagerErrorCode"] is null ? (int?)null : Convert.ToInt32(d["ConfigManagerErrorCode"]),
                TransportType = FindTransport(d, byId, diskById)
            })
            .ToList();

        if (action == "StatusAll")
        {
            return JsonSerializer.Serialize(candidates);
        }

        var enable = action switch
        {
            "DisableAll" => false,
            "EnableAll" => true,
            _ => throw new ArgumentException("Unsupported PnP action.")
        };

        if (candidates.Count == 0)
        {
            // With nothing attached, the result is a one-element array carrying processed=0
            // instead of an empty array.
            return JsonSerializer.Serialize(new[]{new{action,processed=0,failed=0,note="No supported USB storage attached. Policy stored; enforcement applies on arrival."}});
        }

        var results = new List<object>();
        foreach (var target in candidates)
        {
            // Problem code 22 is the state the verification below expects after a disable, so
            // drives already in it are skipped without adding a result entry.
            var problemCode = Convert.ToInt32(byId[target.InstanceId]["ConfigManagerErrorCode"] ?? 0);
            if (!enable && problemCode == 22)
            {
                continue;
            }
            // A null ProblemCode does not match 0 here, so an enable request still runs pnputil
            // for that drive.
            if (enable && target.ProblemCode == 0)
            {
                results.Add(new { target.InstanceId, action, code = 0, message = "Device is already enabled; no change required." });
                continue;
            }

            // pnputil is resolved from the Windows folder instead of through PATH, and
            // ArgumentList quotes the instance ID as a single argument.
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "pnputil.exe")) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            startInfo.ArgumentList.Add(enable ? "/enable-device" : "/disable-device");
            startInfo.ArgumentList.Add(target.InstanceId);
            using var process = Process.Start(startInfo) ?? throw new System.IO.IOException("Cannot start pnputil");
            // Both streams are drained asynchronously before waiting, so a full output pipe cannot
            // block the child process while it is being waited on.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            // After 20 seconds the process tree is killed and a TimeoutException ends the whole
            // call.
            if (!process.WaitForExit(20_000))
            {
                process.Kill(entireProcessTree: true);
                throw new System.TimeoutException("PnP operation timed out");
            }
            Task.WaitAll(output, error);
            // Any failure throws and abandons the remaining drives: changes already applied stay
            // in place and the partial results list is discarded.
            if (process.ExitCode == 3010)
            {
                throw new NativeUsbException("Windows requires a restart to finish this USB operation; protection is not yet verified.");
            }
            if (process.ExitCode != 0)
            {
                throw new NativeUsbException($"Windows rejected the USB operation (exit {process.ExitCode}). Close files or applications using the USB drive and retry.");
            }
            // A fresh WMI query is needed because the objects in byId are a snapshot taken before
            // pnputil ran.
            using var verifier = new System.Management.ManagementObjectSearcher(
                "SELECT PNPDeviceID,ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPClass='DiskDrive'");
            var observed = verifier.Get().Cast<System.Management.ManagementObject>().FirstOrDefault(d => string.Equals(d["PNPDeviceID"]?.ToString(), target.InstanceId, StringComparison.OrdinalIgnoreCase));
            // A drive that vanished, reports no problem code or shows a code other than 0 (enable)
            // or 22 (disable) counts as unverified and throws.
            if (observed?["ConfigManagerErrorCode"] is null || Convert.ToInt32(observed["ConfigManagerErrorCode"]) != (enable ? 0 : 22))
            {
                throw new System.IO.IOException("Native PnP state could not be verified");
            }
            results.Add(new { target.InstanceId, action, code = 0 });
        }

        return JsonSerializer.Serialize(results);
    }

    private static bool IsUsbStorage(
        System.Management.ManagementObject device,
        Dictionary<string, System.Management.ManagementObject> byId,
        Dictionary<string, System.Management.ManagementObject> diskById) =>
        FindTransport(device, byId, diskById) is not null;

    private static string? FindTransport(
        System.Management.ManagementObject device,
        Dictionary<string, System.Management.ManagementObject> byId,
        Dictionary<string, System.Management.ManagementObject> diskById)
    {
        var id = Safe(device, "PNPDeviceID");
        return UsbStorageTarget.Classify(
            Safe(device, "PNPClass"),
            id,
            ParentIds(id));
    }

    /// <summary>
    /// Yields ancestor instance IDs lazily, nearest parent first, for at most 24 levels; it stops
    /// quietly if any cfgmgr32 call returns non-zero. Because Classify stops at the first match,
    /// only the ancestors it needs are looked up.
    /// </summary>
    private static IEnumerable<string> ParentIds(string? id)
    {
        if (id is null || CM_Locate_DevNodeW(out var node, id, 0) != 0)
        {
            yield break;
        }

        for (var depth = 0; depth < 24; depth++)
        {
            if (CM_Get_Parent(out node, node, 0) != 0)
            {
                yield break;
            }

            var value = new System.Text.StringBuilder(1024);
            if (CM_Get_Device_IDW(node, value, value.Capacity, 0) != 0)
            {
                yield break;
            }

            yield return value.ToString();
        }
    }

    /// <summary>
    /// A property WMI cannot read gives null instead of an exception, which Classify then treats as
    /// not classifiable.
    /// </summary>
    private static string? Safe(System.Management.ManagementObject obj, string name)
    {
        try
        {
            return obj[name]?.ToString();
        }
        catch (System.Management.ManagementException)
        {
            return null;
        }
    }
}

static class UsbStorageTarget
{
    /// <summary>
    /// Non-DiskDrive classes and blank IDs give null. An ID starting with "USBSTOR\" gives
    /// "USBSTOR" without walking parents. Otherwise a drive with any of its first 24 ancestors
    /// starting with "USB\" gives "UASPStor".
    /// </summary>
    public static string? Classify(
        string? deviceClass,
        string? instanceId,
        IEnumerable<string> parents) =>
        !string.Equals(deviceClass, "DiskDrive", StringComparison.OrdinalIgnoreCase) ||
        string.IsNullOrWhiteSpace(instanceId) ? null :
        instanceId.StartsWith(@"USBSTOR\", StringComparison.OrdinalIgnoreCase) ? "USBSTOR" :
        parents.Take(24).Any(p => p.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase)) ? "UASPStor" : null;
}

static class Contract
{
    public const string Version = "1.0.0-draft.1";
    public const string BasePath = "/api/agent/v1";
    public const string TokenTail = "AEIMQUYcgkosw048";
    public const int TokenLength = 43;
    public const int MaxBody = 262144;
    /// <summary>
    /// These arrays can reference constants declared below them because constants are compile-time
    /// values, not static fields that are initialized in order.
    /// </summary>
    public static readonly string[] Commands = [CmdStatus, CmdBlock, CmdAllow];
    public static readonly string[] Capabilities = [CmdStatus, CmdBlock, CmdAllow];
    public const string CmdStatus = "usb_storage.status/v1";
    public const string CmdBlock = "usb_storage.block/v1";
    public const string CmdAllow = "usb_storage.allow/v1";

    /// <summary>
    /// Examples: "AMD64" gives "x86_64", "Arm64" gives "arm64", "ARMv7l" gives "armv7", a null
    /// input gives "other".
    /// </summary>
    public static string Architecture(string windowsArch)
    {
        var arch = (windowsArch ?? "").Trim().ToLowerInvariant();
        if (arch is "amd64" or "x64" or "x86_64") return "x86_64";
        if (arch is "x86" or "x86_32" or "i386" or "i686") return "x86";
        if (arch is "arm64" or "aarch64") return "arm64";
        if (arch.StartsWith("armv6")) return "armv6";
        if (arch.StartsWith("armv7")) return "armv7";
        return "other";
    }

    /// <summary>
    /// A token must have the same shape as NewToken's output: 43 URL-safe Base64 characters. With
    /// 32 bytes, the last character carries four data bits and two zero bits, so it can take only
    /// the sixteen values listed in TokenTail.
    /// </summary>
    public static bool TokenOk(string? token) =>
        !string.IsNullOrEmpty(token) && token.Length == TokenLength &&
        TokenTail.Contains(token[^1]) &&
        Array.TrueForAll(token.ToCharArray(), c =>
            c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_');

    /// <summary>
    /// Thirty-two random bytes encode to 44 Base64 characters ending in one '='. Trimming it leaves
    /// 43, and the two replacements switch to the URL-safe alphabet.
    /// </summary>
    public static string NewToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The value is always converted to UTC with seven fractional digits, in the Gregorian calendar
    /// and with ':' whatever the machine culture. A DateTime of Unspecified kind is treated as local
    /// time by ToUniversalTime.
    /// </summary>
    public static string Stamp(DateTime? value = null) =>
        (value ?? DateTime.UtcNow).ToUniversalTime().ToString(
            "yyyy-MM-ddTHH:mm:ss.fffffffZ", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Gives the 64-character lowercase hex SHA-256 of the UTF-8 bytes.
    /// </summary>
    public static string Digest(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}

/// <summary>
/// When no message is given, the exception message falls back to the code.
/// </summary>
sealed class ContractException(
    string code, string message = "", int status = 0,
    bool retryable = false, int retryAfter = 0) : Exception(string.IsNullOrEmpty(message) ? code : message)
{
    public string Code { get; } = code;
    public int Status { get; } = status;
    public bool Retryable { get; } = retryable;
    /// <summary>
    /// Clamped to 0..3600, so a value of 5000 becomes 3600 and -1 becomes 0.
    /// </summary>
    public int RetryAfter { get; } = Math.Clamp(retryAfter, 0, 3600);

    /// <summary>
    /// Example: status 429, code "rate_limited", retryable gives "HTTP 429 rate_limited:
    /// rate_limited (retryable)"; a status of 0 prints "agent" instead.
    /// </summary>
    public override string ToString() =>
        $"{(Status > 0 ? $"HTTP {Status}" : "agent")} {Code}: {Message}{(Retryable ? " (retryable)" : "")}";
}

/// <summary>
/// Serialized with explicit snake_case JSON names; a property missing from the JSON keeps the
/// default set by its initializer.
/// </summary>
sealed class ContractState
{
    [JsonPropertyName("agent_token")] public string? AgentToken { get; set; }
    [JsonPropertyName("sequence")] public long Sequence { get; set; }
    [JsonPropertyName("agent_id")] public string? AgentId { get; set; }
    [JsonPropertyName("credential_version")] public int CredentialVersion { get; set; } = 1;
    /// <summary>
    /// Each new instance draws a fresh GUID, so a stored state without enrollment_key gets a new
    /// random key every time it is loaded.
    /// </summary>
    [JsonPropertyName("enrollment_key")] public string EnrollmentKey { get; set; } = Guid.NewGuid().ToString("D");
    [JsonPropertyName("installation_id")] public string? InstallationId { get; set; }
    [JsonPropertyName("console_instance_id")] public string? ConsoleInstanceId { get; set; }
    [JsonPropertyName("enrolled_at")] public string? EnrolledAt { get; set; }
    [JsonPropertyName("connection_state")] public string ConnectionState { get; set; } = "new";
    [JsonPropertyName("next_agent_token")] public string? NextAgentToken { get; set; }
    [JsonPropertyName("enrollment_inventory")] public Inventory? EnrollmentInventory { get; set; }
    [JsonPropertyName("connection_id")] public string? ConnectionId { get; set; }
    /// <summary>
    /// Counts as enrolled only when both a token and an agent ID are non-empty; ConnectionState is
    /// not consulted.
    /// </summary>
    public bool Enrolled => !string.IsNullOrEmpty(AgentToken) && !string.IsNullOrEmpty(AgentId);
}
