using Microsoft.Win32;
using Belvafen.Agent.Core;

namespace Belvafen.Agent.Service;

/// <summary>
/// Reads the Service's machine-wide settings out of the registry key the installer
/// writes: <c>MemberEmail</c>, <c>MemberId</c> and <c>BackendBaseUrl</c>, under
/// <c>AgentInfo.RegistryKeyPath</c>.
/// </summary>
/// <remarks>
/// The registry is a fallback UNDER configuration, not a peer of it: <see cref="AgentOptions"/>
/// already supplies <c>Agent:BackendBaseUrl</c>/<c>Agent:MemberEmail</c>/<c>Agent:MemberId</c>
/// from the other configuration sources. So this only ever contributes a value that is
/// actually present, and reads as nothing when the key or a value is absent rather than
/// failing: a machine without an installed registry must keep working.
/// </remarks>
internal static class MachineSettings
{
    /// <summary>The configured member email.</summary>
    public const string MemberEmailValue = "MemberEmail";

    /// <summary>The configured member id.</summary>
    public const string MemberIdValue = "MemberId";

    /// <summary>The configured backend base URL.</summary>
    public const string BackendBaseUrlValue = "BackendBaseUrl";

    /// <summary>
    /// The registry-borne configuration overrides, in the shape the host builder's
    /// configuration sources already use (<c>Agent:*</c>), so <see cref="AgentOptions"/>
    /// reads them on the same path as every other source. Only values actually configured
    /// are included: an absent one contributes nothing, so it can never shadow another
    /// source with an empty string (which would turn an unset <c>BackendBaseUrl</c> from
    /// "not configured" into "configured as empty").
    /// </summary>
    public static Dictionary<string, string?> ReadConfigOverrides()
    {
        // Only the base URL is mapped here; the member values are read separately by
        // MemberCredentialSource so they can be deleted once tried.
        var overrides = new Dictionary<string, string?>();

        var baseUrl = ReadString(BackendBaseUrlValue);
        // Whitespace-only counts as absent, so a blank registry value never overrides another
        // configuration source.
        if (!string.IsNullOrWhiteSpace(baseUrl))
        {
            overrides["Agent:BackendBaseUrl"] = baseUrl.Trim();
        }

        return overrides;
    }

    /// <summary>
    /// The raw string value for <paramref name="name"/> under the agent's machine-wide
    /// key, or null when the key or the value is absent, or when the value is not a
    /// string.
    /// </summary>
    public static string? ReadString(string name)
    {
        using RegistryKey? key = OpenKey(writable: false);

        // A non-string value, such as a DWORD, reads as null rather than being converted.
        return key?.GetValue(name) as string;
    }

    /// <summary>
    /// Removes a value under the agent's machine-wide key, if present. Used to consume a
    /// member credential once it has been tried, so it is not read again on next start.
    /// </summary>
    /// <returns>
    /// Whether a value actually did live under the key and was removed — false when the
    /// key or the value was already absent. An attempt that is refused rather than
    /// missing — this account not having write access, or an I/O failure — also
    /// reads as false.
    /// </returns>
    public static bool TryDeleteValue(string name)
    {
        try
        {
            using var key = OpenKey(writable: true);

            // Checking first lets the return value tell "removed" apart from "nothing there"; a
            // null key also lands here as false.
            if (key?.GetValue(name) is null)
            {
                return false;
            }

            // throwOnMissingValue is false because the value may vanish between the check and the
            // delete.
            key.DeleteValue(name, throwOnMissingValue: false);

            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Registry64 pins the 64-bit view, so the same key is read whether the process runs as 32- or
    /// 64-bit. Off Windows there is no registry, so the key reads as absent.
    /// </summary>
    private static RegistryKey? OpenKey(bool writable) => OperatingSystem.IsWindows()
        ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            .OpenSubKey(AgentInfo.RegistryKeyPath, writable)
        : null;
}
