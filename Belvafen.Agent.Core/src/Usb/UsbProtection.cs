using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Belvafen.Agent.Core.Events;
using Belvafen.Agent.Core.Policy;

namespace Belvafen.Agent.Core.Usb;

/// <summary>
/// Holds the current USB mode, applies it through the <see cref="IUsbEnforcer"/>, and records
/// what happened as events.
/// </summary>
/// <remarks>
/// <para>
/// A failed apply is logged and reported as false; the next successful apply corrects it.
/// A restore is always recorded, a policy apply only when the caller asks for it, and arrivals
/// are recorded whatever the mode.
/// </para>
/// </remarks>
public sealed class UsbProtection
{
    /// <summary>
    /// Sentinel outside the enum's values, reported as a null CurrentMode.
    /// </summary>
    private const int Unknown = -1;

    private readonly IUsbEnforcer _enforcer;
    private readonly EventQueue _events;
    private readonly ILogger<UsbProtection> _logger;
    /// <summary>
    /// Written and read through Volatile since syncs and device arrivals may run on different
    /// threads.
    /// </summary>
    private int _mode = Unknown;

    public UsbProtection(IUsbEnforcer enforcer, EventQueue events, ILogger<UsbProtection> logger)
    {
        _enforcer = enforcer;
        _events = events;
        _logger = logger;
    }

    /// <summary>The mode currently enforced, or null before the first sync.</summary>
    public UsbMode? CurrentMode
    {
        get
        {
            var mode = Volatile.Read(ref _mode);
            return mode == Unknown ? null : (UsbMode)mode;
        }
    }

    public bool IsDryRun => _enforcer.IsDryRun;

    public bool Apply(UsbMode mode, bool report)
    {
        try
        {
            _enforcer.Apply(mode);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException ||
                                                       exception is IOException || exception is InvalidOperationException)
        {
            _logger.LogError(exception, "Could not apply USB mode {Mode}", mode.ToWire());
            return false; // not enforced — the next apply corrects it
        }

        // The mode is stored only after the enforcer returns, so a failed apply keeps the previous
        // mode.
        Volatile.Write(ref _mode, (int)mode);

        if (report) TryEnqueue(() => AgentEvents.UsbPolicyApplied(mode, _enforcer.IsDryRun));

        return true;
    }

    public bool Restore(UsbMode mode)
    {
        try
        {
            _enforcer.Apply(mode);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException ||
                                                       exception is IOException || exception is InvalidOperationException)
        {
            _logger.LogError(exception, "Could not restore USB mode {Mode}", mode.ToWire());
            return false;
        }

        Volatile.Write(ref _mode, (int)mode);

        // always: true sends a restore through EnqueueAlways, unlike applies and arrivals.
        TryEnqueue(() => AgentEvents.UsbRestored(mode, _enforcer.IsDryRun), always: true);
        return true;
    }

    public void OnDeviceArrived(UsbDeviceArrival device)
    {
        // Before the first sync CurrentMode is null, so an arriving drive is reported as
        // connected, not blocked.
        var blocked = CurrentMode == UsbMode.Block;

        _logger.LogInformation("USB drive {Name} plugged in ({Outcome})", device.DeviceName, blocked ? "blocked" : "allowed");

        // blocked is captured before enqueueing, so the event matches the outcome logged above
        // even if the mode changes meanwhile.
        TryEnqueue(() => blocked
            ? AgentEvents.UsbBlocked(device, _enforcer.IsDryRun)
            : AgentEvents.UsbConnected(device));
    }

    /// <summary>Records a USB event; a storage fault is logged instead of thrown.</summary>
    /// <param name="build">The event, built at enqueue time.</param>
    /// <param name="always">Enqueue through <see cref="EventQueue.EnqueueAlways"/> rather than <see cref="EventQueue.Enqueue"/>.</param>
    private void TryEnqueue(Func<AgentEvent> build, bool always = false)
    {
        try
        {
            // build() runs inside the try, so a fault while building the event is caught along
            // with storage faults.
            var dropped = always ? _events.EnqueueAlways(build()) : _events.Enqueue(build());
            // The count returned is taken as events dropped from the head of a full queue.
            if (dropped > 0)
                _logger.LogWarning("Event queue full ({Capacity}); dropped the {Dropped} oldest event(s)", _events.Capacity, dropped);
        }
        catch (Exception exception) when (exception is SqliteException or IOException ||
                                          exception is UnauthorizedAccessException or ArgumentException)
        {
            _logger.LogError(exception, "Could not record a USB event");
        }
    }
}
