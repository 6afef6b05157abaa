using Belvafen.Agent.Core.Policy;

namespace Belvafen.Agent.Core.Features.DataTransfer;

/// <summary>
/// Layers a delivered <c>data_transfer</c> policy block over the bound defaults: the fixed
/// enabled switch plus the transfer keys. Timing (poll/flush cadences) and the detail-name cap
/// stay configured — a policy block carries policy, not plumbing.
/// </summary>
public static class DataTransferPolicyMap
{
    public static DataTransferOptions FromPolicy(DataTransferOptions defaults, DataTransferPolicy? block)
    {
        if (block is null)
        {
            // With no policy block, the bound options are returned as the same instance and not
            // copied.
            return defaults;
        }
        // Timing values and the name cap always come from the bound defaults; every other setting
        // comes from the policy block.
        return new DataTransferOptions
        {
            Enabled = block.Enabled,
            FlushSeconds = defaults.FlushSeconds,
            DrivePollSeconds = defaults.DrivePollSeconds,
            EmailPollSeconds = defaults.EmailPollSeconds,
            UsbWarnBytes = block.UsbWarnBytes,
            LanWarnBytes = block.LanWarnBytes,
            EmailWarnBytes = block.EmailWarnBytes,
            IncludeDetails = block.IncludeDetails,
            UsbLockdownOverLimit = block.UsbLockdown,
            MaxDetailNames = defaults.MaxDetailNames
        };
    }
}
