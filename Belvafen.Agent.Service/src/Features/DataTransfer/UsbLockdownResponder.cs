/*
 * Reacts to an over-limit copy to USB by switching USB storage to read-only, then recording it
 * through the event queue, the notification writer and the logger, in that order. The enforcer's
 * dry-run flag is passed into both the event and the log line.
 */
using System.Globalization;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Events;
using Belvafen.Agent.Core.Features.DataTransfer;
using Belvafen.Agent.Core.Messages;
using Belvafen.Agent.Core.Policy;
using Belvafen.Agent.Core.Usb;

namespace Belvafen.Agent.Service.Features.DataTransfer;

/// <summary>
/// Responder for an on-device copy that exceeded the data limit: it sets USB storage to
/// read-only, queues a lockdown event, shows a critical notice and logs a warning.
/// </summary>
internal sealed class UsbLockdownResponder : ITransferLimitResponder
{
    private readonly IUsbEnforcer _enforcer;
    private readonly EventQueue _events;
    private readonly NotificationWriter _notifications;
    private readonly ILogger<UsbLockdownResponder> _logger;

    public UsbLockdownResponder(IUsbEnforcer enforcer, EventQueue events,
        NotificationWriter notifications, ILogger<UsbLockdownResponder> logger)
    {
        _enforcer = enforcer;
        _events = events;
        _notifications = notifications;
        _logger = logger;
    }

    public void OnUsbLimitExceeded(string destination, long totalBytes, long limitBytes, DateTimeOffset at)
    {
        // Apply runs first; if it throws, no event, notice or log entry is produced.
        _enforcer.Apply(UsbMode.ReadOnly);
        _events.Enqueue(DataTransferEvents.UsbLockedDown(destination, totalBytes, limitBytes, _enforcer.IsDryRun, at));
        // Id is the negated current UTC tick count, so it is always negative.
        _notifications.AddNotices([new AgentMessage(Id: -DateTimeOffset.UtcNow.Ticks, Title: "USB set to read-only",
            Body: $"A transfer over the {DataTransferEvents.HumanSize(limitBytes)} limit was detected, " +
                  "so copying to USB drives has been paused on this PC. Ask your admin to restore it.",
            Severity: "critical", CreatedAt: at)]);
        // Byte counts are formatted with the invariant culture so the log text does not vary with
        // the machine's locale.
        _logger.LogWarning("USB over-limit lockdown: {Bytes} bytes to {Dest} > {Limit}; USB set to read-only (dryRun={DryRun})",
            totalBytes.ToString(CultureInfo.InvariantCulture), destination,
            limitBytes.ToString(CultureInfo.InvariantCulture), _enforcer.IsDryRun);
    }
}
