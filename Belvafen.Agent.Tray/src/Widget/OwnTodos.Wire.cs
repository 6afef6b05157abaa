using Belvafen.Agent.Core.Backend;

namespace Belvafen.Agent.Tray.Widget;

public static partial class OwnTodos
{
    /// <summary>The shared task as the backend stores it: title, due day, steps, open or done, and its edit stamp.</summary>
    public static DeviceTodo ToWire(MemberTask t) => new(
        t.ClientId ?? "", t.Title, TaskBoard.When(t).Day,
        [.. t.Steps.Select(s => new DeviceTodoStep(s.Label, s.Done))],
        TaskBoard.Finished(t) ? DeviceTodo.Done : DeviceTodo.Open,
        t.SentAt == default ? null : t.SentAt, t.UpdatedAt ?? default, t.DeletedAt is not null);

    /// <summary>The remote copy already says what the local row says, stamps aside.</summary>
    public static bool Same(MemberTask t, DeviceTodo d)
    {
        var w = ToWire(t);
        return w.Title == d.Title && w.DueDate == d.DueDate && w.Status == d.Status && w.Deleted == d.Deleted
            && w.Steps.SequenceEqual(d.Steps ?? []);
    }
}
