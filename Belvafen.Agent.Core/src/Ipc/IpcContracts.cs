/*
 * States and string values shared over IPC; AgentState is written to JSON by name, not number.
 */
using System.Text.Json.Serialization;

namespace Belvafen.Agent.Core.Ipc;

/// <summary>
/// This converter writes the member name as it stands, for example Connected, so renaming a member
/// changes the JSON text.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AgentState>))]
public enum AgentState
{
    NotEnrolled = 0,
    Enrolling = 1,
    Connected = 2,
    Offline = 3,
    Rejected = 4,
    UpdateRequired = 5,
}

public static class PictureBackend
{
    public const string Unknown = "unknown";
    public const string On = "on";
    public const string Off = "off";
}

public static class TaskBackend
{
    public const string Unknown = "unknown";
    public const string On = "on";
    public const string Off = "off";
}

public static class UpdateStages
{
    public const string Downloading = "downloading";
    public const string Installing = "installing";
    public const string Ready = "ready";
    public const string Failed = "failed";
}
