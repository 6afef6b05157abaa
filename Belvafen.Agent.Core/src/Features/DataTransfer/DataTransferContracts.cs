/*
 * Contracts for the copy and attachment tracking named by the event type strings below: a drive
 * enumerator lists TransferTarget values, a factory builds one disposable folder watcher per
 * target that raises FileWritten once started, and an Outlook watcher raises AttachmentsSent.
 * Limits go out through IEmailLimitPublisher and ITransferLimitResponder.
 */
namespace Belvafen.Agent.Core.Features.DataTransfer;

public static class DataTransferEventTypes
{
    public const string UsbCopy = "data.usb_copy";
    public const string ShareCopy = "data.share_copy";
    public const string EmailAttachment = "data.email_attachment";
    public const string UsbLockedDown = "data.usb_locked_down";
}

public interface IDriveEnumerator
{
    IReadOnlyList<TransferTarget> GetTargets();
}

public interface IEmailLimitPublisher
{
    void Publish(long maxAttachmentBytes);
}

public interface IFolderWatcher : IDisposable
{
    TransferTarget Target { get; }
    event EventHandler<FileWriteNotice> FileWritten;
    void Start();
}

public interface IFolderWatcherFactory
{
    IFolderWatcher Create(TransferTarget target);
}

public interface IOutlookAttachmentWatcher : IDisposable
{
    event EventHandler<EmailSendNotice> AttachmentsSent;
    void Start();
}

public interface ITransferLimitResponder
{
    /// <summary>
    /// Takes the destination, the running total and the limit, both in bytes, and when it happened.
    /// </summary>
    void OnUsbLimitExceeded(string destination, long totalBytes, long limitBytes, DateTimeOffset at);
}

public enum TransferChannel
{
    Usb = 0,
    Lan = 1,
}
