using System.Security.Principal;

namespace Belvafen.Agent.Core.Chat;

/// <summary>
///     <see cref="IUserFiles" /> zonder impersonatie: voor een proces dat zelf al
///     als de gebruiker draait en dus gewone gebruikersrechten op de eigen
///     gegevensmap heeft.
/// </summary>
public sealed class LocalUserFiles(string? sid = null) : IUserFiles
{
    /// <summary>
    /// whenNobody is never used here, because the process itself already acts as the user.
    /// </summary>
    public T AsUser<T>(Func<T> op, T whenNobody) => op();

    /// <summary>De opgegeven SID, anders die van het proces (buiten Windows: de gebruikersnaam).</summary>
    public string? CurrentUser() => sid ?? (OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().User?.Value : Environment.UserName);
}
