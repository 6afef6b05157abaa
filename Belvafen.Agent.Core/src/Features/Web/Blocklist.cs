namespace Belvafen.Agent.Core.Features.Web;

/// <summary>One blocked domain (and, by it, all of its subdomains) and the category that blocks it.</summary>
public sealed record BlockRule(string Domain, string Category);

/// <summary>
/// The managed blocklist in force: the synced <see cref="WebBlockSet"/> narrowed to the categories
/// the policy turns on, plus its custom domains, less its allowed domains.
/// </summary>
public sealed class Blocklist
{
    private readonly Dictionary<string, BlockRule> _byDomain;
    private readonly HashSet<string> _allowed;

    private Blocklist(Dictionary<string, BlockRule> byDomain, HashSet<string> allowed)
    {
        _byDomain = byDomain;
        _allowed = allowed;
        Rules = [.. byDomain.Values];
        Categories = [.. Rules.Select(r => r.Category).Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>Blocks nothing.</summary>
    public static Blocklist Empty { get; } = new(new(StringComparer.Ordinal), new(StringComparer.Ordinal));

    public IReadOnlyList<BlockRule> Rules { get; }

    /// <summary>The distinct categories of <see cref="Rules"/>, custom included.</summary>
    public IReadOnlyList<string> Categories { get; }

    public bool IsEmpty => Rules.Count == 0;

    /// <summary>
    /// Builds the list from the block set (null when none is synced) and the options mapped from
    /// the policy. No category and no custom domain gives an empty list, never "block everything".
    /// </summary>
    public static Blocklist From(WebBlockSet? set, WebFeatureOptions options)
    {
        var allowed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var domain in options.AllowDomains)
            if (NormalizeDomain(domain) is { } d) allowed.Add(d);

        var rules = new Dictionary<string, BlockRule>(StringComparer.Ordinal);
        void Add(IEnumerable<string>? domains, string category)
        {
            foreach (var domain in domains ?? [])
                // An allowed domain wins over any block, also when it is a parent of the blocked one.
                if (NormalizeDomain(domain) is { } d && !Matches(allowed, d))
                    rules.TryAdd(d, new BlockRule(d, category));
        }

        if (set?.Sites is { } sites)
            foreach (var wanted in options.Categories)
                foreach (var (category, domains) in sites)
                    if (string.Equals(category, wanted, StringComparison.OrdinalIgnoreCase))
                        Add(domains, category);
        Add(options.CustomDomains, WebBlockSet.CustomKey);
        return rules.Count == 0 ? Empty : new Blocklist(rules, allowed);
    }

    /// <summary>
    /// The rule blocking <paramref name="domain"/> (itself or a parent domain, the nearest wins), or
    /// null when none does or the domain is allowed.
    /// </summary>
    public BlockRule? Find(string domain)
    {
        if (NormalizeDomain(domain) is not { } d || Matches(_allowed, d))
            return null;
        for (var host = d; host.Length > 0; host = Parent(host))
            if (_byDomain.TryGetValue(host, out var rule))
                return rule;
        return null;
    }

    /// <summary>
    /// The bare host of a domain or URL: "https://News.Example.com:8443/a?b" gives
    /// "news.example.com". Null when the text holds no host name (blank, spaces, no dot).
    /// </summary>
    public static string? NormalizeDomain(string? text)
    {
        var s = (text ?? "").Trim();
        var scheme = s.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) s = s[(scheme + 3)..];
        var end = s.IndexOfAny(['/', '?', '#']);
        if (end >= 0) s = s[..end];
        var at = s.LastIndexOf('@');
        if (at >= 0) s = s[(at + 1)..];
        var colon = s.IndexOf(':');
        if (colon >= 0) s = s[..colon];
        s = s.TrimEnd('.').ToLowerInvariant();
        if (!s.Contains('.') || s.StartsWith('.') || s.Contains("..")
            || !s.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
            return null;
        return s;
    }

    private static bool Matches(HashSet<string> domains, string host)
    {
        for (; host.Length > 0; host = Parent(host))
            if (domains.Contains(host))
                return true;
        return false;
    }

    private static string Parent(string host)
    {
        var dot = host.IndexOf('.');
        return dot < 0 ? "" : host[(dot + 1)..];
    }
}
