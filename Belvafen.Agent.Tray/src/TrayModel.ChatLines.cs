using System.IO;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Messages;
using Belvafen.Agent.Core.Tasks;
using Belvafen.Agent.Tray.Widget;

namespace Belvafen.Agent.Tray;

public sealed partial class TrayModel : IDisposable
{
    internal void UseFilesForTests(string widgetDir, Func<FileAsk, Task<ChatFilesReply>>? pipe = null, ChatFilesReply? files = null, IShellMedia? media = null, string? sharedRoot = null)
    {
        // Everything a test drives - outbox, settings, file operations, work
        // files - moves to the test's own directory, never the developer's profile.
        _widgetDir = widgetDir; // the directory the settings store reads
        _outbox = new MessageOutbox(widgetDir);
        // A null argument keeps the current pipe or media.
        if (pipe is not null) _filesPipe = pipe;
        if (media is not null) _media = media;
        // Without a shared root, it goes under the test directory too.
        _sharedRoot = sharedRoot ?? Path.Combine(widgetDir, "programdata-shared");
        _settingsStore = new TraySettingsStore(widgetDir);
        _files = files;
    }

    /// <summary>
    /// A queued message counts as waiting while no action with its id exists.
    /// </summary>
    private bool Undelivered(OutboxReply a) => _actions.All(x => x.Id != a.Id);

    internal static string BindLabel(TaskItem i)
        => i.Happen.Buttons.FirstOrDefault()?.Label ?? ""; // a timed activity may have no button

    public string ChatName(string key) // the dialog header - not the whole list
    {
        // A null key gets an empty header rather than a fallback name.
        if (key is null) return "";
        if (key is "admin") return OwnerNameStart;
        var p = ChatKeys.Parse(key);
        if (p is { Item1: "conv", Item2: var id }
            && Conversations.FirstOrDefault(c => c.Id == id) is { } conversation)
            return conversation.Name;
        if (p is { Item1: "direct", Item2: var member }
            && _chat?.People?.FirstOrDefault(x => x.MemberId == member) is { } person)
            return person.Name;
        // An unknown or unparsed key, or a chat not yet loaded, falls back to a generic label.
        return "a chat";
    }

    // One consecutive run of files becomes one file row whole.
    public static IReadOnlyList<TeamLine> Batched(IReadOnlyList<TeamLine> lines)
    {
        var r = new List<TeamLine>();
        // Only undeleted files that are not uploads join a run, and only while sender side, kind
        // and member id stay the same.
        r.AddRange(ChatFileBatches.Group(lines, l =>
                !l.Message.Deleted && l.Upload is null ? l.Message.File : null,
                l => l.Mine + ":" + l.Message.ByKind + ":" + l.Message.ByMemberId)
            .Select(g =>
            {
                // A single file, or a line that is not a file, passes through as it is.
                if (g.Count <= 1) return g[0];
                // The copy keeps the caller's newest line unchanged; only the copy receives the
                // batch.
                var f = g[^1] with { };
                var b = f;
                var c = new List<ChatFile>();
                c.AddRange(g.Select(l => l.Message.File!));
                b.Batch = [.. c]; // the newest line carries the batch
                return f;
            }));
        return [.. r];
    }
}
