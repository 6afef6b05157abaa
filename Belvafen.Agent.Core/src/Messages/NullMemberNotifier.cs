namespace Belvafen.Agent.Core.Messages;

/// <summary>
/// Notifier that discards messages. Default for the headless Service.
/// </summary>
public sealed class NullMemberNotifier : IMemberNotifier
{
    /// <inheritdoc />
    public void Notify(string title, string body, string severity, DateTimeOffset? at = null)
    {
    }
}
