using System.Runtime.CompilerServices;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>A step inside a task — text with a tick-off.</summary>
public sealed record TaskStep(string Label, bool Done, long? Id = null);

/// <summary>One line of a task's activity feed.</summary>
public sealed record TaskActivityLine(DateTimeOffset At, string Text);

/// <summary>A note left on a task.</summary>
public sealed record TaskNote(string By, string Text);

/// <summary>A task inside a member channel — the owner's ask, or the member's own.</summary>
public sealed record MemberTask
{
    public int Id { get; init; }
    public long? RemoteId { get; init; }
    /// <summary>
    /// Record equality compares these lists by reference, so two tasks with the same feed entries
    /// in separate lists are unequal, and `with` copies share the same list instance.
    /// </summary>
    public IReadOnlyList<TaskActivityLine> Activity { get; init; } = Array.Empty<TaskActivityLine>();
    public string Title { get; init; } = "";
    public string Details { get; init; } = "";
    public string Due { get; init; } = "";
    /// <summary>
    /// A task built without setting this falls into Later, whatever the other due fields hold.
    /// </summary>
    public DueKey DueKey { get; init; } = DueKey.Later;
    public DateTimeOffset? DueAt { get; init; }
    public DateOnly? DueDate { get; init; }
    public bool High { get; init; }
    public bool Confirm { get; init; }
    public bool NeedsOk { get; init; }
    public bool IsNew { get; init; }
    public IReadOnlyList<TaskNote> Notes { get; init; } = Array.Empty<TaskNote>();
    public IReadOnlyList<TaskStep> Steps { get; set; } = Array.Empty<TaskStep>();
    public bool Queued { get; set; }
    public bool Mine { get; init; }
    /// <summary>
    /// Left unset, this takes the enum's zero value rather than any explicit status.
    /// </summary>
    public MemberTaskStatus Status { get; init; }
    /// <summary>
    /// Left unset, this is default(DateTimeOffset), not null, so an unsent task cannot be told
    /// apart by a null check.
    /// </summary>
    public DateTimeOffset SentAt { get; init; }
    public DateOnly? DueOn { get; init; }

    // ── Offline-first sync fields ──

    /// <summary>Stable id shared between an offline-created task and its server copy.</summary>
    public string? ClientId { get; init; }

    /// <summary>Last server revision — newest copy wins on merge.</summary>
    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>Local high-water mark: server revision already applied.</summary>
    public DateTimeOffset? SyncedAt { get; init; }

    /// <summary>Local change counter the server copy was built from.</summary>
    public long? SyncedFor { get; init; }

    /// <summary>Soft-deletion time, so other members learn about removals.</summary>
    public DateTimeOffset? DeletedAt { get; init; }

    /// <summary>When the task was ticked off — drives the Done log.</summary>
    public DateTimeOffset? DoneAt { get; init; }
}
