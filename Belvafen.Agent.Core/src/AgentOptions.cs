namespace Belvafen.Agent.Core;

/// <summary>Parameters for the agent. Bound from the "Agent" section of appsettings.json</summary>
public sealed class AgentOptions {
	/// <summary>
	/// The name of the appsettings.json section these options are bound from.
	/// </summary>
	public const string Section = "Agent";

	/// <summary>
	/// The e-mail address of the member
	/// </summary>
	public string? MemberEmail { get; set; }

	/// <summary>
	/// The id of the member
	/// </summary>
	public string? MemberId { get; set; }

	/// <summary>
	/// The base URL of the report API
	/// </summary>
	public string BackendBaseUrl { get; set; } = "";

	/// <summary>The time in seconds between two reports (heartbeats)</summary>
	public int HeartbeatSeconds { get; set; } = 60;

	/// <summary>The time in seconds between two checks for new messages</summary>
	public int MessagePollSeconds { get; set; } = 15;

	/// <summary>The folder where the agent keeps its data</summary>
	public string DataDirectory { get; set; } = AgentInfo.DefaultDataDirectory;

	/// <summary>
	/// Never null after construction, so readers can use Enforcement.DryRun without a null check.
	/// </summary>
	public EnforcementOptions Enforcement { get; set; } = new();
}

/// <summary>
/// Settings for what the agent may close or block, kept in their own object under the Agent
/// section.
/// </summary>
public sealed class EnforcementOptions {
	/// <summary>
	/// When true, the agent logs what it would do but never closes or blocks anything.
	/// </summary>
	public bool DryRun { get; set; }
}
