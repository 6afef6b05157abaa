/*
 * Declares the agent state enum and a source-generated System.Text.Json context for the pipe
 * protocol. The context writes camelCase property names and holds metadata only for the listed
 * request, report, status, reply and chat types, so any other type has no metadata in this
 * context.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Belvafen.Agent.Core.Ipc;

/// <summary>
/// States are written by member name, so BarcodeScanned becomes "BarcodeScanned" rather than 5.
/// Reordering members leaves the JSON unchanged, but renaming one changes it.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AgentState>))]
public enum AgentState { Inactive, Active, Idle, Break, NoTask, BarcodeScanned, CheckingOut }

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(PipeProtocol.Request))]
[JsonSerializable(typeof(Belvafen.Agent.Core.Features.Web.ForegroundReport))]
[JsonSerializable(typeof(List<Belvafen.Agent.Core.Features.Web.ForegroundReport>))]
[JsonSerializable(typeof(PipeProtocol.EnrollAck))]
[JsonSerializable(typeof(AgentStatus))]
[JsonSerializable(typeof(TasksReply))]
[JsonSerializable(typeof(TodosReply))]
[JsonSerializable(typeof(PictureStatus))]
[JsonSerializable(typeof(PictureChoice))]
[JsonSerializable(typeof(ZingleStatus))]
[JsonSerializable(typeof(Belvafen.Agent.Core.Chat.ChatReply))]
[JsonSerializable(typeof(Belvafen.Agent.Core.Chat.ChatFilesReply))]
[JsonSerializable(typeof(Belvafen.Agent.Core.Chat.FileAsk))]
internal sealed partial class PipeJsonContext : JsonSerializerContext;
