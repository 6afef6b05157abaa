using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Work;

namespace Belvafen.Agent.Core.Ipc;

/// <summary>
/// What the agent reports to the UI when it asks.
/// </summary>
public sealed record AgentStatus(
    AgentState State,
    string AgentVersion,
    string Hostname,
    long? DeviceId,
    DateTimeOffset? LastHeartbeatAt,
    string Message,
    int? PolicyVersion = null,
    string? UsbMode = null,
    string? DownloadUrl = null,
    string? UpdateVersion = null,
    string? UpdateNotes = null,
    string? UpdateStage = null,
    string? UpdateMessage = null,
    bool UpdateInstallable = false,
    IReadOnlyList<string>? Entitlements = null,
    string? CompanyName = null,
    string? OwnerName = null,
    bool Removed = false,
    string? NoticeVersion = null,
    MonitoringScope? Monitoring = null,
    string? ServerConsentState = null,
    int? TasksVersion = null,
    PictureStatus? Picture = null,
    int? TodosVersion = null,
    WorkDayMoved? DayMoved = null,
    WorkDayCarry? DayCarry = null,
    bool Issues = false,
    ZingleStatus? Zingle = null,
    int? ChatVersion = null,
    WorkRules? WorkRules = null,
    int? FilesVersion = null);
