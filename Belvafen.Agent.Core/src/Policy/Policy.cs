using System.Text.Json.Serialization;

namespace Belvafen.Agent.Core.Policy;

/// <summary>
/// Per-tenant enforcement policy returned by the backend per heartbeat.
/// Per agent_spec.md §2.5.0:
/// - Backend mediates rather than pushing vendor APIs (avoids hitting
///   WCD's 2000 devices/tenant cap)
/// - Agent enforces mediation rules locally (USB hijack + web block)
/// - Lockdown command flips posture and forces a check-in
/// - Offline operation: cache the last received policy, enforce from cache
/// </summary>
public record AgentPolicy(
    int Version,
    UsbPolicy Usb,
    WebPolicy? Web = null,
    DataTransferPolicy? DataTransfer = null,
    RemoteSoftwarePolicy? RemoteSoftware = null,
    IReadOnlyList<string>? Entitlements = null,
    // Tenant-wide ceiling on active enrolled devices; null = no cap. Written
    // as the WCD DEVICE_COUNT auto-enroll criterion (which stops the cloud
    // recommending onboarding-once-full) and enforced agent-side with a reason
    // toast in EnrollmentManager. Point-in-time at onboarding (<=1 min).
    int? MaxDevices = null,
    // Tenant identification (identity v2.0 / #571) rendered as ${company_name} / ${owner_name}
    // in the static agent-config.json that WCD's COMPANY_NAME / OWNER_EMAIL auto-enroll
    // criteria copy into the agent's registry config. Null or empty = that template variable
    // never resolves; the agent's first heartbeat after enrollment corrects residual
    // gaps via InventoryCollector.ApplyAccountFactsIfChanged.
    // company_name = MSSC tenant business_name (with .com heuristic fallback in
    // TenantStore). owner_name = primary user email (Users.first_user_or_synthetic),
    // NOT a human name — the LiquidFiles Owner column already carries a human name
    // and wants a login shape, k5-android #927 precedent (WCD has no first/last
    // fields on the account; v2.0 ships the email shape and revisits personal-name
    // capture with WCD's Identity API in v2.1, k5-dashboard#572).
    string? CompanyName = null,
    string? OwnerName = null)
{
    /// <summary>
    /// Usb is declared non-nullable, but JSON deserialization can still leave it null when the
    /// "usb" key is missing or null. Callers should check this before enforcing, because every
    /// other section is optional and may be null.
    /// </summary>
    [JsonIgnore]
    public bool IsWellFormed => Usb is not null;
}

/// <summary>
/// Data-transfer policy (Backuply1x REMAINING_PROPOSAL #5). Belvafen's own
/// T3-style layer over WCD's native USB egress response: same "good idea, bad
/// implementation, apply safely" treatment the SCOPE_M PRD gave the T3 policy.
///
/// WCD already blocks USB egress for exfiltration_paths criteria at the agent
/// consistent with the USB policy above; what it does NOT give is a "warn me"
/// option, a cleanly versioned local store, or any handling of non-USB bulk
/// transfer (LAN shares, possible future LiquidFiles egress). This layer adds
/// those as orthogonal responders, driven from the agent's local frequent-
/// transfers store — the source that, unlike WCD's device → file → user join,
/// actually goes back far enough for v1's backfill view. Threshold numbers are
/// placeholders pending confirmation (same rule as the T3 thresholds in the
/// DLP spec).
/// </summary>
public record DataTransferPolicy(
    bool Enabled,
    long UsbWarnBytes,
    long LanWarnBytes,
    long EmailWarnBytes,
    bool IncludeDetails,
    bool UsbLockdown = false,
    // Per-event cumulative upload trigger for the WCD-native egress-upload
    // rule; independent of the T3 category lists. Absent from DEFAULT_JSON
    // => null => no cumulative trigger (and WCD's switch builder emits no
    // "agent-to-cloud-traffic-upload" key): the backend never sets this and
    // a lockdown never clears it; only an explicitly provisioned policy
    // (V2 policies table) can enable it.
    long? WebUploadWarnBytes = null);

/// <summary>
/// Remote-software policy (remote-management PRD). Detection hashes come from
/// the backend (store-remote-hashes; populated by track-remote-app-hashes),
/// not this policy: it only arms detection and carries the tool allow/block
/// lists. The agent owns the hashes persistently, so an unreachable backend
/// leaves detection running on the last cached value.
/// </summary>
public record RemoteSoftwarePolicy(
    bool Enabled,
    bool BlockingEnabled,
    IReadOnlyList<string> BlockedTools,
    IReadOnlyList<string> ExtraToolExecutables);

/// <summary>
/// A single-field record that is required for IsWellFormed. Adding fields here changes the cached
/// JSON shape, so new fields should carry defaults to keep old cache files readable.
/// </summary>
public record UsbPolicy(UsbMode Mode);

/// <summary>
/// Values are read and written as the member names AllowApproved and BlockAll, not as numbers. This
/// keeps the cached JSON stable if members are reordered, but an unknown string fails
/// deserialization of the whole AgentPolicy.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<UsbMode>))]
public enum UsbMode
{
    /// <summary>Allow all business USB; manufacturer plugin's exfiltration-
    /// paths response still blocks personal cloud paths.</summary>
    AllowApproved,

    /// <summary>Block all non-corporate USB at agent level. Loses global
    /// agent linkage to that registration code (per WCD docs).</summary>
    BlockAll
}

/// <summary>
/// Website safety policy for the WCD custom-website-traffic platform.
/// v1.0 escape hatch: agent renders a blocking HTML page via DNS-channel
/// html_blocking_page directive instead of switching to proxy mode.
///
/// Categories map to WCD's standard category keys:
/// malware, phishing, adult, gambling, drugs, weapons, filesharing.
/// </summary>
public record WebPolicy(
    bool Enabled,
    WebMode Mode,
    IReadOnlyList<string> Categories,
    IReadOnlyList<string> CustomDomains,
    IReadOnlyList<string>? AllowDomains = null,
    string? ListVersion = null);

/// <summary>
/// The generic string converter puts the member name on the wire, so renaming a WebMode member
/// breaks any cached policy-cache.json and payload that use the old name. Because the context uses
/// snake_case naming for properties, enum values still come through as written, since property
/// naming does not apply to them.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<WebMode>))]
public enum WebMode
{
    /// <summary>Block categorized sites + custom list. Phase 3a default.</summary>
    StandardBlocking,

    /// <summary>Warn-only; logs block events without actually blocking.
    /// Used during rollout; flipped to high_security after stable period
    /// per INTEGRATIONS.md.</summary>
    MonitoringOnly
}
