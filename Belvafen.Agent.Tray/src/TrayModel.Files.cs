using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Messages;
using Belvafen.Agent.Tray.Widget;

namespace Belvafen.Agent.Tray;

public sealed partial class TrayModel : IDisposable
{
    // --- The admin chat's files ---

    /// <summary>
    /// Take the latest files reply. Deliberately pure state: no window work,
    /// nothing that assumes which thread it runs on.
    /// Raises Changed only when the reply's version moves, or on the first
    /// reply - a reply that changes nothing must not redraw.
    /// </summary>
    internal void TakeFiles(ChatFilesReply reply)
    {
        // The prior reply is kept so each download can be compared with its own earlier state; a
        // state only counts as landed on a busy-to-not-busy move.
        var prior = _files;
        _files = reply;
        // The user asked to download and the file has landed.
        //
        // Only the FIRST success converts. A file that is already done turns
        // up again in every later reply - and converting again would reopen
        // it long after she closed it.
        foreach (var state in reply.Downloads ?? Array.Empty<FileState>())
        {
            var before = prior?.Downloads?.FirstOrDefault(s =>
                string.Equals(s.Id, state.Id, StringComparison.OrdinalIgnoreCase));
            // Three gates: it was busy last time, it is not busy now, and this tray asked for it.
            // A file downloaded from elsewhere, or one first seen already finished, never raises a
            // snack.
            if (before?.Busy != true || state.Busy || !_downloadAsked.Contains(state.Id)) continue;

            if (state.State == "done"
                && state.Path is { } done && IsOurDownload(state.Id, done))
            {
                // A view request is used up here, so a later reply for the same file cannot open
                // the viewer again.
                if (_viewWhenDone.Remove(state.Id))
                {
                    ShowPhoto(state.Id, done);
                    continue;
                }
                // ShowInFolder re-checks ownership, so no guard is needed here.
                ShowSnack($"Saved to {FolderLabel(Path.GetDirectoryName(done))}.",
                    ("Open", () => OpenFile(state.Id, done)),
                    ("Show in folder", () => ShowInFolder(state.Id, done)));
            }
            else if (state.State == "failed")
            {
                // The view watch is dropped on failure too, so a retry that succeeds does not open
                // a viewer she no longer expects.
                _viewWhenDone.Remove(state.Id);
                ShowSnack(state.Error ?? "Couldn't download. Try again.", ("OK", CloseSnack));
            }
        }
        // The null check covers the first reply, where prior?.Version is null and could equal a
        // null reply version.
        if (prior?.Version != reply.Version || prior is null) Raise();
    }

    /// <summary>This chat's pending attachments, in pick order, first key wins. A
    /// conversation drafts under its with-member key once it has resolved
    /// one, and under its id key until then - either key shows what she is
    /// composing.</summary>
    public IReadOnlyList<AttachDraft> Attached(string key)
    {
        // Aliases yields the key itself first, so its own non-empty list wins over the with-member
        // key's list.
        foreach (string alias in Aliases(key))
            if (_attach.TryGetValue(alias, out var files) && files.Count > 0) return files;
        return Array.Empty<AttachDraft>();
    }

    /// <summary>Attach whatever was picked - a file dialog's result or files
    /// dropped onto the chat. The rules are ChatFiles.CheckPicked's; every
    /// refusal is said in one snack. Returns whether anything was attached.</summary>
    public bool Attach(string key, IEnumerable<string> paths)
    {
        // Resolved up front: refusals are decidable from the LIST alone - no
        // stream, no Describe (a Shell round trip and a thumbnail encode). The
        // accepted ones ride one Task that picks the list up afterwards.
        var resolved = new List<(string Path, long Size)>();
        // Missing and unreadable files are counted together and reported once, ahead of
        // CheckPicked's refusals.
        bool unreadable = false;
        foreach (var raw in paths)
        {
            try
            {
                var info = new FileInfo(raw);
                if (!info.Exists) { unreadable = true; continue; }
                resolved.Add((info.FullName, info.Length));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException) { unreadable = true; }
        }

        var attached = AttachedList(key);
        // The count already attached is passed in so the picked files and the existing drafts are
        // limited together.
        var (accepted, refusals) = ChatFiles.CheckPicked(resolved, attached.Count, FileMaxBytes);
        var refused = refusals.ToList();
        if (unreadable) refused.Insert(0, "That file couldn’t be opened. Try another one.");
        if (refused.Count > 0)
            ShowSnack(string.Join(" ", refused), ("OK", CloseSnack));
        // Refusals have already been shown by now; accepted files are still queued even when some
        // of the pick was refused.
        if (accepted.Count == 0) return false; // nothing queued - say why, keep the rest

        var readied = accepted
            .Select(p => new AttachDraft(p.Path, Path.GetFileName(p.Path), p.Size,
                ChatFiles.KindOf(p.Path), ChatFiles.MimeOf(p.Path), null, null, null, null, false))
            .ToList();
        // One Raise shows the queued cards; the picture work can take a
        // second and pushes its own Raise once it lands.
        attached.AddRange(readied);
        Raise();
        // "admin" is the only key whose composer is named "composer"; every other chat focuses the
        // team composer.
        FocusRequested?.Invoke(key == "admin" ? "composer" : "team-composer");
        // The describe is not awaited, so Attach returns while the thumbnails are still being
        // made.
        LastAttachDescribed = DescribeAsync(key, readied);
        return true;
    }

