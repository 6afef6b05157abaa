/*
 * Parses the backend's leave list JSON into LeaveAsk records, accepting either a bare array or an
 * object whose "results" property holds the array. Asks passes each array element to Ask and drops
 * the elements Ask rejects, while malformed JSON gives an empty list rather than an exception.
 */
using System.Globalization;
using System.Text.Json;

namespace Belvafen.Agent.Core.Work;

/// <summary>Reads the leave list response — the list may come wrapped ("results") or not.</summary>
public static class LeaveJson
{
    public static IReadOnlyList<LeaveAsk> Asks(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("results", out var results)) root = results;
            if (root.ValueKind != JsonValueKind.Array) return [];
            return root.EnumerateArray().Select(Ask).OfType<LeaveAsk>().ToList();
        }
        catch (JsonException) { return []; }
    }

    public static LeaveAsk? Ask(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("id", out var id)) return null;
        // The id may be a numeric string such as "42" or a JSON number 42, and both give 42; a
        // fraction, a non-numeric string or any other kind rejects the whole element.
        var parsedId = id.ValueKind == JsonValueKind.String && long.TryParse(id.GetString(),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? (long?)n
            : id.ValueKind == JsonValueKind.Number && id.TryGetInt64(out var l) ? l
            : null;
        if (parsedId is not { } leaveId) return null;
        // Only a JSON true marks a half day, so a missing value, false or the string "true" all
        // count as a full day.
        bool half = e.TryGetProperty("half", out var h) && h.ValueKind == JsonValueKind.True;
        return new LeaveAsk(leaveId,
            S(e, "date") ?? "", half,
            (S(e, "status") ?? "requested").ToLowerInvariant(),
            S(e, "note") ?? "",
            Stamp(e, "created_at"), Stamp(e, "decided_at"));
    }

    static string? S(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// An absent, non-string or unparsable timestamp becomes null instead of failing the element.
    /// </summary>
    static DateTimeOffset? Stamp(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            && v.TryGetDateTimeOffset(out var d) ? d : null;
}
