using Belvafen.Agent.Core.Backend;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>Sharing a member's own todos with the backend. This is the pure part: the dirty test, the per-edit stamp,
/// the edit decision, the due phrase, adopting a remote todo, and the merge including the remote tombstone.
/// Anything that touches a file, the network, or an open window lives elsewhere; nothing here does.</summary>
public static partial class OwnTodos
{
    /// <summary>The member's step cap — one place, because the composer's visible cap and a member's edited file
    /// both sit under it, and its value is the backend's number.</summary>
    public const int MaxSteps = 50;

    /// <summary>A shared row whose latest edit has not yet been confirmed by the backend.</summary>
    public static bool Dirty(MemberTask t) => t.ClientId is not null && t.SyncedAt != t.UpdatedAt;

    /// <summary>One edit's minimal forward step: now, truncated to the millisecond because the backend's stored instant
    /// is millisecond precision, and never at or before <paramref name="after"/>.</summary>
    public static DateTimeOffset Stamp(DateTimeOffset now, DateTimeOffset? after = null)
    {
        var abs = now.ToUniversalTime();
        // Ticks are cut down to whole milliseconds to match what the backend stores; for example,
        // 10:00:00.1234567 becomes 10:00:00.123, so a row that was saved and read back compares
        // equal.
        var at = new DateTimeOffset(abs.Ticks - abs.Ticks % TimeSpan.TicksPerMillisecond, TimeSpan.Zero);
        // If now is at or before after, the result is after plus 1 ms, so a new edit always sorts
        // strictly past the remote instant even when the clock lags.
        return after is { } a && at <= a ? a.AddMilliseconds(1) : at;
    }

    /// <summary>Sharing gives the task its client id once, bound to the member. Already shared: unchanged.</summary>
    public static MemberTask Share(MemberTask t, long? member) => t.ClientId is not null ? t : t with { ClientId = Guid.NewGuid().ToString("N"), SyncedFor = member };

    /// <summary>With sharing on, a real change shares the edited task; otherwise the edit stays as it is.</summary>
    public static MemberTask AfterEdit(MemberTask old, MemberTask edited, bool sharingOn, long? member) =>
        sharingOn && Changed(old, edited) ? Share(edited, member) : edited;

    /// <summary>What the user actually changed: the title, the due date, or a step's text. A drag between
    /// buckets is not a change a member should hear.</summary>
    public static bool Changed(MemberTask old, MemberTask edited) =>
        old.Title != edited.Title || TaskBoard.When(old).Day != TaskBoard.When(edited).Day || old.DueDate != edited.DueDate
        || !old.Steps.Select(s => s.Label).SequenceEqual(edited.Steps.Select(s => s.Label));

    /// <summary>The due phrase and ordering key of a date; an undated task sorts with Later.</summary>
    public static (string Due, DueKey Key) DueOf(DateOnly? due, DateOnly today)
    {
        if (due is not { } d) return ("", DueKey.Later);
        // The gap is in whole calendar days: yesterday gives -1 and sorts as Overdue, and a date
        // two or more days out shows as a weekday and date under Later.
        var days = d.DayNumber - today.DayNumber;
        return days < 0 ? (d.ToString("ddd d MMM"), DueKey.Overdue)
            : days == 0 ? ("Today", DueKey.Today)
            : days == 1 ? ("Tomorrow", DueKey.Tomorrow)
            : (d.ToString("ddd d MMM"), DueKey.Later);
    }

    /// <summary>Adopts the remote todo into the local task. A task not yet done moves to in progress once any step
    /// is done; a task finished here but not remotely stays finished and counts as a new local edit.</summary>
    private static MemberTask Apply(MemberTask t, DeviceTodo d, long? member, DateOnly today, DateTimeOffset now)
    {
        var (due, key) = DueOf(d.DueDate, today);
        var steps = (d.Steps ?? []).Select(s => new TaskStep(s.Title, s.Done)).ToList();
        // A task that is finished here but not done remotely keeps its finished state, and every
        // step is forced to done, so adopting the remote copy cannot reopen it.
        var finished = d.Status != "done" && TaskBoard.Finished(t);
        if (finished) steps = steps.Select(s => s with { Done = true }).ToList();
        var status = d.Status == "done" ? MemberTaskStatus.Done
            : finished ? t.Status
            : t.Status == MemberTaskStatus.New && steps.Any(s => s.Done) ? MemberTaskStatus.Progress : t.Status;
        return t with
        {
            Title = d.Title, Due = due, DueKey = key, DueDate = d.DueDate, DueOn = d.DueDate,
            DeletedAt = null, Queued = false, Steps = steps, Status = status,
            DoneAt = status == MemberTaskStatus.Done || finished ? t.DoneAt ?? d.UpdatedAt : null,
            UpdatedAt = d.UpdatedAt, SyncedAt = d.UpdatedAt, SyncedFor = member,
            DueAt = t.DueAt is { } p && DateOnly.FromDateTime(p.LocalDateTime) == d.DueDate ? p : null,
        }
        // finished here: stamp past the remote instant so the local state is sent back
        with { UpdatedAt = finished ? Stamp(now, d.UpdatedAt) : d.UpdatedAt };
    }

