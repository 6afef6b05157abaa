namespace Belvafen.Agent.Core.Features.DataTransfer;

/// <summary>No-op limit publisher: tests, and hosts that don't carry an email policy.</summary>
public sealed class NullEmailLimitPublisher : IEmailLimitPublisher
{
    /// <summary>
    /// Does nothing, so the Outlook add-in receives no limit.
    /// </summary>
    public void Publish(long maxAttachmentBytes)
    {
    }
}
