using Microsoft.Extensions.Logging;
using Belvafen.Agent.Core.Policy;

namespace Belvafen.Agent.Core.Usb;

/// <summary>
/// An enforcer that touches nothing and only says so.
/// </summary>
/// <remarks>
/// Used where the real one can't or shouldn't run: when dry run is configured, or when the process
/// isn't LocalSystem. The planned registry changes are logged, never applied.
/// </remarks>
public sealed class DryRunUsbEnforcer : IUsbEnforcer
{
    private readonly ILogger<DryRunUsbEnforcer> _logger;

    public DryRunUsbEnforcer(ILogger<DryRunUsbEnforcer> logger)
    {
        _logger = logger;
    }

    public bool IsDryRun => true;

    public void Apply(UsbMode mode)
    {
        // Uses the same change list as the real enforcer, so the log shows exactly what a real
        // apply would attempt, unchanged values included.
        var planned = string.Join(", ", RemovableStoragePolicy.ChangesFor(mode));
        _logger.LogInformation("[dry run] USB {Mode}: would {Changes} under HKLM, then restart connected USB drives",
            mode.ToWire(), planned);
    }
}
