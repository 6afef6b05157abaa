using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Belvafen.Agent.Core.Events;

namespace Belvafen.Agent.Core.Features.DataTransfer;

/// <summary>
/// Builders for the data_transfer feature's event payloads (<c>data.*</c>). Each copy or email
/// carries its warn threshold; one over it goes out as a warning, else as info.
/// </summary>
public static class DataTransferEvents
{
    /// <summary>Each text field is capped at 200 characters.</summary>
    private const int MaxField = AgentEvent.MaxFieldLength;

    /// <summary>File names stop once they reach this many UTF-8 bytes, so the event stays under its 4096-byte cap.</summary>
    private const int MaxNameBytes = 2048;

    /// <summary>One flushed batch of files written to a removable drive.</summary>
    public static AgentEvent UsbCopy(TransferTarget target, int files, long totalBytes, IReadOnlyList<string> names,
        long warnBytes, DateTimeOffset? at = null)
        => Copy(DataTransferEventTypes.UsbCopy, "USB drive", target, files, totalBytes, names, warnBytes, at);

    /// <summary>One flushed batch of files written to a LAN share.</summary>
    public static AgentEvent ShareCopy(TransferTarget target, int files, long totalBytes, IReadOnlyList<string> names,
        long warnBytes, DateTimeOffset? at = null)
        => Copy(DataTransferEventTypes.ShareCopy, "network share", target, files, totalBytes, names, warnBytes, at);

    /// <summary>One sent email's attachments. The subject is only given when details are on.</summary>
    public static AgentEvent EmailAttachment(int attachments, long totalBytes, long warnBytes, string? subject = null,
        DateTimeOffset? at = null)
    {
        var over = Over(totalBytes, warnBytes);
        var summary = $"Email sent with {attachments} attachment{(attachments == 1 ? "" : "s")} ({HumanSize(totalBytes)})"
            + (over ? $", over the {HumanSize(warnBytes)} limit" : "");
        var payload = new JsonObject
        {
            ["summary"] = Clip(summary),
            ["attachment_count"] = attachments,
            ["total_bytes"] = totalBytes,
            ["warn_bytes"] = warnBytes,
            ["over_limit"] = over
        };
        if (!string.IsNullOrWhiteSpace(subject)) payload["subject"] = Clip(subject);
        return AgentEvent.Create(DataTransferEventTypes.EmailAttachment, over ? EventSeverity.Warning : EventSeverity.Info, payload, at);
    }

    /// <summary>USB storage was set to read-only because a copy passed the limit (or would have been, in test mode).</summary>
    public static AgentEvent UsbLockedDown(string destination, long totalBytes, long limitBytes, bool dryRun,
        DateTimeOffset? at = null)
    {
        var summary = (dryRun ? "USB storage would be set to read-only (test mode): " : "USB storage set to read-only: ")
            + $"{HumanSize(totalBytes)} copied to {Clip(destination)}, over the {HumanSize(limitBytes)} limit";
        var payload = new JsonObject
        {
            ["summary"] = Clip(summary),
            ["destination"] = Clip(destination),
            ["total_bytes"] = totalBytes,
            ["limit_bytes"] = limitBytes,
            ["dry_run"] = dryRun
        };
        return AgentEvent.Create(DataTransferEventTypes.UsbLockedDown, EventSeverity.Critical, payload, at);
    }

    /// <summary>A size for people, as chat files show it: 512 gives "512 B", 52428800 gives "50 MB".</summary>
    public static string HumanSize(long bytes) => Chat.ChatFiles.FormatSize(bytes);

    private static AgentEvent Copy(string type, string kind, TransferTarget target, int files, long totalBytes,
        IReadOnlyList<string> names, long warnBytes, DateTimeOffset? at)
    {
        var over = Over(totalBytes, warnBytes);
        var summary = $"{files} file{(files == 1 ? "" : "s")} ({HumanSize(totalBytes)}) copied to {kind} {Clip(target.Key)}"
            + (over ? $", over the {HumanSize(warnBytes)} limit" : "");
        var payload = new JsonObject
        {
            ["summary"] = Clip(summary),
            ["destination"] = Clip(target.Key),
            ["file_count"] = files,
            ["total_bytes"] = totalBytes,
            ["warn_bytes"] = warnBytes,
            ["over_limit"] = over
        };
        // Names only travel when details are on; the logger passes none otherwise.
        if (names.Count > 0)
        {
            var list = new JsonArray();
            var used = 0;
            foreach (var name in names)
            {
                var clipped = Clip(name);
                used += Encoding.UTF8.GetByteCount(clipped);
                if (used > MaxNameBytes) break;
                list.Add(clipped);
            }
            payload["files"] = list;
        }
        return AgentEvent.Create(type, over ? EventSeverity.Warning : EventSeverity.Info, payload, at);
    }

    /// <summary>A threshold of 0 or less means no threshold.</summary>
    private static bool Over(long totalBytes, long warnBytes) => warnBytes > 0 && totalBytes > warnBytes;

    private static string Clip(string? value)
    {
        var s = string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();
        return s.Length > MaxField ? s[..MaxField] : s;
    }
}
