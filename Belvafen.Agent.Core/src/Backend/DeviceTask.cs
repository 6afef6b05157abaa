using System;
using System.Collections.Generic;

namespace Belvafen.Agent.Core.Backend;

/// <summary>A single to-do task as the agent sees it. A new task starts with status "sent" and priority "normal".</summary>
public sealed record DeviceTask(
    long Id,
    string Title = "",
    string Note = "",
    DateTimeOffset? DueAt = null,
    string Priority = "normal",
    IReadOnlyList<DeviceTaskStep>? Steps = null,
    string Status = "sent",
    string HelpNote = "",
    DateTimeOffset? CreatedAt = null,
    DateTimeOffset? UpdatedAt = null,
    DateTimeOffset? StatusChangedAt = null,
    string? StatusChangedBy = null,
    long? MessageId = null,
    IReadOnlyList<DeviceTaskActivity>? Activity = null,
    string? MemberName = null,
    string? Mode = null,
    bool? InOrder = null,
    string? Repeat = null,
    string? NextOn = null,
    long? GroupId = null,
    IReadOnlyList<DeviceTaskPerson>? People = null,
    string? CantdoNote = null,
    string? ReopenNote = null,
    DateTimeOffset? NudgedAt = null,
    DeviceTaskChat? Chat = null,
    long? Member = null,
    DeviceTaskMe? Me = null);

/// <summary>One step of a task. OwnerId is the person the step was written down for, or null for anyone on it.</summary>
public sealed record DeviceTaskStep(
    long Id,
    string Title = "",
    bool Done = false,
    DateTimeOffset? DoneAt = null,
    long? DoneById = null,
    long? OwnerId = null);

/// <summary>One person a task was given to, with how far they are: State is a task status word, or null.</summary>
public sealed record DeviceTaskPerson(
    long MemberId,
    string Name = "",
    string? State = null,
    DateTimeOffset? SeenAt = null,
    DateTimeOffset? DoneAt = null);

/// <summary>The task's chat thread in short: how many lines, how many unread, and the last one.</summary>
public sealed record DeviceTaskChat(int Count = 0, int Unread = 0, DeviceTaskChat.Line? Last = null)
{
    public sealed record Line(string? By = null, string? Text = null, DateTimeOffset? At = null);
}

/// <summary>
/// What the task means for the member this device is asking for: who they are, their own state,
/// the steps they may tick, and whether the server sent the task back to them.
/// </summary>
public sealed record DeviceTaskMe(
    long? MemberId = null,
    string? State = null,
    IReadOnlyList<long>? CanTick = null,
    bool? Restart = null);
