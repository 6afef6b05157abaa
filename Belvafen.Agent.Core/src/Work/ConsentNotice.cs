using System.Text.Json;
using Belvafen.Agent.Core.Messages;
using Belvafen.Agent.Core.Policy;

namespace Belvafen.Agent.Core.Work;

/// <summary>One account's consent decision as it is reported: the state, the version it was about, and when.</summary>
public sealed record ConsentReport(string State, string Version, DateTimeOffset At)
{
    /// <summary>True when the reported state is an agreement.</summary>
    public bool IsGiven => State == "given";
}

/// <summary>
/// What will be monitored with your knowledge this time. A separate record
/// from the base privacy notice on purpose: the employer sees WHICH parts you
/// agreed to, nothing richer — the same contract as the policy report.
/// </summary>
public sealed record MonitoringScope(
    bool AppsAndWebsites,
    bool Transfers,
    bool TransferDetails,
    bool RemoteAndInstalls,
    bool WorkHours)
{
    /// <summary>Everything on — the safe default when the policy's scope is unreadable.</summary>
    public static readonly MonitoringScope Everything = new(true, true, true, true, true);

    /// <summary>
    /// True when at least one area is monitored; an all-false scope gives the version suffix "0"
    /// rather than an empty one.
    /// </summary>
    public bool Any => AppsAndWebsites || Transfers || TransferDetails || RemoteAndInstalls || WorkHours;

    /// <summary>
    /// What this device actually monitors, from the pushed policy. Work hours
    /// are a property of the DEVICE'S plan (server-owned), the rest of the
    /// owner's individual setup.
    /// </summary>
    public static MonitoringScope From(AgentPolicy? policy)
    {
        // With no policy the device is treated as monitoring everything, so the notice asks about
        // the widest scope.
        if (policy is null) return Everything;
        // A missing transfer section counts as enabled, matching the everything-on default.
        var transfers = policy.DataTransfer?.Enabled ?? true;
        return new MonitoringScope(
            AppsAndWebsites: policy.Web?.Enabled ?? true,
            Transfers: transfers,
            TransferDetails: transfers && policy.DataTransfer?.IncludeDetails is true,
            RemoteAndInstalls: policy.RemoteSoftware?.Enabled ?? true,
            WorkHours: PlanModules.Allows(policy.Entitlements, "work_time"));
    }
}

/// <summary>
/// What the security notice looks like at each base version, and what wording
/// a given scope is. Pure, so the wording every account agrees to is snapshot-
/// tested and cannot drift by accident.
/// </summary>
public static class ConsentNotice
{
    /// <summary>
    /// The legal wording version — bumped by hand whenever the notice text changes.
    /// </summary>
    public const string BaseVersion = "2026-10-22";

    /// <summary>The version stored for "agreed to <b>everything</b>" (the local recorder / legacy form).</summary>
    public const string FullVersion = BaseVersion + ".atdrw";

    /// <summary>Letter per monitored area, in canonical order (apps, transfers, details, remote, work hours).</summary>
    private const string AllFlags = "atdrw";

    /// <summary>
    /// The agreed version for a scope: the base date plus one letter per
    /// monitored area — <c>2026-10-22.atdrw</c> for everything,
    /// <c>2026-10-22.at</c> for apps + transfers with no details, etc.
    /// </summary>
    public static string VersionFor(MonitoringScope scope)
    {
        // Letters are appended in the fixed order a, t, d, r, w; reordering them changes every
        // stored version string, though Covers itself compares letters regardless of order.
        string flags = string.Concat(
            scope.AppsAndWebsites ? "a" : "",
            scope.Transfers ? "t" : "",
            scope.TransferDetails ? "d" : "",
            scope.RemoteAndInstalls ? "r" : "",
            scope.WorkHours ? "w" : "");
        // An empty scope becomes "2026-10-22.0", so the part after the dot is never empty.
        return $"{BaseVersion}.{(flags.Length == 0 ? "0" : flags)}";
    }

    /// <summary>
    /// Does an agreed version COVER a current one? True iff same base date and
    /// the agreed flags are a superset — a narrower agreement stays standing
    /// while the plan's scope shrinks, and only a WIDER scope re-asks (the
    /// employee keeps a standing Decline through every scope change). A
    /// different date never covers.
    /// </summary>
    public static bool Covers(string? agreed, string? current)
    {
        // Blank input on either side never covers, so a missing version always leaves consent
        // pending.
        if (string.IsNullOrWhiteSpace(agreed) || string.IsNullOrWhiteSpace(current)) return false;
        var (agreedBase, agreedFlags) = Split(agreed.Trim());
        var (currentBase, currentFlags) = Split(current.Trim());
        // Ordinal comparison of the date part: "2026-10-22.atdrw" never covers anything under
        // another base date.
        if (!string.Equals(agreedBase, currentBase, StringComparison.Ordinal)) return false;
        // Every current letter must appear in the agreed flags; "0" is skipped. Example: agreed
        // "atdrw" covers current "at", but agreed "at" does not cover "atd". A current "0" is
        // covered by any agreement with the same date.
        return currentFlags.All(flag => flag == '0' || agreedFlags.Contains(flag, StringComparison.Ordinal));
    }

