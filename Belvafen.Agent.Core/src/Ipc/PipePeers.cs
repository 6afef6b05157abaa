using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace Belvafen.Agent.Core.Ipc;

/// <summary>
/// Checks who is at the other end of the agent's pipe before anything is written to it, so a
/// program that took the pipe's name first is never told a member's key or picture.
/// </summary>
public static partial class PipePeers
{
    /// <summary>
    /// On Windows: the pipe's server process runs the program from <paramref name="baseDirectory"/>,
    /// the folder the agent and the tray are installed in. On Linux, where the pipe is a socket:
    /// the server runs as root or as this same user. Anything else, or a peer that can't be
    /// identified, is not trusted.
    /// </summary>
    public static bool IsTrustedService(NamedPipeClientStream pipe, string baseDirectory)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                return GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var pid)
                    && ImagePath(pid) is { } image
                    && string.Equals(Path.GetFullPath(Path.GetDirectoryName(image)!).TrimEnd('\\'),
                        Path.GetFullPath(baseDirectory).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            }

            if (OperatingSystem.IsLinux())
            {
                var cred = new UCred();
                var size = Marshal.SizeOf<UCred>();
                return getsockopt((int)pipe.SafePipeHandle.DangerousGetHandle(), SolSocket, SoPeerCred, ref cred, ref size) == 0
                    && (cred.Uid == 0 || cred.Uid == geteuid());
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ObjectDisposedException
            or UnauthorizedAccessException or ArgumentException or DllNotFoundException or EntryPointNotFoundException)
        {
        }

        return false;
    }

    private static string? ImagePath(uint pid)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process == IntPtr.Zero) return null;
        try
        {
            var buffer = new char[1024];
            var length = buffer.Length;
            return QueryFullProcessImageNameW(process, 0, buffer, ref length) ? new string(buffer, 0, length) : null;
        }
        finally
        {
            CloseHandle(process);
        }
    }

    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const int SolSocket = 1;
    private const int SoPeerCred = 17;

    [StructLayout(LayoutKind.Sequential)]
    private struct UCred
    {
        public int Pid;
        public uint Uid;
        public uint Gid;
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint processId);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial IntPtr OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint processId);

    [LibraryImport("kernel32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool QueryFullProcessImageNameW(IntPtr process, uint flags, [Out] char[] name, ref int size);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseHandle(IntPtr handle);

    [LibraryImport("libc", SetLastError = true)]
    private static partial int getsockopt(int socket, int level, int option, ref UCred value, ref int size);

    [LibraryImport("libc")]
    private static partial uint geteuid();
}
