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
