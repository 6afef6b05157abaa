using System.Text.Json.Serialization;

namespace Belvafen.Agent.Core.Policy;

/// <summary>
/// Licensed plan modules, as string keys, so a new plan module does not
/// break agent deserialization.
/// </summary>
public static class PlanModules
{
    /// <summary>Work-time reports.</summary>
    public const string WorkTime = "work_time";

    /// <summary>Team chat.</summary>
    public const string TeamChat = "team_chat";

    /// <summary>
    /// True when the plan allows <paramref name="module"/>. An empty list
    /// means nothing is licensed; a null list (older policy without the
    /// field) allows everything so existing installs keep working.
    /// </summary>
    public static bool Allows(IReadOnlyList<string>? entitlements, string module)
        => entitlements is null || entitlements.Contains(module);
}

/// <param name="Entitlements">
/// The company's licensed plan modules. Null = this policy predates the
/// field → allow-all (see <see cref="PlanModules.Allows"/>).
/// </param>
/// <param name="MaxDevices">
/// The company's licensed devices-per-user cap, or null when the policy
/// does not carry one.
/// </param>
/// <param name="CompanyName">
/// The plan owner's company name, or null when not known.
/// </param>
/// <param name="OwnerName">
/// The plan owner's personal name, or null when not known.
/// </param>
public sealed record AgentPolicy(
    int Version,
    UsbPolicy Usb,
    WebPolicy? Web = null,
    DataTransferPolicy? DataTransfer = null,
    RemoteSoftwarePolicy? RemoteSoftware = null,
    IReadOnlyList<string>? Entitlements = null,
    int? MaxDevices = null,
    string? CompanyName = null,
    string? OwnerName = null)
{
    /// <summary>
    /// Checked both when loading and before saving, so a negative Version, a missing Usb block or
    /// an undefined UsbMode value never reaches the cache or the caller.
    /// </summary>
    [JsonIgnore]
    public bool IsWellFormed => Version >= 0 && Usb != null && Enum.IsDefined(Usb.Mode);

    /// <summary>
    /// Used before the first sync and whenever no policy is cached. Preserves
    /// agent behavior as it was before data-loss protection existed.
    /// </summary>
    public static AgentPolicy Released { get; } = new(
        Version: 0,
        Usb: new UsbPolicy(Mode: UsbMode.Allow),
        Web: new WebPolicy(
            Enabled: false,
            Mode: WebMode.Monitor,
            Categories: Array.Empty<string>(),
            CustomDomains: Array.Empty<string>()),
        DataTransfer: new DataTransferPolicy(
            Enabled: false,
            UsbWarnBytes: long.MaxValue,
            LanWarnBytes: long.MaxValue,
            EmailWarnBytes: long.MaxValue,
            IncludeDetails: false),
        RemoteSoftware: new RemoteSoftwarePolicy(
            Enabled: false,
            BlockingEnabled: false,
            BlockedTools: Array.Empty<string>(),
            ExtraToolExecutables: Array.Empty<string>()),
        Entitlements: Array.Empty<string>());
}

public sealed class PolicyStore
{
    public PolicyStore(string dataDirectory)
        => FilePath = Path.Combine(dataDirectory, "policy.json");

    public string FilePath { get; }

    /// <returns>The cached policy, or null if none exists or it is unreadable
    /// or malformed.</returns>
    public AgentPolicy? Load()
    {
        // The existence check does not rule out the file vanishing before the read; that case
        // surfaces as an IOException and is caught below.
        if (!File.Exists(FilePath)) return null;

        try
        {
            // Uses the source-generated context, so only types registered in PolicyJsonContext can
            // be read.
            var policy = System.Text.Json.JsonSerializer.Deserialize(
                File.ReadAllBytes(FilePath), PolicyJsonContext.Default.AgentPolicy);
            // A file holding JSON null deserializes to null rather than throwing, so it is treated
            // like a missing file.
            return policy is not null && policy.IsWellFormed ? policy : null;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException
            or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(AgentPolicy policy)
    {
        // Throws before touching disk, so the previous cached policy stays in place.
        if (!policy.IsWellFormed)
            throw new ArgumentException("Refusing to cache a malformed policy.", nameof(policy));

        // The data directory may not exist on first save; CreateDirectory does nothing when it
        // already does.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var tempPath = FilePath + ".tmp";
        File.WriteAllBytes(tempPath, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            policy, PolicyJsonContext.Default.AgentPolicy));
        // Write-then-move keeps a crash mid-write from leaving a truncated policy.json; at worst a
        // stale .tmp remains and the next Save overwrites it.
        File.Move(tempPath, FilePath, overwrite: true);
    }

    /// <summary>
    /// Removes the cached policy. Safe to call repeatedly.
    /// </summary>
    public void Delete()
    {
        // File.Delete does not throw for a missing file either; the existence check just skips the
        // call.
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
