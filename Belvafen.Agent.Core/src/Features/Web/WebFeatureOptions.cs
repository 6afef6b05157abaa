namespace Belvafen.Agent.Core.Features.Web;

/// <summary>
/// Web-protection configuration (<c>Agent:Features:web</c>).
/// </summary>
public class WebFeatureOptions
{
    public const string Section = "Agent:Features:web";

    public bool Enabled { get; set; } = true;

    /// <summary>Foreground sampling cadence in seconds; values below 1 are treated as 1.</summary>
    public int SampleIntervalSeconds { get; set; } = 15;

    /// <summary>Sample which app has the screen, at the sampling cadence.</summary>
    public bool CollectForegroundUsage { get; set; } = true;

    /// <summary>
    /// Observe which website a browser in the foreground is showing. Switched off, the
    /// per-app totals above are all that is collected.
    /// </summary>
    public bool CollectWebDomains { get; set; } = true;

    /// <summary>
    /// Whether the managed blocklist is applied at all. Off, the rules are removed while
    /// sampling can keep running. <see cref="Enabled"/> stays the feature-wide off switch.
    /// </summary>
    public bool BlockingEnabled { get; set; } = true;

    /// <summary>
    /// Categories to block, by category name as it appears in the upstream list (compared
    /// case-insensitively). Empty plus no custom domains means "block nothing" — never
    /// "block everything".
    /// </summary>
    public List<string> Categories { get; set; } = [];

    /// <summary>Hostnames to block in addition to the categories.</summary>
    public List<string> CustomDomains { get; set; } = [];

    /// <summary>Hostnames that are never blocked.</summary>
    public List<string> AllowDomains { get; set; } = [];

    /// <summary>
    /// Whether the built-in sample list is used.
    /// </summary>
    public bool UseBuiltInSampleList { get; set; } = true;

    /// <summary>
    /// The version of the upstream list that produced this blocklist, if any.
    /// </summary>
    public string? ListVersion { get; set; }

    /// <summary>
    /// Whether details are included. Not taken from the policy: <see cref="WebPolicyMap.FromPolicy"/>
    /// carries the local value over.
    /// </summary>
    public bool IncludeDetails { get; set; }

    /// <summary>
    /// The hosts file the blocklist is written into. Empty means the system's own on Windows and
    /// <c>{DataDirectory}/hosts</c> elsewhere. Local only, like the sampling settings.
    /// </summary>
    public string? HostsPath { get; set; }
}

/// <summary>
/// Maps the server-pushed policy <c>web</c> block onto local options. The defaults passed
/// in supply what the policy does not carry.
/// </summary>
public static class WebPolicyMap
{
    /// <summary>
    /// Copies the policy onto local options. Sampling settings and <c>IncludeDetails</c>
    /// come from <paramref name="defaults"/>; without a policy block the defaults are
    /// returned as they are.
    /// </summary>
    public static WebFeatureOptions FromPolicy(WebFeatureOptions defaults, Policy.WebPolicy? block)
    {
        if (block is null)
        {
            // The same instance is returned, not a copy, so changing the result also changes the
            // defaults.
            return defaults;
        }

        return new WebFeatureOptions
        {
            Enabled = block.Enabled,
            SampleIntervalSeconds = defaults.SampleIntervalSeconds,
            CollectForegroundUsage = defaults.CollectForegroundUsage,
            CollectWebDomains = defaults.CollectWebDomains,
            IncludeDetails = defaults.IncludeDetails,

            // Blocking is the server's choice.
            BlockingEnabled = block.Mode == Policy.WebMode.Block,

            // The sample list is only the fallback for a policy that names no list version.
            UseBuiltInSampleList = block.ListVersion is null,

            Categories = [.. block.Categories],
            CustomDomains = [.. block.CustomDomains],
            AllowDomains = [.. block.AllowDomains ?? []],
            ListVersion = block.ListVersion,
        };
    }
}
