using Belvafen.Agent.Core;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Identity;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Core.Policy;
using Belvafen.Agent.Core.Work;

namespace Belvafen.Agent.Service;

/// <summary>
/// Estado actual del agente, base del pipe de estado (lo consulta la Control
/// App). Lo escriben las etapas del ciclo y el bucle de heartbeat; lo lee el servidor
/// del pipe. La lectura va por referencia (volatile) y la escritura por lock, así que
/// nunca se publica a medias.
/// </summary>
internal sealed class AgentStateHolder
{
    private readonly Lock _lock = new();
    private AgentStatus _status = new(
        AgentState.NotEnrolled,
        AgentInfo.Version,
        MachineInfo.Hostname,
        DeviceId: null,
        LastHeartbeatAt: null,
        Message: null);

    private AgentUpdate? _offer;

    /// <summary>Foto actual del estado (lectura sin esperar cerrojos).</summary>
    public AgentStatus Current => Volatile.Read(ref _status);

    /// <summary>Última versión ofrecida por el servidor; base de la descarga e
    /// instalación que conduce el bucle.</summary>
    public AgentUpdate? Offer
    {
        // Read under the lock so it pairs with SetUpdate's write of the offer and the status.
        get { using var _ = _lock.EnterScope(); return _offer; }
    }

    /// <summary>
    /// Actualiza el estado. `null` en el dispositivo o en el último heartbeat los deja
    /// como estaban; el mensaje y la URL de descarga se reemplazan siempre. Una baja
    /// limpia el dispositivo y el estado de consentimiento del servidor.
    /// </summary>
    public void Set(
        AgentState state,
        long? deviceId = null,
        DateTimeOffset? lastHeartbeatAt = null,
        string? message = null,
        string? downloadUrl = null,
        bool removed = false)
    {
        using var _ = _lock.EnterScope();
        var current = Current;
        // Built from the snapshot read under the lock, so two writers cannot overwrite each
        // other's fields. Readers only swap in the whole new record, never a partial one.
        Volatile.Write(
            ref _status,
            current with
            {
                State = state,
                DeviceId = deviceId ?? (state == AgentState.NotEnrolled || removed ? null : current.DeviceId),
                LastHeartbeatAt = lastHeartbeatAt ?? current.LastHeartbeatAt,
                Message = message,
                DownloadUrl = downloadUrl,
                Removed = removed && state == AgentState.Rejected,
                ServerConsentState = removed ? null : current.ServerConsentState,
            });
    }

    /// <summary>Empresa y persona a cargo tal como figuran en el backend, las muestra
    /// el lado del empleado para que reconozca con quién está vinculado.</summary>
    public void SetServerInfo(string? companyName, string? ownerName, string? consentState)
    {
        using var _ = _lock.EnterScope();
        var current = Current;
        Volatile.Write(
            ref _status,
            current with
            {
                CompanyName = Clean(companyName) ?? current.CompanyName,
                OwnerName = Clean(ownerName) ?? current.OwnerName,
                ServerConsentState = Clean(consentState) ?? current.ServerConsentState,
            });
    }

    /// <summary>Borde de turno y la reanudación para el menú de bandeja.</summary>
    public void SetWorkDay(WorkDayMoved? moved, WorkDayCarry? carry)
    {
        using var _ = _lock.EnterScope();
        Volatile.Write(ref _status, Current with { DayMoved = moved, DayCarry = carry });
    }

    /// <summary>Política de trabajo vigente (ventanas, tolerancia, excepciones) para
    /// la vista.</summary>
    public void SetWorkRules(WorkRules? rules)
    {
        using var _ = _lock.EnterScope();
        Volatile.Write(ref _status, Current with { WorkRules = rules });
    }

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Deja la versión ofrecida a la vista. Las etapas de la descarga las
    /// sobrescriben después con su progreso.</summary>
    public void SetUpdate(AgentUpdate? update)
    {
        using var _ = _lock.EnterScope();
        // The offer is stored under the same lock as the status, so the Offer getter never returns
        // a version the view does not show yet.
        _offer = update;
        var current = Current;
        // Re-offering the version already shown keeps the download progress. A new version, or a
        // null offer, resets stage and message.
        var sameOffer = update is not null && update.Version == current.UpdateVersion;
        Volatile.Write(
            ref _status,
            current with
            {
                UpdateVersion = update?.Version,
                UpdateNotes = update?.Notes,
                UpdateInstallable = update is not null && !string.IsNullOrWhiteSpace(update.DownloadUrl) && !string.IsNullOrWhiteSpace(update.Sha256),
                UpdateStage = sameOffer ? current.UpdateStage : null,
                UpdateMessage = sameOffer ? current.UpdateMessage : null,
            });
    }

    /// <summary>Progreso de la actualización para la vista.</summary>
    public void SetUpdateStage(string? stage, string? message = null)
    {
        using var _ = _lock.EnterScope();
        // Both fields are replaced together. Omitting the message clears the previous one.
        Volatile.Write(ref _status, Current with { UpdateStage = stage, UpdateMessage = message });
    }

    /// <summary>
    /// Publica la versión de política vigente junto con el modo USB, los
    /// permisos y el resumen de qué mira el agente, con la versión del aviso que le
    /// corresponde.
    /// </summary>
    public void SetPolicy(AgentPolicy? policy)
    {
        using var _ = _lock.EnterScope();
        var current = Current;
        // Computed even for a null policy, because the notice version is derived from it in both
        // cases. Only Monitoring itself is blanked when the policy is null.
        var monitoring = MonitoringScope.From(policy);
        Volatile.Write(
            ref _status,
            current with
            {
                PolicyVersion = policy?.Version,
                UsbMode = policy?.Usb.Mode.ToWire(),
                Entitlements = policy?.Entitlements,
                Monitoring = policy is null ? null : monitoring,
                NoticeVersion = ConsentNotice.VersionFor(monitoring),
                CompanyName = Clean(policy?.CompanyName) ?? current.CompanyName,
                OwnerName = Clean(policy?.OwnerName) ?? current.OwnerName,
            });
    }
}
