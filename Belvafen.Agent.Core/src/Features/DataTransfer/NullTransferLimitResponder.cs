namespace Belvafen.Agent.Core.Features.DataTransfer;

/// <summary>
/// No-op limit responder: observation-only.
/// </summary>
public sealed class NullTransferLimitResponder : ITransferLimitResponder
{
    /// <summary>
    /// Does nothing, so an over-limit USB copy is only recorded and gets no response.
    /// </summary>
    public void OnUsbLimitExceeded(string destination, long totalBytes, long limitBytes, DateTimeOffset at)
    {
    }
}
