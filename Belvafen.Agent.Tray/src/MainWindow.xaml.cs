namespace Belvafen.Agent.Tray;

/// <summary>
/// Renaming or reordering members here changes the meaning of any value stored or compared by
/// number.
/// </summary>
public enum Tab { Home, Chat, Tasks, Me }

/// <summary>Transient screens layered over the app.</summary>
public enum Sheet
{
    None, Break, Out, Ask, Cant, Note, NewTask, Photo,
    Feedback, Issue,
    Leave,
}

/// <summary>A secondary screen pushed over the stage.</summary>
public enum Push
{
    None, Time, Privacy, Settings, Notifications, Help,
    SharedFiles,
}

public enum Stage { NotRunning, Connect, Consent, Welcome, Removed, App }

public enum TaskChip { All, Today, Upcoming, Done }

/// <summary>The filter chips above the chat list.</summary>
public enum ChatChip { All, Unread, Groups }

/// <summary>How good or bad a status reads.</summary>
public enum StatusTone { Ok, Warn, Bad }

/// <summary>Which floating picker is open over the Tasks screen (at most one).</summary>
public enum TaskPop { None, Calendar, Status }
