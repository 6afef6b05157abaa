using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Belvafen.Agent.Core;

/// <summary>Fixed facts about this build of the agent.</summary>
public static class AgentInfo {
	/// <summary>The agent's version, from the assembly's informational version without a build suffix</summary>
	public static string Version { get; } =
		(typeof(AgentInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0").Split('+')[0];

	/// <summary>The data folder when the settings name none; environment variables are expanded by the reader</summary>
	public const string DefaultDataDirectory = @"%ProgramData%\Belvafen\Agent";

	/// <summary>The HKLM subkey that holds the machine's settings</summary>
	public static string RegistryKeyPath { get; } = @"SOFTWARE\" + AgentInstance.Suffixed("Belvafen", ".");
}

/// <summary>Names that must differ when a second agent (a pilot or a test) runs beside the first one.</summary>
public static class AgentInstance {
	/// <summary>The instance name from the BELVAFEN_INSTANCE environment variable, or null for the one normal agent</summary>
	public static string? Name { get; } = Environment.GetEnvironmentVariable("BELVAFEN_INSTANCE") is { Length: > 0 } name ? name.Trim() : null;

	/// <summary>The base name alone, or "base" + separator + instance name for a second agent</summary>
	public static string Suffixed(string baseName, string separator) =>
		Name is null ? baseName : baseName + separator + Name;
}

/// <summary>What the agent reports about the machine it runs on.</summary>
public static class MachineInfo {
	/// <summary>The machine's host name</summary>
	public static string Hostname => Environment.MachineName;

	/// <summary>The operating system's description, such as "Microsoft Windows 10.0.22631"</summary>
	public static string OsVersion => RuntimeInformation.OSDescription;

	/// <summary>
	/// A stable id of this installation of the operating system: Windows' MachineGuid, else the
	/// systemd machine id, else the host name; a second agent's instance name is added, so it enrolls
	/// as a PC of its own.
	/// </summary>
	public static string MachineId { get; } = AgentInstance.Suffixed(ReadMachineId() ?? Environment.MachineName, "-");

	private static string? ReadMachineId() {
		try {
			if (OperatingSystem.IsWindows()) {
				using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
					.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
				return key?.GetValue("MachineGuid") as string;
			}
			return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) {
			return null;
		}
	}
}
