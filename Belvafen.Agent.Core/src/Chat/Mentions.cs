using System.Linq;

namespace Belvafen.Agent.Core.Chat;

/// <summary>
///     De @-vermeldingen in een berichttekst vinden, voorstellen en invoegen. Een
///     vermelding begint met een <c>@</c> die niet midden in een woord staat. Bekende
///     namen gaan voor, de langste eerst, zodat ook een naam van meer woorden geheel
///     telt. Staat de naam niet in de kandidatenlijst, dan telt het eerste woord na
///     de <c>@</c>, maar alleen als het met een hoofdletter begint.
/// </summary>
public static class Mentions
{
    /// <summary>Zo ver kijkt <see cref="Query" /> vanaf de cursor terug naar een <c>@</c>.</summary>
    public const int MaxQuery = 30;

    /// <summary>Alle vermeldingen in <paramref name="body" />, volgorde van voorkomen.</summary>
    public static IReadOnlyList<Span> Find(string body, IEnumerable<string> names)
    {
        var found = new List<Span>();
        // No '@' means no mention can exist, so the candidate list is never built for ordinary
        // text.
        if (string.IsNullOrEmpty(body) || !body.Contains('@')) return found;
        var candidates = Candidates(names);
        for (var i = 0; i < body.Length; i++)
        {
            // An '@' right after a word character, as in an e-mail address like a@b, is not a
            // mention.
            if (body[i] != '@' || (i > 0 && IsWord(body[i - 1]))) continue;
            var rest = body[(i + 1)..];
            // Candidates are sorted longest first, so "Anna de Vries" wins over "Anna" when both
            // match at this '@'.
            var name = candidates.FirstOrDefault(n =>
                rest.StartsWith(n, StringComparison.OrdinalIgnoreCase) &&
                (rest.Length == n.Length || !IsWord(rest[n.Length])));
            if (name is null)
            {
                // Onbekende naam: het hele woord na de @ telt, maar alleen als het
                // met een hoofdletter begint.
                var n = 0;
                while (n < rest.Length && IsWord(rest[n])) n++;
                // A lowercase word after '@' is skipped, so plain "@home" is not treated as a
                // mention.
                if (n == 0 || !char.IsUpper(rest[0])) continue;
                name = rest[..n];
            }
            else name = body.Substring(i + 1, name.Length);
            // Length includes the '@': "@Piet" at 3 gives Span(3, 5, "Piet").
            found.Add(new Span(i, name.Length + 1, name));
            // Together with the loop's own i++, scanning resumes just past the name, so an '@'
            // inside a matched name is never read as a second mention.
            i += name.Length; // niet nog eens in dit stuk zoeken – voorkomt genest vinden
        }
        return found;
    }

