using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belvafen.Agent.Core.Policy;

/// <summary>원격 소프트웨어 정책 스냅샷.</summary>
public sealed record RemoteSoftwarePolicy(bool Enabled, bool BlockingEnabled,
    IReadOnlyList<string> BlockedTools, IReadOnlyList<string> ExtraToolExecutables);
