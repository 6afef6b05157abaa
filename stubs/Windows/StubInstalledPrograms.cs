// Stand-in for the Windows installed-programs list (the registry's Uninstall keys): installed.txt holds one program per line, "Name|Publisher|Version".
using Belvafen.Agent.Core.Features.RemoteSoftware;

namespace Belvafen.Stub.Windows;

/// <summary>Each line of <c>installed.txt</c> is one program, "Name|Publisher|Version"; publisher and version may be left out.</summary>
public sealed class StubInstalledSoftwareSource(string folder) : IInstalledSoftwareSource
{
    public IReadOnlyList<InstalledProduct> GetInstalled() =>
    [
        .. StubFiles.Lines(folder, "installed.txt")
            .Select(line => line.Split('|'))
            .Select(f => new InstalledProduct(f[0].Trim(), StubFiles.Field(f, 1), StubFiles.Field(f, 2))),
    ];
}