    /// <summary>The one pass that merges the remote list into the working copy. Rows shared for another member are
    /// unshared when they hold unsent edits and dropped otherwise. <c>waiting</c> names the rows whose edits are
    /// still queued for the backend; those keep priority over the remote copy.</summary>
    public static IReadOnlyList<MemberTask> Merge(IReadOnlyList<MemberTask> local, IReadOnlyList<DeviceTodo> remote,
        long? member, DateTimeOffset now, IReadOnlySet<string>? waiting = null)
    {
        var today = DateOnly.FromDateTime(now.LocalDateTime);
        var result = new List<MemberTask>(local.Count);

        foreach (var t in local)
        {
            // shared for a different member: keep only unsent edits, as an unshared row
            if (t.ClientId is not null && t.SyncedFor is not null && (t.SyncedFor != member && member is not null))
            {
                if (Dirty(t) && t.DeletedAt is null)
                    result.Add(t with { ClientId = null, UpdatedAt = null, SyncedAt = null, SyncedFor = null, Queued = false });
                continue;
            }
            // A shared row that was never bound is bound to the current member here.
            result.Add(t.ClientId is not null && t.SyncedFor is null && member is not null ? t with { SyncedFor = member } : t);
        }

        var nextId = local.Count == 0 ? 1 : local.Max(t => t.Id) + 1;

        foreach (var d in remote.Where(d => d.ClientId.Length > 0))
        {
            var i = result.FindIndex(t => t.ClientId == d.ClientId);
            if (i < 0)
            {
                // A remote tombstone for a row this device has never seen is skipped rather than
                // created and then deleted.
                if (!d.Deleted)
                    result.Add(Apply(new MemberTask { Id = nextId++, Mine = true, ClientId = d.ClientId, SentAt = d.CreatedAt ?? d.UpdatedAt }, d, member, today, now));
                continue;
            }

            var t = result[i];
            var ours = t.UpdatedAt ?? DateTimeOffset.MinValue;
            // an edit still queued for the backend keeps priority: when the remote is at or past it and differs,
            // restamp it past the remote instant
            if (waiting is not null && Dirty(t) && waiting.Contains(t.ClientId!))
            {
                // The remote copy is overwritten on the next send; an identical remote copy needs
                // no restamp.
                if (d.UpdatedAt >= ours && !Same(t, d)) result[i] = t with { UpdatedAt = Stamp(now, d.UpdatedAt) };
            }
            else if (d.Deleted) { if (d.UpdatedAt >= ours) result.RemoveAt(i); }      // tombstone: a real, newer delete
            else if (d.UpdatedAt > ours) result[i] = Apply(t, d, member, today, now); // remote newer: adopt
            else if (d.UpdatedAt == ours && t.DeletedAt is null)
            {
                // same instant as the remote: the row is in sync
                if (t.SyncedAt != ours) result[i] = t with { SyncedAt = ours, Queued = false };
            }
        }

        return result;
    }

    /// <summary>The rows with edits the backend has not confirmed, for this member or not yet bound to one, except
    /// those whose current edit is already in <paramref name="handed"/>.</summary>
    public static IReadOnlyList<MemberTask> Unsent(IEnumerable<MemberTask> local,
        IReadOnlyDictionary<string, DateTimeOffset> handed, long? member)
    {
        // A row whose current UpdatedAt has already been handed to the sender is skipped, which
        // avoids sending it twice; a newer stamp makes it eligible again.
        return [.. local.Where(t => Dirty(t) && t.UpdatedAt is not null && (t.SyncedFor is null || t.SyncedFor == member) &&
            (!handed.TryGetValue(t.ClientId!, out var at) || at != t.UpdatedAt))];
    }
}
