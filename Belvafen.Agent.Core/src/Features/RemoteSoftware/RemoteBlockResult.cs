namespace Belvafen.Agent.Core.Features.RemoteSoftware;

/// <summary>
/// What one block attempt achieved.
/// </summary>
/// <param name="Attempted">Processes the sweep recognised as the managed tool.</param>
/// <param name="Terminated">Of those, how many were actually terminated.</param>
public sealed record RemoteBlockResult(int Attempted, int Terminated);