    /// <summary>
    /// The whole question, in one place: what does the employee's standing
    /// record say, for the notice version in force right now. Declined whenever
    /// the choice on file was a refusal (standing: the employer policy applies);
    /// otherwise Pending when there's no record or its version doesn't COVER the
    /// notice in force (a wider scope — or a new base version — re-asks), and
    /// Given when it does.
    /// </summary>
    public static ConsentState StateOf(ConsentRecord? record, string? noticeVersion)
    {
        // A refusal wins before any version check, so it stands across scope and base-version
        // changes.
        if (record is { IsDeclined: true }) return ConsentState.Declined;
        // With no notice version given, the full scope is assumed, so only an everything agreement
        // reads as Given.
        return record is not null && Covers(record.Version, noticeVersion ?? FullVersion)
            ? ConsentState.Given
            : ConsentState.Pending;
    }

    /// <summary>
    /// Splits at the first dot only; a version without a dot has empty flags, which are covered by
    /// any same-base agreement.
    /// </summary>
    private static (string Base, string Flags) Split(string version)
    {
        int dot = version.IndexOf('.', StringComparison.Ordinal);
        return dot < 0 ? (version, "") : (version[..dot], version[(dot + 1)..]);
    }
}

/// <summary>What is — or isn't — on file for one employee account.</summary>
/// <param name="AcceptedAt">When they DECIDED (agreement or refusal); name kept for the sidecar wire shape.</param>
public sealed record ConsentRecord(string Version, DateTimeOffset AcceptedAt, ConsentChoice Choice = ConsentChoice.Given)
{
    /// <summary>True when this record is an AGREEMENT; a Declined record is false.</summary>
    public bool IsGiven => Choice == ConsentChoice.Given;

    /// <summary>True when the employee REFUSED the notice — a standing preference.</summary>
    public bool IsDeclined => Choice == ConsentChoice.Declined;
}

/// <summary>
/// Reads the consent flag for one account. The agent is SYSTEM, so it reads
/// through the widget folder's locator rather than its own profile.
/// Explicit directory argument = live on-disk reads under test.
/// </summary>
public sealed class ConsentReader
{
    /// <summary>
    /// The reader's version is always the everything form, the one a local agreement records.
    /// </summary>
    public const string CurrentVersion = ConsentNotice.FullVersion;
    private const string FileName = "consent.json";
    private readonly IWidgetFolder _folder;

    public ConsentReader(string? directory = null) : this(new LocalWidgetFolder(directory)) { }
    public ConsentReader(IWidgetFolder folder) => _folder = folder;

    /// <summary>Null when there's no agreement on file for this account.</summary>
    public ConsentRecord? Read() => _folder.Use(dir => ReadFrom(Path.Combine(dir, FileName)), whenNobody: null);

    private static ConsentRecord? ReadFrom(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(path), Json);
            // A record needs a non-blank version and at least one of the two timestamps; otherwise
            // it reads as nothing on file.
            if (dto is null || string.IsNullOrWhiteSpace(dto.Version) || dto.AcceptedAt is null && dto.DecidedAt is null) return null;
            // Only a "declined" state, matched case-insensitively after trimming, is a refusal;
            // any other or missing state counts as agreement.
            var choice = string.Equals(dto.State?.Trim(), "declined", StringComparison.OrdinalIgnoreCase)
                ? ConsentChoice.Declined
                : ConsentChoice.Given;
            // The decision time is preferred over the acceptance time when both are present.
            return new ConsentRecord(dto.Version.Trim(), (dto.DecidedAt ?? dto.AcceptedAt)!.Value, choice);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Tolerant fields: the sidecar's state file is JSON-shaped, not necessarily ours.</summary>
    private sealed class Dto
    {
        /// <summary>
        /// Defaults to empty so a missing version property fails the blank check rather than being
        /// null.
        /// </summary>
        public string Version { get; set; } = "";
        public DateTimeOffset? AcceptedAt { get; set; }
        public string? State { get; set; }
        public DateTimeOffset? DecidedAt { get; set; }
    }

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
}
