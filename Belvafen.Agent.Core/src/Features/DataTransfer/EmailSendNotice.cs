namespace Belvafen.Agent.Core.Features.DataTransfer;

/// <summary>
/// What is recorded about an outgoing email: the attachment count, the total size and the subject.
/// The body and the file contents are not part of it.
/// </summary>
public sealed record EmailSendNotice(int AttachmentCount, long TotalBytes, string? Subject = null);
