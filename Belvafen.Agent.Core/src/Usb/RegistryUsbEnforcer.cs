using Microsoft.Extensions.Logging;
using Belvafen.Agent.Core.Policy;

namespace Belvafen.Agent.Core.Usb;

/// <summary>
/// One registry value the USB enforcer controls: <paramref name="Dword"/> null means the value must
/// be absent (the Windows default).
/// </summary>
/// <param name="KeyPath">The key, relative to HKEY_LOCAL_MACHINE (e.g. <c>SOFTWARE\Policies\…</c>).</param>
/// <param name="ValueName">The value name.</param>
/// <param name="Dword">The DWORD to write, or null to delete the value.</param>
public sealed record RegistryChange(string KeyPath, string ValueName, int? Dword)
{
    public override string ToString() =>
        (Dword is { } value ? $"set {ValueName}={value}" : "delete " + ValueName)
        + " @" + RemovableStoragePolicy.ShortName(KeyPath);
}

/// <summary>A storage refresher that restarts nothing.</summary>
public sealed class NullUsbStorageRefresher : IUsbStorageRefresher
{
    public int RefreshConnectedDrives() => 0;
}

/// <summary>
/// The registry side of USB storage policy: which keys each <see cref="UsbMode"/> must have, and a
/// <see cref="IUsbEnforcer"/> that applies them.
/// </summary>
/// <remarks>
/// All values are under HKEY_LOCAL_MACHINE, so a policy write needs the service's SYSTEM rights.
/// </remarks>
public static class RemovableStoragePolicy
{
    /// <summary>The RemovableStorageDevices root.</summary>
    private const string Root = @"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices\";

    /// <summary>Removable disks: USB sticks, card readers and other removable drives.</summary>
    public const string KeyPath = Root + "{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}";

    /// <summary>CD and DVD drives.</summary>
    public const string CdDvdKeyPath = Root + "{53f56308-b6bf-11d0-94f2-00a0c91efb8b}";

    /// <summary>Portable devices (phones, cameras, media players), under both of the class's
    /// interface GUIDs.</summary>
    public const string WpdKeyPath = Root + "{6AC27878-A6FA-4155-BA85-F98F491D4F33}";
    /// <summary>
    /// The second portable-device GUID gets the same treatment; dropping either leaves one
    /// interface class unrestricted.
    /// </summary>
    public const string WpdKeyPath2 = Root + "{F33FDC04-D1AC-4E8E-9A30-19BBD4B108AE}";

    /// <summary>StorageDevicePolicies: the machine-wide write protect for removable storage.</summary>
    public const string WriteProtectKeyPath = @"SYSTEM\CurrentControlSet\Control\StorageDevicePolicies";

    /// <summary>
    /// Lives under the StorageDevicePolicies key, not the RemovableStorageDevices class keys.
    /// </summary>
    public const string WriteProtect = "WriteProtect"; // StorageDevicePolicies
    public const string DenyRead = "Deny_Read";
    public const string DenyWrite = "Deny_Write";

    /// <summary>Every RemovableStorageDevices class key the enforcer controls.</summary>
    public static readonly IReadOnlyList<string> ClassKeys =
    [
        KeyPath, CdDvdKeyPath, WpdKeyPath, WpdKeyPath2,
    ];