    /// <summary>
    ///     Staat de eigen naam als vermelding in <paramref name="body" />? Zowel de
    ///     volledige eigen naam als alleen het eerste woord ervan telt.
    /// </summary>
    public static bool MentionsMe(string body, string myName)
    {
        if (string.IsNullOrWhiteSpace(myName) || string.IsNullOrEmpty(body) || !body.Contains('@')) return false;
        var full = myName.Trim();
        // Whitespace-only names were rejected above, so Split always yields at least one word
        // here.
        var first = full.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        var mine = new[] { full, first };
        // Find may report an unknown capitalized word, so only spans equal to the full name or the
        // first word count.
        return Find(body, mine).Any(s => mine.Any(n => string.Equals(n, s.Name, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    ///     Of de tekst voor de cursor een vermelding in wording is: de positie van
    ///     de @ en de tekst tussen de @ en de cursor. Null bij een regeleinde
    ///     ertussen, een @ direct na een niet-witruimteteken, meer dan één spatie,
    ///     een spatie voorop of een zoekterm die op zijn enige spatie eindigt.
    /// </summary>
    public static (int At, string Text)? Query(string text, int caret)
    {
        if (string.IsNullOrEmpty(text) || caret <= 0 || caret > text.Length) return null;
        // The window covers MaxQuery characters of query plus the '@' itself; with caret 40 the
        // search stops at index 9.
        var from = Math.Max(0, caret - MaxQuery - 1);
        for (var at = caret - 1; at >= from; at--)
        {
            var c = text[at];
            // A line break before any '@' ends the search, so a query never spans lines.
            if (c is '\n' or '\r') return null;
            if (c != '@') continue;
            // Only an '@' at the start or after whitespace opens a query; the nearest '@' decides,
            // and older ones are never tried.
            if (at > 0 && !char.IsWhiteSpace(text[at - 1])) return null;
            var query = text[(at + 1)..caret];
            var spaces = query.Count(ch => ch == ' ');
            // One inner space allows two-word names like "Jan Smit", but a trailing space after it
            // means the name is done.
            return spaces <= 1 && !query.StartsWith(' ') &&
                   !(spaces == 1 && query.EndsWith(' ')) ? (at, query) : null;
        }

        return null;
    }

    /// <summary>
    ///     De teamleden die bij <paramref name="query" /> passen, in volgorde:
    ///     eerst wie met de zoekterm begint, dan wie een woord heeft dat ermee
    ///     begint; binnen elke groep alfabetisch, hoogstens <paramref name="max" />.
    ///     Lege en dubbele namen vallen weg.
    /// </summary>
    public static IReadOnlyList<TeamMember> Suggest(string query, IEnumerable<TeamMember> people, int max = 6)
    {
        // A null query is treated as empty, which ranks every named member 0 and so lists everyone
        // alphabetically.
        var q = (query ?? "").Trim();
        var ranked = people
            .Where(p => !string.IsNullOrWhiteSpace(p.Name))
            .DistinctBy(p => p.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(p => (p, rank: q.Length == 0
                ? 0
                : p.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase)
                    ? 0
                    : p.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(w => w.StartsWith(q, StringComparison.OrdinalIgnoreCase))
                        ? 1
                        : 2))
            .Where(x => x.rank < 2)
            .OrderBy(x => x.rank)
            .ThenBy(x => x.p.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(max)
            .Select(x => x.p);
        return ranked.ToList();
    }

    /// <summary>
    ///     Vervangt vanaf positie <paramref name="at" /> (de @) tot de cursor de
    ///     tekst door de gekozen naam met een @ ervoor en een spatie erachter; een
    ///     spatie direct achter de cursor vervalt. Geeft ook de nieuwe cursorpositie,
    ///     direct achter de ingevoegde spatie.
    /// </summary>
    public static (string Text, int Caret) Insert(string text, int at, int caret, string name)
    {
        var tail = caret < text.Length ? text[caret..] : "";
        var mention = '@' + name.Trim() + ' ';
        // One space after the caret is dropped so that the inserted trailing space does not double
        // it.
        if (tail.StartsWith(' ')) tail = tail[1..];
        // Example: "hi @Pi" with at 3, caret 6 and name "Piet" gives "hi @Piet " and caret 9.
        return (text[..at] + mention + tail, at + mention.Length);
    }

    /// <summary>
    ///     Kandidaat-namen, de langste eerst: elke naam met enkele spaties tussen de
    ///     woorden, en daarnaast alleen het eerste woord ervan.
    /// </summary>
    private static List<string> Candidates(IEnumerable<string> names)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var n in names)
        {
            if (string.IsNullOrWhiteSpace(n)) continue;
            // Runs of spaces collapse to one, matching how Find compares names to the text.
            var full = string.Join(' ', n.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            set.Add(full);
            set.Add(full.Split(' ')[0]);
        }

        // Longest first is what lets Find pick the longest matching name with FirstOrDefault.
        return set.OrderByDescending(n => n.Length).ToList();
    }

    /// <summary>Woordtekens: letters, cijfers, koppelteken, liggend streepje en apostrof.</summary>
    private static bool IsWord(char c) => char.IsLetterOrDigit(c) || c is '\'' or '-' or '_' or '’';
    
    /// <summary>Een gevonden vermelding: positie van de @, lengte inclusief de @, en de naam.</summary>
    public readonly record struct Span(int Start, int Length, string Name);
}
