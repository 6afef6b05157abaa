namespace Belvafen.Agent.Tray.Widget;

using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Messages;

public static class ChatThread
{
    /// <summary>
    /// Merge server history with replies and files still in the outbox into the view rows.
    /// Tasks attach to their chat message by task id, falling back to their send time.
    /// </summary>
    public static IReadOnlyList<ThreadRow> Build(IEnumerable<NotificationItem> items,
        IEnumerable<OutboxReply> pending, IEnumerable<MemberTask> tasks,
        IReadOnlyList<ReplyQuotes.Entry> quotes,
        string ownerFirst, DateTimeOffset now, bool offline = false,
        IEnumerable<OutboxReply>? files = null)
    {
        var rows = new List<ThreadRow>();
        // Only tasks whose Mine flag is false become cards, so the member's own tasks never get a
        // card row.
        var assigned = tasks.Where(t => !t.Mine).ToList();
        // Ids of tasks already carded from a chat message; the fallback loop skips these so no
        // task is carded twice.
        var carded = new HashSet<int>();

        foreach (var item in items.Where(i => i.IsChat))
        {
            // A chat item linked to a task is replaced by the task card at the message's time, not
            // shown as text.
            if (item.TaskId is { } taskId &&
                assigned.FirstOrDefault(t => t.RemoteId == taskId) is { } card)
            {
                carded.Add(card.Id);
                rows.Add(new ThreadRow { Key = $"task:{card.Id}", Kind = ThreadKind.Task, Task = card, At = item.CreatedAtUtc });
                continue;
            }

            // A declined break from an admin renders as a system row with the "no" tone instead of
            // a bubble.
            if (item.IsFromAdmin && ChatFeed.IsBreakNotApproved(item))
            {
                var (breakWho, breakReason) = ChatFeed.Content(item, ownerFirst);
                rows.Add(new ThreadRow
                {
                    Key = item.Id, Kind = ThreadKind.Sys, ToneNo = true, At = item.CreatedAtUtc,
                    Text = string.IsNullOrWhiteSpace(breakReason) ? breakWho : $"{breakWho}: {breakReason}",
                });
                continue;
            }

            var (who, text) = ChatFeed.Content(item, ownerFirst);
            var mineItem = !item.IsFromAdmin;
            // A file row shows its caption instead of the sender line.
            var file = item.File;
            // Caption may be null; it falls back to empty, and the sender line is cleared so Text
            // holds only the caption.
            if (file is not null) { text = (file.Caption ?? "").Trim(); who = ""; }
            var severity = (item.Severity ?? "info").ToLowerInvariant();
            rows.Add(new ThreadRow
            {
                Key = item.Id,
                Kind = ThreadKind.Text,
                Mine = mineItem,
                At = item.CreatedAtUtc,
                Text = who.Length > 0 ? $"{who}\n{text}" : text,
                Meta = item.CreatedAtUtc.ToLocalTime().ToString("h:mm tt"),
                Seen = mineItem && item.ReadByOwner,
                // Reply-to: only the member's own bubbles carry a quote.
                Quote = mineItem ? ReplyQuotes.Find(quotes, text, item.CreatedAtUtc) : null,
                Importance = mineItem ? null : severity is "warning" or "critical" ? severity == "critical" ? "Urgent" : "Important" : null,
                File = item.File,
            });
        }

        // Tasks without a chat message still get a card at their send time.
        foreach (var card in assigned.Where(t => !carded.Contains(t.Id)))
            rows.Add(new ThreadRow { Key = $"task:{card.Id}", Kind = ThreadKind.Task, Task = card, At = card.SentAt });

        // Sorting happens before the outbox rows are appended, so pending and failed rows always
        // sit after all history, whatever their timestamps.
        rows = rows.OrderBy(r => r.At).ToList();

        // Not yet delivered: the member's own replies follow the history.
        foreach (var pendingReply in pending.OrderBy(p => p.CreatedAtUtc))
            rows.Add(new ThreadRow
            {
                Key = $"pending:{pendingReply.Id}",
                Kind = ThreadKind.Text,
                Mine = true,
                Pending = !pendingReply.Refused,
                Failed = pendingReply.Refused,
                At = pendingReply.CreatedAtUtc,
                Text = pendingReply.Body,
                Meta = !pendingReply.Refused ? offline ? pendingReply.CreatedAtUtc.ToLocalTime().ToString("h:mm tt") + " · sends when online" : "Sending…" : "Not sent",
                Quote = ReplyQuotes.Find(quotes, pendingReply.Body, pendingReply.CreatedAtUtc),
            });

        // Pending files ride the same outbox; a refused one says why in Meta.
        foreach (var pendingFile in (files ?? []).OrderBy(p => p.CreatedAtUtc))
            rows.Add(new ThreadRow
            {
                Key = $"pending:{pendingFile.Id}",
                Kind = ThreadKind.Text,
                Mine = true,
                Pending = !pendingFile.Refused,
                Failed = pendingFile.Refused,
                At = pendingFile.CreatedAtUtc,
                Text = pendingFile.Body,
                Meta = !pendingFile.Refused
                    ? offline ? pendingFile.CreatedAtUtc.ToLocalTime().ToString("h:mm tt") + " · sends when online" : "Sending…"
                    : pendingFile.Error ?? "Couldn't send. Try again.",
                Upload = pendingFile,
            });

        // Consecutive files from one side collapse into one row with a gallery.
        rows = ChatFileBatches.Group(rows,
            r => r.Upload is null ? r.File : null,
            r => r.Mine ? "me" : "admin")
            .Select(g => g.Count <= 1 ? g[0] : g[^1] with
            {
                Batch = [.. g.Select(r => r.File)],
                Seen = g.Any(r => r.Seen),
            }).ToList();

        // Day dividers + single-sender grouping + avatar-once for foreign runs.
        var todayLocal = now.ToLocalTime().Date;
        // Index of the last read row after batching; only that row gets " · Seen", so the mark
        // appears once per thread. It is -1 when nothing is read, which matches no row.
        var lastSeen = rows.FindLastIndex(r => r.Seen);
        var withDays = new List<ThreadRow>(rows.Count + 4);
        DateTime? lastDay = null;
        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            var day = r.At.ToLocalTime().Date;
            // A divider goes in whenever the local calendar day changes between consecutive rows,
            // so it depends on rows being in display order.
            if (lastDay != day)
            {
                lastDay = day;
                withDays.Add(new ThreadRow { Key = $"day:{day:yyyy-MM-dd}", Kind = ThreadKind.Day, At = r.At, Text = ChatFeed.DayLabel(day, todayLocal) });
            }
            var next = i + 1 < rows.Count ? rows[i + 1] : null;
            // A row continues a run only if the next row is on the same local day, from the same
            // side, and is a text row; a day change or a card breaks the run.
            var continues = next is not null && next.At.ToLocalTime().Date == day && next.Mine == r.Mine && next.Kind == ThreadKind.Text;
            // The avatar is drawn on the last bubble of a foreign run, never on the member's own
            // rows or on cards.
            var avatar = r.Kind == ThreadKind.Text && !r.Mine && !continues;
            withDays.Add(r with
            {
                HasAvatar = avatar,
                // "Seen" rides after any delivery story ("9:41 · Seen") — never
                // replaces it, so a read row can't hide that it's still sending.
                Meta = i == lastSeen ? r.Meta + " · Seen" : r.Meta,
            });
        }
        return withDays;
    }
}
