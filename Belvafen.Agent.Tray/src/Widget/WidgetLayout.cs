using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Core.Work;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>Which screen the agent's status and the consent answer call for, and whether this PC was removed.</summary>
public sealed record WidgetLayout(WidgetScreen Screen, bool Removed)
{
    public static WidgetLayout From(AgentStatus? status, ConsentState consent) => status switch
    {
        // No answer from the agent: it is not running.
        null => new(WidgetScreen.None, false),
        { Removed: true } or { State: AgentState.NotEnrolled or AgentState.Enrolling or AgentState.Rejected }
            => new(WidgetScreen.Connect, status.Removed),
        _ when consent == ConsentState.Pending => new(WidgetScreen.Consent, false),
        _ => new(WidgetScreen.Main, false),
    };
}