    /// <summary>The in-flight describe of the LAST attach that queued any - for a
    /// host's tests, and a place to await the thumbnails landing.</summary>
    internal Task? LastAttachDescribed { get; private set; }

    /// <summary>Thumbnail + size + duration for the described ones, on an STA
    /// thread of their own: WIC's pipeline and shell COM both need one, and the
    /// UI thread is the host's. One pass, one Raise.</summary>
    private async Task DescribeAsync(string key, IReadOnlyList<AttachDraft> added)
    {
        // The field is read once so the whole pass uses the same describer, even if the field is
        // replaced while it runs.
        var media = _media; // one read per pass - never re-read it in the loop
        // Describe runs for every draft on the STA thread. Only the finished list comes back here.
        var done = await RunSta(() => added.Select(d => (Draft: d, Info: media!.Describe(d.Path))).ToList());
        var attached = AttachedList(key);
        foreach (var (draft, info) in done)
        {
            // Found again BY IDENTITY (record equality): only the row actually
            // described is replaced; if it was removed meanwhile, nothing is.
            int i = attached.IndexOf(draft);
            // A draft removed while it was being described is not found (-1) and is not brought
            // back.
            if (i >= 0)
                attached[i] = draft with
                {
                    Thumb = info.Thumb, Width = info.Width,
                    Height = info.Height, DurationS = info.DurationS,
                    Described = true,
                };
        }
        Raise();
    }