    /// <summary>The registry state <paramref name="mode"/> requires, in the order it is written.</summary>
    public static IReadOnlyList<RegistryChange> ChangesFor(UsbMode mode)
    {
        // Order matters to the enforcer only for logging and partial failure: an exception midway
        // leaves the earlier entries already written.
        var changes = new List<RegistryChange>();

        switch (mode)
        {
            case UsbMode.Allow:
                foreach (var key in ClassKeys)
                {
                    changes.Add(new RegistryChange(key, DenyRead, null));
                    changes.Add(new RegistryChange(key, DenyWrite, null));
                }
                // Restoring = clear, whatever we set before.
                changes.Add(new RegistryChange(WriteProtectKeyPath, WriteProtect, null));
                break;

            // Deny_Write and WriteProtect go in before Deny_Read is cleared, so a switch from
            // Block never passes through a moment where writes are open.
            case UsbMode.ReadOnly:
                // Write-protected, still readable; reads are never denied.
                foreach (var key in ClassKeys)
                    changes.Add(new RegistryChange(key, DenyWrite, 1));
                changes.Add(new RegistryChange(WriteProtectKeyPath, WriteProtect, 1));
                // No class may leave a stale deny-read behind from a previous mode.
                foreach (var key in ClassKeys)
                    changes.Add(new RegistryChange(key, DenyRead, null));
                break;

            // Block sets both denies on every class plus WriteProtect, so returning to Allow must
            // clear all three.
            case UsbMode.Block:
                foreach (var key in ClassKeys)
                {
                    changes.Add(new RegistryChange(key, DenyRead, 1));
                    changes.Add(new RegistryChange(key, DenyWrite, 1));
                }
                // Write protect as well.
                changes.Add(new RegistryChange(WriteProtectKeyPath, WriteProtect, 1));
                break;

            default:
                // A new UsbMode value fails here until it is given its registry state.
                throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown USB mode.");
        }

        return changes;
    }

    /// <summary>The last segment of a key path, cut to the GUID's first block, for short, log-friendly output.</summary>
    public static string ShortName(string keyPath)
    {
        // For "…\{53f5630d-b6bf-…}" this gives "53f5630d"; a braced segment shorter than nine
        // characters would throw.
        var name = keyPath[(keyPath.LastIndexOf('\\') + 1)..];
        return name.StartsWith('{') ? name[1..9] : name;
    }
}

/// <summary>
/// Applies USB storage policy by writing the RemovableStorageDevices and StorageDevicePolicies
/// values (Deny_Read/Deny_Write/WriteProtect) under HKLM directly.
/// </summary>
/// <remarks>
/// <para>
/// Writes are idempotent (skip unchanged values); when anything changed, they are followed by one
/// <see cref="IUsbStorageRefresher.RefreshConnectedDrives"/>, since already-plugged drives only pick
/// a policy change up after a restart.
/// </para>
/// </remarks>
public sealed class RegistryUsbEnforcer : IUsbEnforcer
{
    private readonly IUsbStorageRefresher _refresher;
    private readonly IRegistryWriter _registry;
    private readonly ILogger<RegistryUsbEnforcer> _logger;

    public RegistryUsbEnforcer(
        IRegistryWriter registry,
        ILogger<RegistryUsbEnforcer> logger,
        IUsbStorageRefresher? refresher = null)
    {
        _registry = registry;
        _logger = logger;
        // Without a refresher, drives already plugged in keep the old policy until replugged.
        _refresher = refresher ?? new NullUsbStorageRefresher();
    }

    /// <summary>
    /// This enforcer really writes, which UsbProtection passes along in its events.
    /// </summary>
    public bool IsDryRun => false;

    public void Apply(UsbMode mode)
    {
        var changed = 0;
        foreach (var change in RemovableStoragePolicy.ChangesFor(mode))
        {
            // Null from the read stands for an absent value, so a delete whose value is already
            // missing counts as unchanged.
            var current = _registry.ReadDword(change.KeyPath, change.ValueName);
            // Skipping unchanged values keeps a repeated apply from triggering a drive restart.
            if (current == change.Dword) continue; // already as required — leave it alone

            if (change.Dword is { } value) _registry.SetDword(change.KeyPath, change.ValueName, value);
            else _registry.DeleteValue(change.KeyPath, change.ValueName);

            changed++;
        }

        // Nothing written means nothing to refresh; connected drives are only restarted after a
        // real change.
        if (changed == 0)
        {
            _logger.LogDebug("USB storage already {Mode}", mode.ToWire());
            return;
        }

        // A registry write that throws leaves this skipped, and earlier writes in the same apply
        // stay in place.
        var restarted = _refresher.RefreshConnectedDrives();
        _logger.LogInformation(
            "USB storage set to {Mode} ({Changes} changes; {Restarted} connected drive(s) restarted)",
            mode.ToWire(), changed, restarted);
    }
}
