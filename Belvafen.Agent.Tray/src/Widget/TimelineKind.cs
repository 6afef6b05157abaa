namespace Belvafen.Agent.Tray.Widget;
