namespace Belvafen.Agent.Core.Chat;

/// <summary>
/// The rule for changing or deleting what you sent, in one place. The backend enforces it (403), the
/// client grays the menu with it - and a server and a client that disagree about it is a 403 out of a
/// menu item that was enabled a second ago.
/// <para>
/// Fifteen minutes, by contract: the backend's <c>EDIT_WINDOW = timedelta(minutes=15)</c>.
/// </para>
/// </summary>
public static class ChatEdits
{
    /// <summary>Only your own saved messages that are not deleted, not system messages and not tied to
    /// a task can be changed, and only inside the window.</summary>
    public static bool CanChange(TeamMessage message, bool mine, DateTimeOffset now)
        => mine && message.Id > 0 && !message.Deleted && !message.System && !message.TaskId.HasValue
            && message.At != default && now - message.At < Window && now - message.At > -Window;

    /// <summary>The time left to change a message. Zero at the line, never negative.</summary>
    public static TimeSpan Left(TeamMessage message, DateTimeOffset now)
    {
        // A stamp in the future gives more than 15 minutes left here, even though CanChange
        // already refuses a stamp 15 minutes or more ahead.
        var left = message.At + Window - now;
        // The clamp makes an expired message show zero, so callers can test for zero without also
        // checking for a negative.
        return left > TimeSpan.Zero ? left : TimeSpan.Zero;
    }

    /// <summary>
    /// The rule, and its single definition: the service's <c>EDIT_WINDOW = timedelta(minutes=15)</c>.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(15);

    /// <summary>The wording a read message takes in place of its text - one constant, not three, so the
    /// display and every consumer that tests for a deleted message cannot drift apart.</summary>
    public const string DeletedText = "This message was deleted";

    /// <summary>What the user is told once the window has passed.</summary>
    public const string TooLate = "You can change a message for 15 minutes after sending it.";
}
