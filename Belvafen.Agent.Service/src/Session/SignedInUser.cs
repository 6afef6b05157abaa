using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Messages;
using Belvafen.Agent.Core.Usb;

namespace Belvafen.Agent.Service.Session;

/// <summary>
/// The member signed in at this PC's console, as the service (LocalSystem) reaches them: their
/// token, their folders, and programs started in their session.
/// </summary>
internal static partial class SignedInUser
{
    private static readonly Guid LocalAppDataId = new("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");

    /// <summary>Whether the service runs as LocalSystem and so must act for the signed-in user.</summary>
    [SupportedOSPlatformGuard("windows")]
    public static bool ServiceIsSystem { get; } = OperatingSystem.IsWindows() && UsbEnforcerSelector.IsRunningAsSystem();

    /// <summary>
    /// Runs <paramref name="op"/> impersonating the console user, with that user's token; returns
    /// <paramref name="whenNobody"/> when nobody is signed in.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static T Run<T>(Func<WindowsIdentity, T> op, T whenNobody)
    {
        var session = WTSGetActiveConsoleSessionId();
        if (session == uint.MaxValue || !WTSQueryUserToken(session, out var token)) return whenNobody;
        using var handle = new SafeAccessTokenHandle(token);
        using var identity = new WindowsIdentity(token);
        return WindowsIdentity.RunImpersonated(handle, () => op(identity));
    }

    /// <summary>The user's %LOCALAPPDATA%, as the shell reports it for their token.</summary>
    [SupportedOSPlatform("windows")]
    public static string? LocalAppData(WindowsIdentity user)
    {
        var id = LocalAppDataId;
        var hr = SHGetKnownFolderPath(ref id, 0, user.Token, out var path);
        try
        {
            return hr == 0 ? Marshal.PtrToStringUni(path) : null;
        }
        finally
        {
            Marshal.FreeCoTaskMem(path);
        }
    }

    /// <summary>Starts <paramref name="exe"/> in the user's session, as the user; false when it can't.</summary>
    [SupportedOSPlatform("windows")]
    public static bool Start(WindowsIdentity user, string exe)
    {
        var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = @"winsta0\default" };
        // The user's own environment (their TEMP, APPDATA and profile), not the service's.
        if (!CreateEnvironmentBlock(out var environment, user.Token, false)) return false;
        var created = CreateProcessAsUserW(user.Token, exe, null, 0, 0, false, CreateUnicodeEnvironment, environment,
            Path.GetDirectoryName(exe), ref startup, out var info);
        DestroyEnvironmentBlock(environment);
        if (!created) return false;
        CloseHandle(info.Process);
        CloseHandle(info.Thread);
        return true;
    }

    private const uint CreateUnicodeEnvironment = 0x400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public nint Reserved3, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public nint Process, Thread;
        public int ProcessId, ThreadId;
    }

    [LibraryImport("kernel32.dll")]
    private static partial uint WTSGetActiveConsoleSessionId();

    [LibraryImport("wtsapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool WTSQueryUserToken(uint sessionId, out nint token);

    [LibraryImport("shell32.dll")]
    private static partial int SHGetKnownFolderPath(ref Guid folderId, uint flags, nint token, out nint path);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUserW(nint token, string application, string? commandLine, nint processAttributes,
        nint threadAttributes, bool inheritHandles, uint flags, nint environment, string? directory,
        ref StartupInfo startup, out ProcessInformation info);

    [LibraryImport("userenv.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CreateEnvironmentBlock(out nint environment, nint token, [MarshalAs(UnmanagedType.Bool)] bool inherit);

    [LibraryImport("userenv.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DestroyEnvironmentBlock(nint environment);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseHandle(nint handle);
}

/// <summary>
/// The signed-in user's widget folder, used as that user. A host that is not LocalSystem uses the
/// current account's folder.
/// </summary>
internal sealed class SignedInUserWidgetFolder : IWidgetFolder
{
    private readonly LocalWidgetFolder _own = new();

    public T Use<T>(Func<string, T> op, T whenNobody = default!) => SignedInUser.ServiceIsSystem
        ? SignedInUser.Run(user => OperatingSystem.IsWindows() && SignedInUser.LocalAppData(user) is { } appData
            ? op(Path.Combine(appData, LocalWidgetFolder.WidgetFolderName))
            : whenNobody, whenNobody)
        : _own.Use(op, whenNobody);
}

/// <summary>
/// File access as the signed-in user, so the service never reads or writes a file the member
/// couldn't. A host that is not LocalSystem already runs as its user.
/// </summary>
internal sealed class SignedInUserFiles : IUserFiles
{
    private readonly LocalUserFiles _own = new();

    public T AsUser<T>(Func<T> op, T whenNobody) =>
        SignedInUser.ServiceIsSystem ? SignedInUser.Run(_ => op(), whenNobody) : _own.AsUser(op, whenNobody);

    public string? CurrentUser() =>
        SignedInUser.ServiceIsSystem ? SignedInUser.Run(user => OperatingSystem.IsWindows() ? user.User?.Value : null, null) : _own.CurrentUser();
}
