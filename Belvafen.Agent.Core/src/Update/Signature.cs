namespace Belvafen.Agent.Core.Update;

/// <summary>
/// The Belvafen code-signing certificates the agent accepts — thumbprints of the DER certificate,
/// uppercase hex without separators.
/// </summary>
public static class BelvafenSigners
{
    /// <summary>
    /// Compared as uppercase hex; a thumbprint in another case or with separators would not match
    /// these entries.
    /// </summary>
    public static IReadOnlyList<string> Thumbprints { get; } =
    [
        "6FFAC69585F869B2FEF41581A8AA78DF7BD418E2",
        "9A8A1A5E85B26CE9C55D4CA0ADAC5AA4F3D164CB",
    ];
}

/// <summary>The outcome of inspecting one file's Authenticode signature.</summary>
/// <param name="TrustResult">The Windows trust verifier's HRESULT — 0 is success.</param>
/// <param name="SignerThumbprint">Thumbprint of the signing certificate, or null when there is none.</param>
/// <param name="SignerSubject">The signing certificate's subject, or null.</param>
public sealed record SignatureInspection(int TrustResult, string? SignerThumbprint, string? SignerSubject);
