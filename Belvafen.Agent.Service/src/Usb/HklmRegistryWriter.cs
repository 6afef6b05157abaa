/*
 * Reads, writes and deletes DWORD values under HKEY_LOCAL_MACHINE, with every call opening the
 * 64-bit registry view.
 */
using Microsoft.Win32;
using Belvafen.Agent.Core.Usb;

namespace Belvafen.Agent.Service.Usb;

/// <summary>
/// The real <see cref="IRegistryWriter"/>, against the 64-bit view of
/// HKEY_LOCAL_MACHINE.
/// </summary>
internal sealed class HklmRegistryWriter: IRegistryWriter
{
    private static RegistryKey Hklm() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    public int? ReadDword(string keyPath, string valueName)
    {
        using RegistryKey? key = Hklm().OpenSubKey(keyPath);
        // A missing key, a missing value or a value stored as anything other than a DWORD all
        // return null.
        return key?.GetValue(valueName) is int value ? value : null;
    }

    public void SetDword(string keyPath, string valueName, int value)
    {
        using RegistryKey key = Hklm().CreateSubKey(keyPath, writable: true)!;
        // CreateSubKey also creates any missing keys along the path before the value is written.
        key.SetValue(valueName, value, RegistryValueKind.DWord);
    }

    public void DeleteValue(string keyPath, string valueName)
    {
        using RegistryKey? key = Hklm().OpenSubKey(keyPath, writable: true);
        // A missing key or value is ignored, so deleting twice does nothing.
        key?.DeleteValue(valueName, throwOnMissingValue: false);
    }
}
