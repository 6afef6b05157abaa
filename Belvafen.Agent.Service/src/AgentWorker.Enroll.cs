using System.Net;
using Belvafen.Agent.Core;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Identity;
using Belvafen.Agent.Core.Ipc;

namespace Belvafen.Agent.Service;

internal sealed partial class AgentWorker
{
    /// <summary>
    /// Tries the member credential there is, if any. On success the identity is saved and
    /// returned; a refused credential is consumed and the state says why; an unreachable backend
    /// leaves the credential for the next try.
    /// </summary>
    private async Task<DeviceIdentity?> EnrollAsync(CancellationToken ct)
    {
        if (keySource.Current() is not { } credential)
        {
            return null;
        }

        state.Set(AgentState.Enrolling);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(EnrollTimeout);
        try
        {
            var response = await backend.EnrollAsync(new EnrollRequest(
                credential.Email, credential.MemberId, MachineInfo.MachineId,
                MachineInfo.Hostname, MachineInfo.OsVersion, AgentInfo.Version), timeout.Token);
            var identity = new DeviceIdentity(response.DeviceId, response.DeviceToken);
            identityStore.Save(identity);
            keySource.Consume(credential);
            state.Set(AgentState.Connected, deviceId: identity.DeviceId);
            LogEnrolled(identity.DeviceId, response.ReEnrolled);
            return identity;
        }
        catch (EnrollmentRejectedException ex)
        {
            keySource.Consume(credential);
            state.Set(AgentState.Rejected, message: EnrollmentMessages.ForRefusal(ex.Field, ex.Message));
            LogEnrollmentRejected(ex.Message);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            var busy = ex is HttpRequestException { StatusCode: HttpStatusCode.ServiceUnavailable or HttpStatusCode.TooManyRequests };
            state.Set(AgentState.NotEnrolled, message: busy ? EnrollmentMessages.ServerBusy : EnrollmentMessages.Unreachable);
            LogBackendUnreachable(ex.Message);
        }
        return null;
    }
}