    private static Task<T> RunSta<T>(Func<T> work)
    {
        // RunContinuationsAsynchronously keeps the await's continuation off the STA thread, which
        // ends as soon as work returns.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new System.Threading.Thread(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception ex) { done.SetException(ex); }
        })
        { IsBackground = true, Name = "Belvafen thumbnails" };
        // The apartment state must be set before Start, because it cannot be changed on a running
        // thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    private List<AttachDraft> AttachedList(string key)
    {
        foreach (string alias in Aliases(key))
            if (_attach.TryGetValue(alias, out var files)) return files;
        // A new list is filed under the key as given, even for a conversation that also has a
        // with-member alias.
        return _attach[key] = new List<AttachDraft>();
    }

    public void RemoveAttach(string key, AttachDraft? draft = null)
    {
        // A null draft clears the chat (a send took them); one removes a card.
        foreach (string alias in Aliases(key))
        {
            // Every alias is cleared, so a draft stored under either key is removed.
            if (draft is null) _attach.Remove(alias);
            else if (_attach.TryGetValue(alias, out var files)) files.Remove(draft);
        }
        Raise();
    }

    /// <summary>Send the attachments with an optional caption. Each attachment
    /// becomes its own chat_file row in the outbox. A multi-file send shares one
    /// BatchId, and the caption rides its LAST row as that row's body. Returns
    /// whether there was anything to send.</summary>
    public bool SendFiles(string key, string caption)
    {
        var drafts = Attached(key).ToList();
        if (drafts.Count == 0) return false;
        // A null FilesVersion is taken to mean no running machine has answered yet; nothing is
        // removed, so the drafts remain.
        if (Status?.FilesVersion is null)
        {
            ShowSnack("Belvafen isn’t running, so this can’t be sent yet. Try again in a moment.",
                ("OK", CloseSnack));
            return false;
        }
        if (!FilesOn)
        {
            ShowSnack("Your admin has turned off file sharing.", ("OK", CloseSnack));
            return false;
        }
        // The drafts leave the map before any copying starts, so a second Send during the copy
        // finds nothing to send twice.
        foreach (string alias in Aliases(key)) _attach.Remove(alias); // the send takes the whole draft
        // A batch id is made only for two or more files; a single file has no batch.
        string? batch = drafts.Count > 1 ? Guid.NewGuid().ToString() : null;
        string body = (caption ?? "").Trim(); // nothing but whitespace is no caption

        // Visible NOW, before any of the work: the copying happens behind it.
        var items = drafts.Select((d, i) =>
        {
            // The "copy:" prefix and a fresh Guid keep placeholder ids separate from outbox ids.
            string id = "copy:" + Guid.NewGuid().ToString("N"); // never another machine's id
            return new OutboxReply(id,
                i == drafts.Count - 1 ? body : "",  // bubbles show what she sent, not where it went
                DateTimeOffset.UtcNow.AddTicks(i),  // the queue's own clock under "now"
                "chat_file", null, null, null,
                StepId: null, StepDone: null,
                Refused: false, TodoId: null,
                ChatKey: key, null, null,
                FilePath: d.Path, FileName: d.Name, FileSize: d.Size, FileId: null,
                UploadedAt: null,
                Error: null, BatchId: batch,
                Mime: d.Mime,
                ThumbB64: d.Thumb is { Length: > 0 } ? Convert.ToBase64String(d.Thumb) : null,
                d.Width, d.Height, d.DurationS);
        }).ToList();
        // The placeholders stay in _copying until QueueFilesAsync ends, on success or on failure.
        _copying.AddRange(items); // Pending picks these up, so she sees them sending
        if (key == "admin") { ReplyTo = null; Draft = ""; }
        else TeamReplyTo = null;
        Raise();

        // The copy-and-append runs without being awaited, so SendFiles returns as soon as the
        // placeholders show.
        LastFileQueued = QueueFilesAsync(key, items, drafts);
        return true;
    }

    /// <summary>The background task behind the last SendFiles - for tests and
    /// hosts that want to wait on it; never null once sent from.</summary>
    internal Task? LastFileQueued { get; private set; }

    /// <summary>Copy each file into the share OFF the UI thread, append, then
    /// stand the placeholders down. Drafts are restored when the append fails,
    /// thumbnails intact.</summary>
    private async Task QueueFilesAsync(string key, List<OutboxReply> items, List<AttachDraft> drafts)
    {
        string? error = null;
        var copies = new List<string>(); // what this send staged, for cleanup on failure
        try
        {
            // Both roots are read before the work leaves for the pool thread, and the fallback
            // sits under the widget folder.
            string root = _sharedRoot!, fallback = Path.Combine(_widgetDir!, "shared-files");
            var appended = await Task.Run(() => items.Select(item =>
            {
                // A file that is already inside the share is sent from where it is, and no copy is
                // made.
                if (!SharedCopies.NeedsCopy(item.FilePath)) return item; // already shared
                string staged = CopyForSharing(item.FilePath!, item.FileName!, root, fallback);
                copies.Add(staged);
                return item with { FilePath = staged, Copied = true };
            }).ToList());
            // A null answer means the append didn't land.
            if (_outbox!.AppendChatFiles(appended) is null) error = "Couldn't send. Try again.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException) { error = "Couldn't send. Try again."; }
        // The placeholders are always removed. On success the outbox's own rows take their place
        // through PendingFiles.
        foreach (var item in items) _copying.Remove(item);
        if (error is not null)
        {
            // Only copies this send made are deleted; files that were already shared are left
            // alone.
            foreach (string s in copies) DeleteCopy(s); // no copy is leaked on any path
            // The saved drafts replace anything she attached to this key while the send was
            // running.
            _attach[key] = drafts; // back as drafts, thumbnails and all
            ShowSnack(error, ("OK", CloseSnack));
        }
        Raise();
    }

    /// <summary>Copy a chosen file into a fresh per-send folder under the share,
    /// made for this user's account. Where that folder can't be made, the copy
    /// goes under the fallback folder instead.</summary>
    internal static string CopyForSharing(string path, string name, string root, string fallback)
    {
        // A fresh folder per send means two files with the same name never collide in File.Copy,
        // which does not overwrite.
        string folderName = Guid.NewGuid().ToString("N");
        string? sid = WindowsIdentity.GetCurrent().User?.Value;
        // Without a user SID, or when MakeFolder returns null, the plain fallback folder is used
        // instead.
        string? folder = sid is null ? null : SharedCopies.MakeFolder(root, folderName, sid);
        if (folder is null)
        {
            folder = Path.Combine(fallback, folderName);
            Directory.CreateDirectory(folder);
        }
        string target = Path.Combine(folder, ChatFiles.SafeName(name));
        File.Copy(path, target);
        return target;
    }

    /// <summary>Delete what a send staged here, and the per-send folder once it
    /// is empty - one home for the tray's own staging and its bare fallback,
    /// so no caller re-lists the roots by hand.</summary>
    private void DeleteCopy(string path)
        => SharedCopies.DeleteCopy(path, new[] { _sharedRoot!, Path.Combine(_widgetDir!, "shared-files") });

    /// <summary>Undelivered attachment replies for this chat, oldest first.</summary>
    public IReadOnlyList<OutboxReply> PendingFileItems(string key)
    {
        // A null key gives no aliases and an empty set, so nothing is listed.
        var keys = Aliases(key).ToHashSet(StringComparer.Ordinal);
        if (keys.Count == 0) return Array.Empty<OutboxReply>();
        IReadOnlyList<OutboxReply> pending;
        // A failed outbox read shows only the local placeholders and does not throw into the UI.
        try { pending = _outbox!.PendingFiles(); }
        catch (Exception) { pending = Array.Empty<OutboxReply>(); }
        // The entries with a file still getting lined up are this send's own
        // placeholders - they are the rows behind "Sending" until the outbox's
        // own entry takes their place.
        var sending = new List<OutboxReply>();
        sending.AddRange(pending.Concat(_copying)
            .Where(i => i.ChatKey is { } k && keys.Contains(k))
            .OrderBy(i => i.CreatedAtUtc));
        return sending;
    }

    /// <summary>Retry a failed attachment send - one flag flip in the outbox.
    /// Public through the model so hosts never reach into the outbox.</summary>
    public void RetryFile(OutboxReply item) { _outbox!.Retry(item.Id); Raise(); }

    /// <summary>Take an attachment row out of the outbox - "remove this
    /// attachment".</summary>
    public void RemoveFile(OutboxReply item)
    {
        _outbox!.TryRemove(item.Id);
        // The row was pointing into the share - clean the copy up with it, the
        // way a cancelled pick is cleaned. A pointer-share row named a file
        // the OWNER's machine still has, and staged nothing.
        if (item.Copied && item.FileId is null) DeleteCopy(item.FilePath!);
        Raise();
    }

    /// <summary>The keys one chat is known by: its own, and for a conversation
    /// its with-member key - the same alias family its drafts move between.</summary>
    private IEnumerable<string> Aliases(string? key)
    {
        if (key is null) yield break;
        yield return key;
        // Only a one-to-one conversation that is already loaded adds the direct key; groups and
        // unknown ids have a single key.
        if (ChatKeys.Parse(key) is ("conv", long id)
            && Conversations.FirstOrDefault(c => c.Id == id) is { IsGroup: false, WithMemberId: { } member })
            yield return ChatKeys.Direct(member);
    }

    /// <summary>A test's override replaces the Downloads folder.</summary>
    internal static string? DownloadsOverride { get; set; }
    public static string DownloadsFolder =>
        Path.Combine(DownloadsOverride
            ?? KnownFolders.Downloads(0) // FOLDERID_Downloads, asked of Windows
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
            "Belvafen");

    /// <summary>Where a download lands: the chosen folder, else Downloads\Belvafen.</summary>
    public string SaveFolder
    {
        get
        {
            var saved = Settings.SaveFolder;
            // A saved folder that is not fully qualified, including a relative one, falls back to
            // DownloadsFolder.
            return saved is { Length: > 0 } && Path.IsPathFullyQualified(saved) ? saved : DownloadsFolder;
        }
    }

    /// <summary>How the folder is shown, everywhere it is shown: her own is
    /// "Downloads › Belvafen", never an address starting C:\Users. Compares FULL
    /// paths, so a sibling folder sharing the name is not labelled as the
    /// Belvafen one.</summary>
    public static string FolderLabel(string? folder) => folder is not null && string.Equals(
        Path.GetFullPath(folder).TrimEnd('\\'), Path.GetFullPath(DownloadsFolder).TrimEnd('\\'),
        StringComparison.OrdinalIgnoreCase)
        ? @"Downloads › Belvafen"
        : folder ?? "";

    public void SetSaveFolder(string? folder)
    {
        SaveSettings(Settings with
        {
            SaveFolder = folder is { Length: > 0 } && Path.IsPathFullyQualified(folder) ? folder : null,
        });
        Raise();
    }

    /// <summary>Ask where to save, every time.</summary>
    public void SetAskWhere(bool on)
    {
        SaveSettings(Settings with { AskWhere = on });
        Raise();
    }

    /// <summary>The download state of one file - null before the first answer.</summary>
    public FileState? DownloadOf(ChatFile f)
    {
        return _files?.Downloads?.FirstOrDefault(s =>
            string.Equals(s.Id, f.Id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The file's path on her machine when it is really there NOW -
    /// never a stale daydream about one she deleted. One test, because
    /// every button about a file must agree about whether it is downloaded.</summary>
    public string? DownloadedPath(ChatFile f)
    {
        var state = DownloadOf(f);
        // The path is only trusted where this machine asked the file to go.
        if (state is { State: "done", Path: { } path } && IsOurDownload(f.Id, path) && File.Exists(path))
            return path;
        return null;
    }

    /// <summary>Download a file. An executable, script, shortcut or web file
    /// asks first, unless it is her own file.</summary>
    /// <remarks>
    /// saveAs is the "Save as…" surface; the AskWhere setting asks the same way.
    /// view opens an image the moment its download lands.
    /// </remarks>
    public void Download(ChatFile f, string? senderFirst, bool mine = false, bool saveAs = false,
        bool confirmed = false, bool view = false)
    {
        if (!confirmed && !mine && f.IsRisky)
        {
            ShowSnack(ChatFiles.RiskyText(senderFirst),
                ("Download", () => Download(f, senderFirst, mine, saveAs, confirmed: true, view: view)),
                ("Cancel", CloseSnack));
            return;
        }

        // A download needs a running machine - without this, the command left behind
        // sits silent.
        if (Status?.FilesVersion is null)
        {
            ShowSnack("Belvafen isn’t running, so this can’t be downloaded now. Try again in a moment.",
                ("OK", CloseSnack));
            return;
        }
        if (confirmed) CloseSnack(); // the pre-confirmed card is answered - gone
        string? senderFirstName = f.FirstName(senderFirst);

        FileAsk ask;
        if (saveAs || Settings.AskWhere)
        {
            var picked = SaveAsPicker?.Invoke(ChatFiles.SafeName(f.Name), SaveFolder);
            // A cancelled picker (null) or a relative path stops the download, and nothing is
            // recorded for it.
            if (picked is null || !Path.IsPathFullyQualified(picked)) return;
            // An explicit path: the file lands exactly there.
            ask = new FileAsk("download", f.Id, f.Name, f.Size, null, picked, f.IsLegacy, f.Sha256, senderFirstName);
        }
        else
        {
            ask = new FileAsk("download", f.Id, f.Name, f.Size, SaveFolder, Target: null,
                f.IsLegacy, f.Sha256, senderFirstName); // her chosen folder, else her own Downloads\Belvafen
        }

        // Both records are written before the request goes out, so the first reply that shows the
        // file landed can already be matched against them.
        _downloadAsked.Add(f.Id);
        // A later download of the same file overwrites its target. Paths that were accepted for
        // the earlier target will then fail IsOurDownload.
        _downloadTargets[f.Id] = ask; // the run claims this file by Id AND this target
        if (view) _viewWhenDone.Add(f.Id);
        RefreshFilesAsync(ask);
    }

    /// <summary>Stops a view watch too - nothing should open that she gave up on.</summary>
    public void CancelDownload(ChatFile f)
    {
        _viewWhenDone.Remove(f.Id);
        RefreshFilesAsync(new FileAsk("cancel", f.Id, null, 0, null, null, false, null, null));
    }

    /// <summary>One open for an image and a saved file card. Images open
    /// Belvafen's OWN viewer; everything else goes to the app she registered for
    /// it. A file not yet downloaded is downloaded first.</summary>
    public void OpenMedia(ChatFile f, string? senderFirst, bool mine)
    {
        var path = DownloadedPath(f);
        if (path is not null)
        {
            if (f.IsImage) ShowPhoto(f.Id, path);
            else OpenFile(f.Id, path);
            return;
        }
        var downloading = DownloadOf(f);
        // A busy download is not asked for again, and the view flag is not added to it.
        if (downloading?.Busy == true) return; // already on it - never queue a download she didn't ask for twice
        Download(f, senderFirst, mine, view: f.IsImage);
    }

    /// <summary>Open Belvafen's own viewer on an image she has - and only if it is
    /// really there and really hers.</summary>
    private void ShowPhoto(string id, string path)
    {
        if (IsOurDownload(id, path) && File.Exists(path))
            ViewerRequested?.Invoke(path, Path.GetFileName(path));
    }

    /// <summary>Hand her a completed download to its registered app - only
    /// after the same ownership check the explorer gets, and only while the file
    /// is really there.</summary>
    public void OpenFile(string id, string path)
    {
        if (!IsOurDownload(id, path) || !File.Exists(path))
        {
            ShowSnack("That file was moved or deleted. Download it again.", ("OK", CloseSnack));
            return;
        }
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        // No handler for this type or a denied/blocked launch - never a
        // silent no-op on her click
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException or IOException)
        {
            ShowSnack("Windows couldn’t open that file. Try Show in folder.",
                ("Show in folder", () => ShowInFolder(id, path)),
                ("OK", CloseSnack));
        }
    }

    /// <summary>Select the downloaded file in Explorer. Accepts only files this
    /// machine's pipeline saved for this id.</summary>
    public void ShowInFolder(string id, string path)
    {
        if (!IsOurDownload(id, path)) return;
        try
        {
            // UseShellExecute is false so explorer.exe is started directly with its /select
            // argument. The path is quoted so spaces stay inside one argument.
            Process.Start(new ProcessStartInfo("explorer.exe",
                $"/select,\"{path}\"") { UseShellExecute = false });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    /// <summary>Trust a completed path only when it is where Belvafen downloads
    /// THIS file - the exact picked target, or directly inside the folder the
    /// command asked for.</summary>
    internal bool IsOurDownload(string id, string? path)
    {
        try
        {
            // A relative path is refused before it could be resolved against the current
            // directory.
            if (path is null || !Path.IsPathFullyQualified(path)) return false;
            if (!_downloadTargets.TryGetValue(id, out var command)) return false;
            var full = Path.GetFullPath(path);
            // A picked target must match the full path exactly. A folder download must sit
            // directly in the folder, not in a subfolder.
            return command.Target is { } target
                ? string.Equals(full, Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)
                : command.Folder is { } folder && string.Equals(
                    Path.GetDirectoryName(full)?.TrimEnd('\\'),
                    Path.GetFullPath(folder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false; // a row bookkeeping can't express is one we never downloaded
        }
    }

    /// <summary>The preview's path when it is really there NOW - and asks the
    /// sidecar for it once, the first time a chat shows it.</summary>
    public string? ThumbFor(ChatFile f)
    {
        // Not asked by a chat machine that cannot use files, and not fetched
        // for a legacy file that is gone, isn't an image or is too big.
        if (Status?.FilesVersion is null || !f.AvailableAt(Now) && f.IsLegacy) return null;
        // The cap is 5 MiB (5 * 1024 * 1024 = 5,242,880 bytes). A non-legacy file needs a ThumbUrl
        // instead.
        if (f.IsLegacy ? !f.IsImage || f.Size > 5 * 1024 * 1024 : f.ThumbUrl is null) return null;
        var state = _files?.Previews?.FirstOrDefault(s =>
            string.Equals(s.Id, f.Id, StringComparison.OrdinalIgnoreCase));
        if (state is { State: "done", Path: { } path })
        {
            // Shown only once it is really inside this machine's preview folder
            return IsOurPreview(path) && File.Exists(path) ? path : null;
        }
        // Asked for once per file.
        if (state is null && _previewAsked.Add(f.Id))
            RefreshFilesAsync(new FileAsk("preview", f.Id, f.Name, f.Size, null, null,
                f.IsLegacy, null, null));
        return null;
    }

    /// <summary>A preview is trusted only when this machine's pipeline put it
    /// under its OWN preview folder - the path is bookkeeping, never
    /// permission to show her that file.</summary>
    private bool IsOurPreview(string path)
    {
        try { return string.Equals(Path.GetDirectoryName(Path.GetFullPath(path))?.TrimEnd('\\'),
                   Path.GetFullPath(Path.Combine(_widgetDir!, "chat-previews")).TrimEnd('\\'),
                   StringComparison.OrdinalIgnoreCase); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return false; }
    }

    /// <summary>Stop sharing a file; the file itself stays on this PC.</summary>
    public void StopSharing(string id)
    {
        // With no running machine the stop is not sent and no snack claims it happened.
        if (Status?.FilesVersion is null) return;

        RefreshFilesAsync(new FileAsk("stop", id, null, 0, null, null, false, null, null));
        ShowSnack("Stopped sharing it. The file stays on your PC.", ("OK", CloseSnack));
    }
}
