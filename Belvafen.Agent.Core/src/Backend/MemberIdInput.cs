using System.Text;

namespace Belvafen.Agent.Core.Backend;

/// <summary>
/// What the member has to type to sign in, and how their typing is cleaned
/// up before it's checked.
///
/// There are two things, and membership needs BOTH: the email address on
/// their account and their Member ID. The ID is a short human-readable
/// code like "ZM-4K7M-2QXP".
///
/// The job of this class is to absorb the ways people actually type or
/// copy it wrong:
///   "ZM-4K7M-2QXP", "zm 4k7m 2qxp", "zm-4k7m-2qxp", "ZM - 4K7M - 2QXP",
///   "4K7M2QXP" (a few people will feel ZM- is redundant and drop it)
/// All meant the same ID, and all must work. This runs locally so the
/// member gets an instant, friendly "that doesn't look like an ID" hint.
/// (The email is compared case-insensitively and trimmed.)
/// </summary>
public static class MemberIdInput
{
    /// <summary>Shown as the text box's placeholder.</summary>
    public const string Example = "ZM-XXXX-XXXX";

    /// <summary>
    /// Only the letters before the code are checked, so anything ahead of them in the cleaned text
    /// is ignored.
    /// </summary>
    private const string Prefix = "ZM";
    /// <summary>
    /// The canonical form splits these eight characters four and four.
    /// </summary>
    private const int CodeLength = 8;

    /// <summary>
    /// Uppercase, keep only A-Z / 0-9, then re-derive the canonical "ZM-XXXX-XXXX"
    /// form from the last eight characters. Returns null when there's nothing
    /// recognisable as an ID left after cleanup — so typing
    /// "hello@example.com" by mistake simply fails here instead of being sent
    /// to the server as a weird ID.
    /// </summary>
    public static string? Normalize(string? input)
    {
        // Null, empty and all-whitespace input all return null rather than an error.
        if (string.IsNullOrWhiteSpace(input)) return null;

        var sb = new StringBuilder(input.Length);
        // Uppercasing first lets lower-case letters survive the A-Z filter; spaces, dashes and
        // other punctuation are dropped.
        foreach (var c in input.ToUpperInvariant())
        {
            if (c is >= 'A' and <= 'Z' or >= '0' and <= '9') sb.Append(c);
        }
        var raw = sb.ToString();

        string code;
        // Takes the prefix form when "ZM" sits just before the last eight characters. For example,
        // "zm - 4k7m - 2qxp" cleans to "ZM4K7M2QXP" (10 chars), and the code is "4K7M2QXP".
        if (raw.Length >= Prefix.Length + CodeLength && raw.AsSpan(raw.Length - CodeLength - Prefix.Length, Prefix.Length).SequenceEqual(Prefix.AsSpan()))
            code = raw[^CodeLength..];
        else if (raw.Length == CodeLength)
            code = raw;
        else
            return null;

        // For example, "4K7M2QXP" becomes "ZM-4K7M-2QXP".
        return $"{Prefix}-{code[..4]}-{code[4..]}";
    }

    /// <summary>
    /// A very forgiving "is this an email address" check, the same spirit as
    /// Normalize() above: trimmed, lower-cased, must contain exactly one "@"
    /// with a name part and a dotted domain part after it. Deliberately not
    /// RFC 5322 — this only has to catch "you typed your Member ID in the
    /// email box" before the server does. Returns null when there's nothing
    /// that looks like an address.
    /// </summary>
    public static string? NormalizeEmail(string? input)
    {
        // Null becomes "", which fails the checks below and returns null.
        var s = input?.Trim().ToLowerInvariant() ?? "";
        var at = s.IndexOf('@', StringComparison.Ordinal);
        var domain = at < 0 ? "" : s[(at + 1)..];
        var ok = at > 0
                 && at == s.LastIndexOf('@')
                 && domain.IndexOf('.', StringComparison.Ordinal) > 0
                 && !domain.EndsWith('.')
                 && s.Length <= 254
                 && !s.Any(char.IsWhiteSpace);
        return ok ? s : null;
    }

    /// <summary>
    /// Validate what the member typed into the enrol window's two boxes and
    /// say who to ask when it's wrong. Error = null when both are acceptable.
    /// Both values come back in their cleaned-up form (email lower-cased,
    /// ID in canonical shape) for the request that follows.
    /// </summary>
    public static (string Email, string MemberId, string? Error) Validate(string? email, string? memberId)
    {
        // Emptiness is judged after trimming, so a box holding only spaces counts as blank.
        var e = email?.Trim() ?? "";
        var m = memberId?.Trim() ?? "";

        if (e.Length == 0 && m.Length == 0)
            return ("", "", "Enter your work email and your Member ID. Both are in the invite email from your admin.");
        if (e.Length == 0)
            return ("", "", "Enter your work email (the address your invite was sent to).");
        if (m.Length == 0)
            return ("", "", $"Enter your Member ID. It looks like {Example} and is in the invite email.");

        // The email is checked before the ID, so when both are wrong only the email message is
        // shown.
        var cleanEmail = NormalizeEmail(e);
        if (cleanEmail is null) return ("", "", "That doesn't look like an email address. It should look like name@company.com.");

        var cleanId = Normalize(m);
        // The cleaned email still comes back with an ID error, so the email box can keep the
        // cleaned value.
        if (cleanId is null) return (cleanEmail, "", "That doesn't look like a Member ID. It looks like ZM-XXXX-XXXX (letters and numbers) — copy it from the invite email.");

        return (cleanEmail, cleanId, null);
    }
}
