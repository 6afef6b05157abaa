namespace Belvafen.Agent.Core.Features.Web;

/// <summary>A refused visit reported by an <see cref="IBlockedAttemptSource"/>, with the tripping category when known.</summary>
public sealed record BlockedAttempt(string Domain, string? Category = null);
