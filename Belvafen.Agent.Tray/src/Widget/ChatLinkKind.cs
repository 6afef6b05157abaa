namespace Belvafen.Agent.Tray.Widget;

/// <summary>How a piece of a chat message should be opened.</summary>
public enum ChatLinkKind { Text, Url, Email, Phone }
