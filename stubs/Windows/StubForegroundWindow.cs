// Stand-in for the Windows foreground window (GetForegroundWindow + GetWindowThreadProcessId): foreground.txt holds the process name of the app in front.
using Belvafen.Agent.Core.Features.Web;

namespace Belvafen.Stub.Windows;

/// <summary>The app "in front" is the first line of <c>foreground.txt</c> (e.g. "chrome"); none when the file is absent.</summary>
public sealed class StubForegroundWindowSource(string folder) : IForegroundWindowSource
{
    public ForegroundSample Sample() => new(StubFiles.FirstLine(folder, "foreground.txt"));
}
