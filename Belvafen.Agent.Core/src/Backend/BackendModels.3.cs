using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belvafen.Agent.Core.Backend;

/// <summary>Request model: one-time enrollment from agent settings UI.</summary>
public sealed record EnrollRequest([property: JsonPropertyName("code")] string Code);

/// <summary>Response model: enrollment response carrying the agent identity.</summary>
public sealed class EnrollResponse
{
    /// <summary>
    /// Stays empty when the response has no agent_uuid; the empty value is kept as is and not
    /// treated as null.
    /// </summary>
    [JsonPropertyName("agent_uuid")] public string AgentUuid { get; init; } = "";
    /// <summary>
    /// When the response has no initial_policy, this stays default(JsonElement) with ValueKind
    /// Undefined, so check ValueKind before reading it.
    /// </summary>
    [JsonPropertyName("initial_policy")] public JsonElement InitialPolicy { get; init; }

    /// <summary>
    /// Hash of the policy the server already delivered (fully, through block
    /// sets) in <see cref="InitialPolicy"/> — the agent seeds its cached hash
    /// with it so a matching heartbeat does not trigger an immediate,
    /// redundant full-policy re-pull.
    /// </summary>
    [JsonPropertyName("policy_hash")] public string PolicyHash { get; init; } = "";

    /// <summary>Current CA certificate PEM (empty → no MITM for this device).</summary>
    [JsonPropertyName("ca_cert_pem")] public string CaCertPem { get; init; } = "";
}

/// <summary>Request model: heartbeat (health + seen policy version).</summary>
public sealed record HeartbeatRequest(
    [property: JsonPropertyName("policy_version_seen")] int PolicyVersionSeen,
    [property: JsonPropertyName("health")] IReadOnlyDictionary<string, object?> Health);

/// <summary>
/// Response model: heartbeat reply. String fields default to empty, not null, when the server
/// leaves them out.
/// </summary>
public sealed class HeartbeatResponse
{
    /// <summary>
    /// The server accepts this number as a JSON number or a numeric string, because the context
    /// allows reading numbers from strings.
    /// </summary>
    [JsonPropertyName("policy_version")] public int PolicyVersion { get; init; }
    /// <summary>
    /// Compared with the cached hash (seeded from EnrollResponse.PolicyHash); a mismatch leads to a
    /// full-policy pull.
    /// </summary>
    [JsonPropertyName("policy_hash")] public string PolicyHash { get; init; } = "";
    [JsonPropertyName("ack")] public bool Ack { get; init; }
    /// <summary>
    /// Same rule as enrollment: empty means no MITM for this device.
    /// </summary>
    [JsonPropertyName("ca_cert_pem")] public string CaCertPem { get; init; } = "";

    /// <summary>
    /// Result of the consent preflight (plan §1.4): state=
    /// no_consent_record|superseded|version_past_grace tells the agent to
    /// re-fetch the locale-rendered disclosure; null/absent = consent current.
    /// </summary>
    [JsonPropertyName("consent_required")] public ConsentRequired? ConsentRequired { get; init; }

    /// <summary>
    /// Plan §5.2: when true, the agent runs one bounded (≤5 min) network
    /// diagnostic this cycle and uploads proxy.diag.net_probe + probe_error
    /// (10/10-batch cap, no retry storm).
    /// </summary>
    [JsonPropertyName("proxy_diag_request")] public bool ProxyDiagRequest { get; init; }
}

/// <summary>
/// Sent only when consent is not current; see HeartbeatResponse.ConsentRequired for the state
/// values.
/// </summary>
public sealed class ConsentRequired
{
    [JsonPropertyName("state")] public string State { get; init; } = "";
    /// <summary>
    /// Nullable because a device may have no accepted version yet, unlike CurrentVersion, which
    /// defaults to empty.
    /// </summary>
    [JsonPropertyName("accepted_version")] public string? AcceptedVersion { get; init; }
    [JsonPropertyName("current_version")] public string CurrentVersion { get; init; } = "";
}

/// <summary>Request model: consent decision (state + disclosure version).</summary>
public sealed record ConsentDecision(string State, string Version);

/// <summary>Request model: chat message, optionally replying to a message or carrying a file.</summary>
public sealed record ChatMessageRequest(string Body, long? ReplyTo = null, string? FileId = null);

/// <summary>Request model: report of a chat, optionally pointing at one message.</summary>
public sealed record ChatReportRequest(
    string Note,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? MessageId = null);

/// <summary>Request model: chat preferences; unset values are left out.</summary>
public sealed record ChatPrefsRequest(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? Pinned = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? Muted = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? Unread = null);
