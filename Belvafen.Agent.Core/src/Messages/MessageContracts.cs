/*
 * One notification contract; its time argument is optional and defaults to null.
 */
namespace Belvafen.Agent.Core.Messages;

public interface IMemberNotifier
{
    void Notify(string title, string body, string severity, DateTimeOffset? at = null);
}

