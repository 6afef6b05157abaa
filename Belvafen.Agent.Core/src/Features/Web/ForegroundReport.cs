namespace Belvafen.Agent.Core.Features.Web;

/// <summary>
/// What the tray saw in the foreground: an app (its process name), the site when the app is a
/// browser, and how many samples over how many seconds.
/// </summary>
public sealed record ForegroundReport(string App, string? Domain, int Samples, int Seconds);
