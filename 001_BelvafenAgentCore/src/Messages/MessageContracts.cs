namespace Belvafen.Agent.Core.Messages;

public interface IMemberNotifier
{
    /// <summary>
    /// The at parameter is optional and defaults to null.
    /// </summary>
    void Notify(string title, string body, string severity, DateTimeOffset? at = null);
}

public interface IWidgetFolder
{
    /// <summary>
    /// The folder path is passed to op. When no folder applies, the caller's whenNobody value is
    /// returned.
    /// </summary>
    T Use<T>(Func<string, T> op, T whenNobody);
}
