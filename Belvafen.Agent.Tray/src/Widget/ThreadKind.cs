namespace Belvafen.Agent.Tray.Widget;

/// <summary>
/// What kind of card a thread renders.
/// <c>Day</c> is a day divider; <c>Text</c> is a typed message; <c>Sys</c> is a system note;
/// <c>Task</c> is a task.
/// </summary>
public enum ThreadKind { Day, Text, Sys, Task }
