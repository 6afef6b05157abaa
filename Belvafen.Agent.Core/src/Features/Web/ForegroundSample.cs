namespace Belvafen.Agent.Core.Features.Web;

/// <summary>The app that has the foreground, by process name (blank when no window has it).</summary>
public sealed record ForegroundSample(string ProcessName);
