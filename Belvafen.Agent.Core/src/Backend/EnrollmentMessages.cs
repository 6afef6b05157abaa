namespace Belvafen.Agent.Core.Backend;

/// <summary>
/// How the consumer app words enrolment problems — kept out of the
/// window so the wording can be tested on its own. When something is
/// wrong, one plain sentence saying who to ask.
/// </summary>
public static class EnrollmentMessages
{
    /// <summary>What the window says when our server has no spare workers.</summary>
    public const string ServerBusy =
        "Belvafen's server is busy right now. We'll keep trying — you don't need to do anything.";

    /// <summary>What the window says when the request can't get through at all
    /// (no network, DNS down).</summary>
    public const string Unreachable =
        "Can't reach Belvafen. Check the internet and try again.";

    /// <summary>
    /// What the window says when the server refuses: the field that's wrong
    /// or the raw server text.
    /// </summary>
    public static string ForRefusal(string? field, string? serverMessage)
    {
        // Null or whitespace-only server text ends up in the generic fallback at the end.
        var trimmed = (serverMessage ?? "").Trim();
        // The field checks come before any text matching, so a field named "email" wins whatever
        // the server wrote.
        if (field == "email")
            return "That email doesn't match this Member ID. Use the work email your invite was sent to.";
        // The server's own validation rejects a wrong-shaped ID with
        // "Ensure this field has at least 8 characters": put it in ordinary language.
        if (field == "member_id" || trimmed.StartsWith("Ensure this field", StringComparison.OrdinalIgnoreCase))
            return "That Member ID isn't right. It looks like ZM-XXXX-XXXX — check the invite email from your admin.";
        // The match ignores case and only needs the phrase somewhere in the server text.
        if (trimmed.Contains("no longer active", StringComparison.OrdinalIgnoreCase))
            return "This Member ID doesn't work any more. Your admin may have removed you or sent you a new ID — ask them for the latest invite email.";
        // Any other non-empty server text is shown to the member unchanged.
        return trimmed.Length > 0
            ? trimmed
            : "That didn't work. Check your email and Member ID and try again.";
    }
}
