using System.Text.Json;
using Belvafen.Agent.Core.Features.DataTransfer;

namespace Belvafen.Agent.Service.Features.DataTransfer;

/// <summary>The ready removable drives (USB) and network drives (LAN) as transfer targets.</summary>
internal sealed class DriveInfoEnumerator : IDriveEnumerator
{
    public IReadOnlyList<TransferTarget> GetTargets()
    {
        var targets = new List<TransferTarget>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType is not (DriveType.Removable or DriveType.Network) || !drive.IsReady) continue;
            var root = drive.RootDirectory.FullName;
            var label = Label(drive);
            targets.Add(drive.DriveType == DriveType.Removable
                ? new TransferTarget(TransferChannel.Usb, root, TransferKeys.RemovableKey(root, label))
                : new TransferTarget(TransferChannel.Lan, root, TransferKeys.NetworkKey(root, null, label)));
        }
        return targets;
    }

    private static string? Label(DriveInfo drive)
    {
        try
        {
            return drive.VolumeLabel;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

/// <summary>Watches each target with a <see cref="FileSystemWatcher"/>.</summary>
internal sealed class FileSystemFolderWatcherFactory : IFolderWatcherFactory
{
    public IFolderWatcher Create(TransferTarget target) => new FileSystemFolderWatcher(target);
}

/// <summary>
/// Raises a notice with the file's size now for every file created, written or renamed under the
/// target; the logger keeps the last size per path.
/// </summary>
internal sealed class FileSystemFolderWatcher : IFolderWatcher
{
    private readonly FileSystemWatcher _watcher;

    public FileSystemFolderWatcher(TransferTarget target)
    {
        Target = target;
        _watcher = new FileSystemWatcher(target.Root)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        _watcher.Created += OnWritten;
        _watcher.Changed += OnWritten;
        _watcher.Renamed += OnWritten;
    }

    public TransferTarget Target { get; }

    public event EventHandler<FileWriteNotice>? FileWritten;

    public void Start() => _watcher.EnableRaisingEvents = true;

    private void OnWritten(object sender, FileSystemEventArgs e)
    {
        try
        {
            var file = new FileInfo(e.FullPath);
            if (file.Exists)
                FileWritten?.Invoke(this, new FileWriteNotice(file.FullName, file.Length));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The file went away or is locked; its next write is reported.
        }
    }

    public void Dispose() => _watcher.Dispose();
}

/// <summary>
/// Takes the Outlook add-in's reports: one JSON file per sent e-mail in a folder,
/// <c>{"attachment_count":2,"total_bytes":1048576,"subject":"..."}</c>, collected every poll and
/// deleted once read.
/// </summary>
internal sealed class OutlookReportWatcher(string folder, int pollSeconds, ILogger<OutlookReportWatcher> logger) : IOutlookAttachmentWatcher
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly Lock _lock = new();
    private Timer? _timer;

    public event EventHandler<EmailSendNotice>? AttachmentsSent;

    public void Start()
    {
        Directory.CreateDirectory(folder);
        _timer = new Timer(_ => Collect(), null, TimeSpan.Zero, TimeSpan.FromSeconds(Math.Max(1, pollSeconds)));
    }

    private void Collect()
    {
        lock (_lock)
        {
            try
            {
                foreach (var path in Directory.GetFiles(folder, "*.json").Order(StringComparer.Ordinal))
                {
                    EmailSendNotice? notice = null;
                    try
                    {
                        notice = JsonSerializer.Deserialize<EmailSendNotice>(File.ReadAllText(path), Json);
                    }
                    catch (JsonException e)
                    {
                        logger.LogWarning(e, "Dropping an unreadable Outlook report {Path}", path);
                    }
                    File.Delete(path);
                    if (notice is not null) AttachmentsSent?.Invoke(this, notice);
                }
            }
            catch (Exception e)
            {
                // A timer callback must not throw, or the service goes down with it.
                logger.LogWarning(e, "Reading the Outlook reports failed");
            }
        }
    }

    public void Dispose() => _timer?.Dispose();
}
