using System.Text.Json.Nodes;
using Belvafen.Agent.Core.Events;

namespace Belvafen.Agent.Core.Features.RemoteSoftware;

/// <summary>
/// Builders for the remote_software feature's event payloads.
///
/// Event types sent up to the server:
///   software.installed     – a product new to the baseline was registered (warning)
///   remote.tool_detected   – a known remote-access tool is active (warning)
///   remote.blocked         – the tool was blocked, or would be blocked if enforcement
///                            were on — see summary text (warning)
/// </summary>
public static class RemoteSoftwareEvents
{
    // Each text field is capped at 200 characters.
    private const int MaxField = AgentEvent.MaxFieldLength;

    /// <summary>
    /// Builds a software.installed event. The summary always names the product, using "unknown"
    /// when the name is blank, and names the publisher only when one is given.
    /// </summary>
    public static AgentEvent SoftwareInstalled(string name, string? publisher, string? version = null, DateTimeOffset? at = null)
    {
        var product = Clip(name);
        var summary = string.IsNullOrEmpty(publisher)
            ? "New software installed: " + product
            : $"New software installed: {product} ({Clip(publisher!)})";

        // The summary is clipped after it is composed, so a 200-character product plus publisher
        // still yields a summary of at most 200 characters.
        var payload = new JsonObject { ["summary"] = Clip(summary), ["product"] = product };
        if (!string.IsNullOrWhiteSpace(publisher)) payload["publisher"] = Clip(publisher!);
        if (!string.IsNullOrWhiteSpace(version)) payload["version"] = Clip(version!);

        return AgentEvent.Create("software.installed", "warning", payload, at);
    }

    /// <summary>
    /// Builds a remote.tool_detected event. detected_by is "port" only for RemoteDetection.Port;
    /// every other value reports as "process".
    /// </summary>
    public static AgentEvent RemoteToolDetected(string toolName, RemoteDetection detectedBy, int? pid = null, DateTimeOffset? at = null)
    {
        var tool = Clip(toolName);
        var how = detectedBy == RemoteDetection.Port ? "listening port" : "running process";

        var payload = new JsonObject
        {
            ["summary"] = Clip($"Remote-access tool detected: {tool} ({how})"),
            ["tool"] = tool,
            ["detected_by"] = detectedBy == RemoteDetection.Port ? "port" : "process"
        };
        // A null, zero or negative pid is left out of the payload rather than sent as a value.
        if (pid is > 0) payload["pid"] = pid.Value;

        return AgentEvent.Create("remote.tool_detected", "warning", payload, at);
    }

    /// <summary>
    /// Emitted whether or not blocking fires, so the console shows what happened or
    /// would have happened. <paramref name="processCount"/> is how many processes match the tool.
    /// </summary>
    public static AgentEvent RemoteBlocked(string toolName, bool dryRun, int processCount, DateTimeOffset? at = null)
    {
        var tool = Clip(toolName);
        // Only exactly 1 reads as singular, so 0 prints "0 processes".
        var plural = processCount == 1 ? "process" : "processes";
        // The wording depends on dryRun alone; processCount is reported as given and not checked
        // against anything.
        var summary = dryRun
            ? $"Remote-access tool would be blocked: {tool} ({processCount} {plural}, test mode)"
            : $"Remote-access tool blocked: {tool} ({processCount} {plural} terminated)";

        var payload = new JsonObject
        {
            ["summary"] = Clip(summary),
            ["tool"] = tool,
            ["process_count"] = processCount,
            ["dry_run"] = dryRun
        };
        return AgentEvent.Create("remote.blocked", "warning", payload, at);
    }

    /// <summary>
    /// Null, empty or whitespace-only input becomes "unknown", so required fields are never blank.
    /// Otherwise the value is trimmed and then cut to 200 characters; a 250-character name keeps
    /// its first 200.
    /// </summary>
    private static string Clip(string? value)
    {
        var s = string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();
        return s.Length > MaxField ? s[..MaxField] : s;
    }
}
