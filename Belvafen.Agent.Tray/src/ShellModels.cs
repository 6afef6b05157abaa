using System;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Tasks;
using Belvafen.Agent.Tray.Widget;

namespace Belvafen.Agent.Tray;

/// <summary>
/// A task as the board draws it: the server's shape, the tenant's read of
/// it, and — when it is this member's — the local layer.
/// </summary>
public sealed record TaskItem(
    int Key,
    DeviceTask Task,
    TaskContext Ctx,
    MemberTask? Local)
{
    /// <summary>Own work always has its layer; a shared task's may not exist.</summary>
    public bool Own => Ctx.Own;

    /// <summary>The remote task's id when the task is shared; own work has none.</summary>
    public long? RemoteId => Own ? null : Task.Id;

    /// <summary>
    /// Built from Task.Id even for own work, where RemoteId is null, so own and shared tasks both
    /// get a chat key. Rows and chat lines for a task are found by this key, not by Key.
    /// </summary>
    public string ChatKey => ChatKeys.Task(Task.Id);

    /// <summary>The state in the member's terms — just started, just submitted,
    /// or not yet answered — without changing what the server stores.</summary>
    public Happening Happen => TeamTaskEngine.Happen(Task, Ctx);
}

/// <summary>A line in a task's chat, however it arrived: typed here, arrived
/// from the push transport, or fetched from history.</summary>
public sealed record TaskChatLine(
    string Who, string Initials, bool Mine, bool Owner, string Text,
    DateTimeOffset At, bool Sending);

/// <summary>
/// One row of the chats list, as drawn.
/// </summary>
public sealed record ChatRowView(
    string Key,
    string Name,
    string Initials,
    bool IsGroup,
    bool IsAdmin,
    string Line,
    bool LineMuted,
    string Time,
    int Unread,
    bool Marked,
    bool Pinned,
    bool Muted,
    string Status,
    DateTimeOffset At,
    long? WithMemberId,
    bool Mention = false);
