using System.Text;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Identity;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Core.Messages;
using Belvafen.Agent.Core.Policy;

namespace Belvafen.Agent.Tests;

public class CoreRulesTests
{
    [Theory]
    [InlineData("ZM-4K7M-2QXP", "ZM-4K7M-2QXP")]
    [InlineData("zm 4k7m 2qxp", "ZM-4K7M-2QXP")]
    [InlineData("4K7M2QXP", "ZM-4K7M-2QXP")]
    [InlineData("hello@example.com", null)]
    [InlineData("ZM-4K7", null)]
    public void MemberIdIsCleanedToItsCanonicalForm(string typed, string? expected) =>
        Assert.Equal(expected, MemberIdInput.Normalize(typed));

    [Fact]
    public void ValidateSaysWhichBoxIsWrongAndCleansBoth()
    {
        Assert.Contains("work email", MemberIdInput.Validate(" ", "ZM-4K7M-2QXP").Error);
        Assert.Contains("email address", MemberIdInput.Validate("ZM-4K7M-2QXP", "ZM-4K7M-2QXP").Error);
        var (email, id, error) = MemberIdInput.Validate(" Ana@Example.COM ", "zm-4k7m-2qxp");
        Assert.Null(error);
        Assert.Equal(("ana@example.com", "ZM-4K7M-2QXP"), (email, id));
    }

    [Fact]
    public void PipeRequestRoundTripsWithSnakeCaseFields()
    {
        var request = new PipeProtocol.Request(PipeProtocol.RequestTypes.Usage,
            Usage: [new ForegroundReport("chrome", "example.com", 3, 30)],
            Picture: new PictureChoice("photo", Jpeg: "AAAA"));
        var line = PipeProtocol.Serialize(request);
        Assert.Contains("\"type\":\"usage\"", line);
        var back = PipeProtocol.DeserializeRequest(line)!;
        Assert.Equal("example.com", back.Usage![0].Domain);
        Assert.Equal("AAAA", back.Picture!.Jpeg);
    }

    [Theory]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("null")]
    public async Task UnreadableRequestLinesReadAsNoRequest(string line)
    {
        using var reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(line + "\n")));
        Assert.Null(await PipeProtocol.ReadRequestAsync(reader, CancellationToken.None));
    }

    [Fact]
    public async Task OversizedRequestLineIsRefused()
    {
        var line = "{\"type\":\"status\",\"email\":\"" + new string('a', PipeProtocol.MaxRequestChars) + "\"}\n";
        using var reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(line)));
        Assert.Null(await PipeProtocol.ReadRequestAsync(reader, CancellationToken.None));
    }

    [Fact]
    public void AgentStateCrossesThePipeByName()
    {
        var status = new AgentStatus(AgentState.Rejected, "1.0", "pc", null, null, "removed", Removed: true);
        var line = PipeProtocol.Serialize(status);
        Assert.Contains("\"state\":\"Rejected\"", line);
        Assert.Equal(AgentState.Rejected, PipeProtocol.DeserializeStatus(line)!.State);
    }

    [Theory]
    [InlineData(AgentState.NotEnrolled, true)]
    [InlineData(AgentState.Rejected, true)]
    [InlineData(AgentState.Enrolling, false)]
    [InlineData(AgentState.Connected, false)]
    [InlineData(AgentState.Offline, false)]
    public void EnrollmentIsTakenOnlyWhileNotEnrolledOrRefused(AgentState state, bool accepts) =>
        Assert.Equal(accepts, PipeProtocol.AcceptsEnrollment(state));

    [Fact]
    public void IdentityIsSavedLoadedAndDeleted()
    {
        var dir = TempDir();
        var store = new IdentityStore(dir);
        Assert.Null(store.Load());
        store.Save(new DeviceIdentity(42, "token-1"));
        Assert.Equal(new DeviceIdentity(42, "token-1"), new IdentityStore(dir).Load());
        store.Delete();
        Assert.Null(store.Load());

        File.WriteAllText(Path.Combine(dir, "identity.json"), "{\"device_id\":0,\"device_token\":\"\"}");
        Assert.Null(store.Load());
        File.WriteAllText(Path.Combine(dir, "identity.json"), "{ broken");
        Assert.Null(store.Load());
    }

    [Fact]
    public void RemovalMarkKeepsTheCompany()
    {
        var marker = new RemovalMarker(TempDir());
        Assert.Null(marker.Load());
        marker.Save(new RemovalRecord("Acme", DateTimeOffset.UnixEpoch));
        Assert.Equal("Acme", marker.Load()!.CompanyName);
    }

    [Fact]
    public void WidgetFolderUseWithOneArgumentRunsInTheFolder()
    {
        IWidgetFolder folder = new LocalWidgetFolder("/x");
        Assert.Equal("/x/a", folder.Use(dir => dir + "/a"));
    }

    [Fact]
    public void FilesLockedForAMomentAreNotSavedOver()
    {
        var dir = TempDir();
        string[] names = ["notifications.json", "messages-outbox.json", "shared-files.json"];
        foreach (var name in names) File.WriteAllText(Path.Combine(dir, name), "[]");
        var locks = names.Select(n => new FileStream(Path.Combine(dir, n), FileMode.Open, FileAccess.Read, FileShare.None)).ToList();
        try
        {
            Assert.Equal(0, new NotificationWriter(dir).MergeChat([new AgentMessage(1, "Hi", "Hello", "info", DateTimeOffset.UnixEpoch)]));
            new MessageOutbox(dir).Append("Hello");
            new Core.Chat.SharedFileStore(dir).Add(new Core.Chat.SharedEntry("f1", "a.txt", 1, "a.txt", DateTime.UnixEpoch, "conv:1", DateTimeOffset.UnixEpoch));
        }
        finally { locks.ForEach(l => l.Dispose()); }
        Assert.All(names, n => Assert.Equal("[]", File.ReadAllText(Path.Combine(dir, n))));
    }

    [Fact]
    public void ReleasedPolicyIsWellFormedAndMonitorsNothing()
    {
        Assert.True(AgentPolicy.Released.IsWellFormed);
        Assert.False(AgentPolicy.Released.Web!.Enabled);
        Assert.False(AgentPolicy.Released.DataTransfer!.Enabled);
    }

    internal static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "belvafen-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
