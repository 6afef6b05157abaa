/*
 * Declares the IUserFiles contract and two outcome enums, each with Done at zero as its default.
 */
namespace Belvafen.Agent.Core.Chat;

public interface IUserFiles
{
    /// <summary>
    /// The caller passes a fallback of the same type as the operation's result.
    /// </summary>
    T AsUser<T>(Func<T> op, T whenNobody);
    string? CurrentUser();
}

public enum PushOutcome
{
    Done = 0,
    ReceiverGone = 1,
    Refused = 2,
}

public enum RelayFetchOutcome
{
    Done = 0,
    Offline = 1,
    Gone = 2,
    TicketStale = 3,
    Refused = 4,
}
