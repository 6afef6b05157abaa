using System.Text.Json.Nodes;
using Belvafen.Agent.Core.Events;

namespace Belvafen.Agent.Core.Features.Web;

/// <summary>The agent's website-blocking event vocabulary (<c>web.*</c>).</summary>
public static class WebEvents
{
    /// <summary>Field bound — an oversized value is clipped before it goes into the event.</summary>
    const int MaxField = AgentEvent.MaxFieldLength;

    /// <summary>
    /// The block list now in force (or cleared). <c>blocked_count</c> is the number of domains in force.
    /// </summary>
    /// <param name="list">The in-force list.</param>
    /// <param name="dryRun">Test mode: traffic is observed, never blocked — and the event says so.</param>
    /// <param name="at">Optional event time.</param>
    public static AgentEvent BlocklistApplied(Blocklist list, bool dryRun, DateTimeOffset? at = null)
    {
        var categories = new System.Text.Json.Nodes.JsonArray();
        foreach (var c in list.Categories) categories.Add(Clip(c));

        // Count and pluralization follow the list, e.g. 12 rules in 1 category read "12 domain(s)
        // across 1 category".
        var summary = list.IsEmpty
            ? "Website blocklist cleared"
            : "Website blocking active: " + list.Rules.Count + " domain(s) across "
                + list.Categories.Count + " categor" + (list.Categories.Count == 1 ? "y" : "ies")
                + (dryRun ? " (test mode)" : "");

        var payload = new System.Text.Json.Nodes.JsonObject
        {
            ["summary"] = Clip(summary),
            ["blocked_count"] = list.Rules.Count,
            ["categories"] = categories,
            ["dry_run"] = dryRun
        };
        return AgentEvent.Create("web.blocklist_applied", "info", payload, at);
    }

    /// <summary>A domain was refused. <paramref name="category"/> is the category that tripped it, when
    /// known.</summary>
    public static AgentEvent BlockedAttempt(string domain, string? category, bool dryRun, DateTimeOffset? at = null)
    {
        // Falls back to the clipped raw text when the domain won't normalize, so the event still
        // names what was tried.
        var d = Blocklist.NormalizeDomain(domain) ?? Clip(domain);
        var summary = "Blocked website attempt: " + d + (dryRun ? " (test mode, not blocked)" : "");
        var payload = new System.Text.Json.Nodes.JsonObject
        {
            ["summary"] = Clip(summary),
            ["domain"] = Clip(d),
            ["dry_run"] = dryRun
        };
        // The field is left out rather than sent empty when no category is known.
        if (!string.IsNullOrWhiteSpace(category))
            payload["category"] = Clip(category);
        return AgentEvent.Create("web.blocked_attempt", "warning", payload, at);
    }

    static string Clip(string? value)
    {
        // Null or blank becomes "unknown"; otherwise trimmed and cut to MaxField, e.g. 250 chars
        // keep the first 200.
        var s = string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();
        return s.Length <= MaxField ? s : s[..MaxField];
    }
}
