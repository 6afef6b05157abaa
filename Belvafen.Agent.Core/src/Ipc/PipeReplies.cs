using Belvafen.Agent.Core.Backend;

namespace Belvafen.Agent.Core.Ipc;

/// <summary>
/// The tasks the agent last fetched. Backend is one of <see cref="TaskBackend"/>; Version goes up
/// only when the tasks change.
/// </summary>
public sealed record TasksReply(
    bool Supported,
    string Backend,
    IReadOnlyList<DeviceTask>? Tasks,
    DateTimeOffset? SyncedAt,
    int Version);

/// <summary>The member's own to-dos as the agent last fetched them, with the member they belong to.</summary>
public sealed record TodosReply(
    bool Supported,
    string Backend,
    IReadOnlyList<DeviceTodo>? Todos,
    long? MemberId,
    DateTimeOffset? SyncedAt,
    int Version);

/// <summary>
/// The member's picture as the tray draws it: Kind is "avatar", "photo" or null for initials, Key
/// the avatar's key, File the photo's copy in the widget folder. Pending is true while a change
/// waits to be sent.
/// </summary>
public sealed record PictureStatus(
    string Backend,
    string? Kind,
    string? Key,
    string? File,
    int Version,
    bool Pending)
{
    /// <summary>The member may change the picture unless the backend said pictures are off.</summary>
    public bool CanChange => Backend != PictureBackend.Off;
}

/// <summary>
/// A picture the member chose: Action is "avatar" (with Key), "photo" (with Jpeg, the base64 of the
/// JPEG bytes) or "remove".
/// </summary>
public sealed record PictureChoice(string Action, string? Key = null, string? Jpeg = null);

/// <summary>The zingle the widget shows, with the paths of its copies in the widget folder.</summary>
public sealed record ZingleStatus(long Id, string Alt, string StillFile, string? AnimatedFile);
