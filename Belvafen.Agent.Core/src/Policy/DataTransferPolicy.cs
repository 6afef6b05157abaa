using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belvafen.Agent.Core.Policy;

/// <summary>데이터 이동 통제 정책.</summary>
public sealed record DataTransferPolicy(bool Enabled, long UsbWarnBytes, long LanWarnBytes, long EmailWarnBytes,
    bool IncludeDetails, bool UsbLockdown = false, long? WebUploadWarnBytes = null);
