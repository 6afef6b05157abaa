using Belvafen.Agent.Core.Chat;
namespace Belvafen.Agent.Core.Backend;

/// <param name="ReadByOwner">True once the owner has opened/seen this message.</param>
public sealed record AgentMessage(
    long Id, string Title, string Body, string Severity, DateTimeOffset CreatedAt,
    string Sender = "owner", bool ReadByMember = false, string? Kind = null,
    DeviceTask? Task = null, bool ReadByOwner = false, ChatFile? File = null);
