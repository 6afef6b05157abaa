using System.Text.Json.Serialization;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>A task's WORK status — how the person is getting on with it.</summary>
public enum TaskStatusKey
{
    /// <summary>
    /// This is the display-side work status. The stored form is MemberTaskStatus, whose names
    /// differ, so the two do not convert by name or number.
    /// </summary>
    Todo, Confirmed, Doing, Help, Waiting, Approved, Done,
}

/// <summary>A member task's stored status.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<MemberTaskStatus>))]
public enum MemberTaskStatus
{
    /// <summary>
    /// Values are written to JSON by name. Renaming a member breaks reading of tasks already stored
    /// under the old name.
    /// </summary>
    New, Confirmed, Progress, Help, Review, Cant, Done, Approved, Cancelled,
}

/// <summary>The kanban lanes.</summary>
public enum TaskLane { Todo, Doing, Waiting, Done }

/// <summary>Which slice of the member's own list is shown.</summary>
public enum TaskView { Today, Upcoming, All, Done }

/// <summary>What a row's menu does, one action per item.</summary>
public enum RowMenuAction
{
    MarkDone, OpenDetails, Edit, Tomorrow, Delete, Ask, AddNote, Cant,
}

/// <summary>What ticking a task does.</summary>
public enum TickAction { None, MarkDone, AddNote }

/// <summary>A deadline's place in time.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<DueKey>))]
public enum DueKey { Overdue, Today, Tomorrow, Later }

/// <summary>How urgent a deadline looks.</summary>
public enum DueTone { Normal, Soon, Late }

/// <summary>Where the member's tasks are kept.</summary>
public interface ITaskSource
{
    bool IsSample { get; }

    IReadOnlyList<MemberTask> Load();

    IReadOnlyList<MemberTask> LoadAll();

    void ReplaceAll(IEnumerable<MemberTask> tasks);

    void Save(MemberTask task);

    void Remove(int id);

    void Insert(int index, MemberTask task);

    int NextId();

    event Action Changed;
}
