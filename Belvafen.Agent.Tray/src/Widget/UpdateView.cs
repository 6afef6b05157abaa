using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Tray.Resources;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>What the update card says, read from the agent's status.</summary>
public sealed record UpdateView(bool Show, bool Required, bool Busy, string Title, string Body, string? Notes,
    string Button, string? Progress, bool ProgressIsError, bool ButtonVisible, bool ButtonEnabled, bool ShowManual)
{
    public static UpdateView From(AgentStatus? s)
    {
        bool required = s?.State == AgentState.UpdateRequired;
        string? stage = s?.UpdateStage;
        bool busy = stage is UpdateStages.Downloading or UpdateStages.Installing;
        bool failed = stage == UpdateStages.Failed;
        bool show = s is not null && (required || s.UpdateVersion is not null || busy || failed);
        string version = s?.UpdateVersion is { } v ? " " + Strings.Format(Strings.UpdateNewVersion, v) : "";
        string? progress = stage switch
        {
            UpdateStages.Downloading => s!.UpdateMessage ?? Strings.UpdateDownloadingDetail,
            UpdateStages.Installing => s!.UpdateMessage ?? Strings.UpdateInstallingDetail,
            UpdateStages.Ready => Strings.UpdateDownloaded,
            UpdateStages.Failed => s!.UpdateMessage ?? Strings.UpdateFailed,
            _ => null,
        };
        bool installable = s?.UpdateInstallable ?? false;
        return new UpdateView(
            show, required, busy,
            required ? Strings.UpdateRequiredTitle : Strings.UpdateOptionalTitle,
            (required ? Strings.UpdateRequiredBody : Strings.UpdateOptionalBody) + version,
            s?.UpdateNotes is { Length: > 0 } notes ? notes : null,
            stage switch
            {
                UpdateStages.Downloading => Strings.UpdateDownloading,
                UpdateStages.Installing => Strings.UpdateInstalling,
                UpdateStages.Failed => Strings.UpdateTryAgain,
                _ => Strings.UpdateNow,
            },
            progress, failed, installable, installable && !busy,
            s?.DownloadUrl is { Length: > 0 } && (!installable || failed));
    }
}
