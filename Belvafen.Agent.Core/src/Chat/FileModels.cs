namespace Belvafen.Agent.Core.Chat;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>A download request, independent of how it arrived from the model.</summary>
/// <param name="Action">download | preview | cancel | stop.</param>
/// <param name="Id">File id, absent for stop.</param>
/// <param name="Legacy">True when the file was named by bare path (DELIVER markers / write calls).</param>
public sealed record FileAsk(
    string Action,
    string Id,
    string? Name = null,
    long Size = 0,
    string? Folder = null,
    string? Target = null,
    bool Legacy = false,
    string? Sha256 = null,
    string? SenderFirst = null)
{
    /// <summary>
    /// These strings are the values Action is compared against, so renaming one changes what
    /// existing requests mean.
    /// </summary>
    public const string Download = "download";
    public const string Preview = "preview";
    public const string Cancel = "cancel";
    public const string Stop = "stop";
}

/// <summary>One file's state as the UI sees it.</summary>
/// <param name="State">working | waiting | done | gone | failed | cancelled.</param>
/// <param name="WaitingFor">displayName of the side the worker is gated behind; only meaningful with State "waiting".</param>
public sealed record FileState(
    string Id,
    string State,
    string? Path = null,
    string? Error = null,
    long Received = 0,
    long Total = 0,
    string? WaitingFor = null)
{
    /// <summary>
    /// State is a plain string rather than an enum, so any value outside these six passes through
    /// unchecked.
    /// </summary>
    public const string Working = "working";
    public const string Waiting = "waiting";
    public const string Done = "done";
    public const string Gone = "gone";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";

    /// <summary>
    /// Busy covers both Working and Waiting, so a file gated behind another side still counts as in
    /// progress. The JsonIgnore keeps it, like Percent, out of the serialized shape.
    /// </summary>
    [JsonIgnore] public bool Busy => State is Working or Waiting;
    /// <summary>
    /// Received * 100 is computed before dividing, so 40 of 200 gives 20. The result is clamped to
    /// 0..100, which means an overshoot such as 250 of 200 shows 100. A Total of zero or less shows
    /// 0 instead of dividing by zero.
    /// </summary>
    [JsonIgnore] public int Percent => Total <= 0 ? 0 : (int)Math.Clamp(Received * 100 / Total, 0L, 100L);
}

/// <summary>A file sitting in the side's transfer folder, annotated with who dropped it.</summary>
/// <param name="ChatKey">X-Agent-Chat the scanning side captured at conversationInfo time; "" = unknown (legacy).</param>
/// <param name="ChatName">The chat's display name, captured alongside the key; absent from old manifest rows.</param>
/// <param name="State">"ok" | "degraded" — degraded when the folder scan was aborted mid-walk.</param>
public sealed record SharedFile(
    string Id,
    string Name,
    long Size,
    string ChatKey,
    DateTimeOffset CreatedAt,
    string State = "ok",
    string? ChatName = null);

/// <summary>Result of listing a chat's files on one side.</summary>
/// <param name="Supported">False when the side cannot list chat files.</param>
/// <param name="Version">Which channel answered: 3 = chatFiles/v3, 2 = chatFiles/v2, 1 = the old BELVAFEN_FILE path. 0 when Supported is false.</param>
/// <param name="Shared">Every file sitting in the side's transfer folder, with who dropped it.</param>
public sealed record ChatFilesReply(
    bool Supported = false,
    ChatFilesInfo? Info = null,
    IReadOnlyList<FileState>? Downloads = null,
    IReadOnlyList<FileState>? Previews = null,
    int Version = 0,
    IReadOnlyList<SharedFile>? Shared = null);
