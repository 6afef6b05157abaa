namespace Belvafen.Agent.Tray.Widget;

/// <summary>Which screen the widget shows.</summary>
public enum WidgetScreen { None, Connect, Consent, Main }

/// <summary>Why the widget opened on its own.</summary>
public enum AutoOpenReason { None, Connect, Consent, StartDay }
