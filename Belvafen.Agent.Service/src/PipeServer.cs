using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Core.Pictures;
using Belvafen.Agent.Core.Tasks;
using Belvafen.Agent.Core.Zingles;
using Belvafen.Agent.Service.Update;
using static Belvafen.Agent.Core.Ipc.PipeProtocol;

namespace Belvafen.Agent.Service;

/// <summary>
/// The server side of <see cref="PipeProtocol"/>: each connection carries one request line and gets
/// one reply line, answered from the service's own state.
/// </summary>
internal sealed partial class PipeServer(
    AgentStateHolder state,
    MemberCredentialSource credentials,
    TaskSync tasks,
    TodoSync todos,
    TeamChatSync chat,
    ChatFileSync files,
    PictureSync pictures,
    ZingleSync zingles,
    AgentUpdater updater,
    ForegroundInbox usage,
    ILogger<PipeServer> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (OperatingSystem.IsWindows()) AllowTrayToCheckService();
        NamedPipeServerStream? pipe = null;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                pipe ??= Create();
                await pipe.WaitForConnectionAsync(stoppingToken);
                // The next instance listens before this one is answered and closed, so the pipe
                // never goes away between two clients. Each client is answered on its own.
                NamedPipeServerStream? next = null;
                try
                {
                    next = Create();
                }
                finally
                {
                    _ = ServeAsync(pipe, stoppingToken);
                    pipe = next;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Another program holding the name, or a broken instance: try again shortly rather
                // than stop the service.
                LogPipeFailed(ex.Message);
                if (pipe is not null) await pipe.DisposeAsync();
                pipe = null;
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
        if (pipe is not null) await pipe.DisposeAsync();
    }

    /// <summary>On Windows only the signed-in (interactive) users, the system and administrators may connect.</summary>
    private NamedPipeServerStream Create()
    {
        const PipeOptions options = PipeOptions.Asynchronous;
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, options);

        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, options, 0, 0, security);
    }

    /// <summary>
    /// Lets the signed-in (interactive) users read which program this process runs, which the tray
    /// checks before it writes to the pipe; the entries already on the process are kept.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void AllowTrayToCheckService()
    {
        using var self = Process.GetCurrentProcess();
        var security = new ProcessSecurity(self.SafeHandle);
        security.AddAccessRule(new AccessRule<int>(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            ProcessQueryLimitedInformation, AccessControlType.Allow));
        security.Save(self.SafeHandle);
    }

    private const int ProcessQueryLimitedInformation = 0x1000;

    /// <summary>The process's own access list, read and written as a kernel object.</summary>
    [SupportedOSPlatform("windows")]
    private sealed class ProcessSecurity(SafeHandle process)
        : ObjectSecurity<int>(false, ResourceType.KernelObject, process, AccessControlSections.Access)
    {
        public void Save(SafeHandle process) => Persist(process);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using (pipe)
        {
            try
            {
                using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
                await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
                var request = await ReadRequestAsync(reader, ct);
                await writer.WriteLineAsync(Answer(request).AsMemory(), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                LogPipeFailed(ex.Message);
            }
        }
    }

    /// <summary>The reply line for one request; an unknown or unreadable request is not supported.</summary>
    internal string Answer(Request? request) => request?.Type switch
    {
        RequestTypes.Status => Serialize(Status()),
        RequestTypes.Enroll => Serialize(Enroll(request)),
        RequestTypes.Update => Serialize(updater.Start()),
        RequestTypes.Usage => Serialize(Usage(request)),
        RequestTypes.Tasks => Serialize(tasks.Snapshot),
        RequestTypes.Todos => Serialize(todos.Snapshot),
        RequestTypes.Picture => Serialize(pictures.Request(request.Picture)),
        RequestTypes.Chat => Serialize(chat.Focus(request.Focus)),
        RequestTypes.Files => Serialize(request.File is { } ask ? files.Ask(ask) : files.Snapshot),
        _ => Serialize(NotSupported),
    };

    private AgentStatus Status()
    {
        zingles.OnStatusAsked(DateTimeOffset.UtcNow);
        var current = state.Current;
        return current with
        {
            TasksVersion = tasks.Version,
            TodosVersion = todos.Version,
            ChatVersion = chat.Version,
            FilesVersion = files.Version,
            Picture = pictures.Status,
            Zingle = zingles.Status,
            // Issue reports wait in the outbox until this PC has an identity to send them with.
            Issues = current.DeviceId is not null,
        };
    }

    /// <summary>A credential is taken only while the agent waits for one.</summary>
    private EnrollAck Enroll(Request request)
    {
        if (!AcceptsEnrollment(state.Current.State))
            return new EnrollAck(false, "This PC is already connected to Belvafen.");
        if (string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrWhiteSpace(request.MemberId))
            return new EnrollAck(false, "Enter your work email and Member ID.");
        credentials.SubmitPending(request.Email, request.MemberId);
        return new EnrollAck(true, null);
    }

    private EnrollAck Usage(Request request)
    {
        usage.Add(request.Usage ?? [], DateTimeOffset.UtcNow);
        return new EnrollAck(true, null);
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Pipe connection failed: {Error}")]
    private partial void LogPipeFailed(string error);
}
