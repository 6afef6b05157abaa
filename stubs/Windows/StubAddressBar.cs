// Stand-in for the foreground browser's address bar (read on Windows from the browser window): address.txt holds the URL shown.
using Belvafen.Agent.Core.Features.Web;

namespace Belvafen.Stub.Windows;

/// <summary>The address bar's text is the first line of <c>address.txt</c> (e.g. "https://news.example.com/a").</summary>
public sealed class StubActiveTabSource(string folder) : IActiveTabSource
{
    public string ReadAddressText() => StubFiles.FirstLine(folder, "address.txt");
}
