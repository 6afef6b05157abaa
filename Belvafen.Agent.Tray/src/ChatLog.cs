using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Tray.Widget;

namespace Belvafen.Agent.Tray;

/// <summary>One team-room line for the chat log. Immutable so a refresh tick that re-pulls
/// identical history doesn't rebuild every visual — see <see cref="Views.TeamThreadView.Render"/>.</summary>
public sealed record TeamLine(
    TeamMessage Message,
    bool Mine,
    bool Sending,
    string Who,
    string Initials,
    bool MentionsMe = false,
    bool CanChange = false,
    Core.Messages.OutboxReply? Upload = null,
    // An optimistic, single-file bubble's siblings in the same batch; for one, <see cref="Upload"/> stays its only file.
    IReadOnlyList<ChatFile>? Batch = null)
{
    /// <summary>Set on a copy when a run of files is folded into its newest line.</summary>
    public IReadOnlyList<ChatFile>? Batch { get; set; } = Batch;
}

/// <summary>The chat board's per-session personalisation — the user's chosen order (pins) and
/// silenced conversations (mutes). Both are keyed by <see cref="TeamConversation.Key"/>.
/// Persisted to <c>chat-prefs.json</c> because the server has nowhere to keep them.
///
/// A record so a snapshot handed to the push thread can't be altered underneath it, and
/// because this is only ever whole-value compared (the board reseeds from history only when
/// the preferences actually changed) — never mutated after construction.</summary>
public sealed record ChatPrefs(
    List<string> Pins,
    List<string> Muted,
    List<string> Marked,
    List<string>? KnownKeys = null)
{
    /// <summary>
    /// Reconciles the local cache against the server's rollup.
    ///
    /// Mutes are a cross-device preference (Unity `chat.py:821`), and conversations change
    /// membership offline (leaving, being removed) without the local cache ever seeing an
    /// event the UI is acting on — so the listing is authoritative, in both directions:
    /// archived conversations fall away, and rooms that left carry their flag back down.
    /// The local cache only back-fills where the server is silent (first boot after a login,
    /// before the first listing lands).
    ///
    /// An optimistic toggle's clobbering window stays closed through the caller's pending
    /// sets.
    /// </summary>
    public static ChatPrefs Reconcile(
        ChatPrefs local,
        IReadOnlyList<TeamConversation> listed,
        IReadOnlySet<string> pendingPins,
        IReadOnlySet<string> pendingMutes)
    {
        // Duplicate keys in the listing keep their first row, and keys match ordinally, so
        // "conv:A" and "conv:a" stay distinct.
        var byKey = listed.GroupBy(c => c.Key).ToDictionary(g => g.Key, g => g.First(),
                                                            StringComparer.Ordinal);
        // A conversation is "known" (Unity `chat.py:_known_conversation_ids`, the orphan
        // filter) once the rollup has seen it at all — whatever its flag says. A cached key
        // outside that set whose server flag also says demoted or muted is the archived /
        // left room that routed its drop through the local cache. A cached key still
        // *listed* with the flag set (the `_sync_muted`-shaped liar), or no longer listed at
        // all but not yet known (a brand-new team whose load may still be in flight — the
        // empty-rollup and ArchiveLeft paths both lag the first listing), is kept, so
        // restored prefs still beat the server's neutral window during the resync burst.
        // Per-row flag wins, mirroring core `AgentShell`.
        bool IsOrphan(string key) =>
            key.StartsWith("conv:", StringComparison.Ordinal) && !byKey.ContainsKey(key)
            && !local.Known.Contains(key);

        // A pin survives unless it is an orphan. A key the listing omits is kept. A listed key is
        // kept only while the server still flags it pinned or a local toggle for it is pending.
        bool PinKept(string k) =>
            !IsOrphan(k) && (!byKey.TryGetValue(k, out var c) || pendingPins.Contains(k) || c.Pinned);

        // The surviving local pins keep their cached order. Server-only pins go after them.
        var pins = local.Pins.Where(PinKept).ToList();
        // The server's order is authoritative where it pinned something — the conversation
        // list re-ranks by activity on the server, so a room someone picked up comes to the
        // top on its own, and a cache frozen at the user's last drag was right only until the
        // first device to send anything. The one-time seed has to respect where the user had
        // actually put those rooms though: appended in listing order, a team of two-or-three
        // would spring a pin someone had deliberately dragged above a newer conversation,
        // every time the prefs file is missing or cleared. By recency is the server's own
        // order (`pinned_conversations` sorts by activity), so the seed matched what the
        // server would show anyway. Server-only after that, and capped at three like the
        // board's drag, so a full cache plus a fresh remote pin can't run past the cap. A
        // pending unpin is still deferring, and a pending drag has its own order.
        var serverOnly = listed
            .Where(c => c.Pinned && !pins.Contains(c.Key) && !pendingPins.Contains(c.Key))
            .OrderByDescending(c => c.LastAt)
            .Select(c => c.Key);
        // Appended most recent first. With local [a] and server-only b (newer) and c (older), the
        // result is [a, b, c].
        pins.AddRange(serverOnly);
        // The cap is applied to the merged list, so the local and server pins together never
        // exceed three.
        if (pins.Count > 3)
        {
            // The in-game board's own cap (`_max_pins = 3`, chat.py:286) — without it a
            // three-pin local cache plus fresh remote pins bloats past what the user can
            // actually see. The *first* three win, applied after ordering: a blind
            // `pins.Take(3)` against the append order dropped exactly the server pins the
            // step above works to place — authority lost to list position — and a device
            // that still held stale local pins won its order back on its first push, since
            // single-pin rooms land first in the conversation list and overwrite the server
            // row. Truncating the ordered list keeps the server's top pins and moves the
            // surplus stale ones local-only.
            var first = pins.OrderBy(k => byKey.TryGetValue(k, out var c) && c.Pinned ? 0 : 1)
                            .Take(3).ToHashSet(StringComparer.Ordinal);
            // Filtering the original list, rather than taking the sorted one, keeps the chosen
            // three in their merged order. OrderBy is stable. So for [a, b, c, d, e] where only d
            // and e are server-pinned, the chosen set is {d, e, a} and the result is [a, d, e].
            pins = pins.Where(first.Contains).ToList();
        }
        // The same keep rule as for pins: drop orphans, keep unlisted keys, and keep listed keys
        // only while the server flags them muted or a mute toggle is pending.
        var muted = local.Muted.Where(k => { return !IsOrphan(k) && (!byKey.TryGetValue(k, out var c) || pendingMutes.Contains(k) || c.Muted); }).ToList();
        // Server mutes are appended in listing order. Unlike pins, mutes have no cap.
        muted.AddRange(listed.Where(c => c.Muted && !muted.Contains(c.Key)
                                         && !pendingMutes.Contains(c.Key))
                             .Select(c => c.Key));
        // Server-authoritative (Unity `_merge_marked_ids`): a room demoted on another
        // device, or a Win broadcast, has to fall off here too — otherwise this device's
        // next toggle rewrites the union and flips the flag back.
        var marked = local.Marked.Where(k => !IsOrphan(k)).ToList();
        // Unity `_merge_known_ids`, the half that lets orphans be told apart at all:
        // what this device has seen before, plus what the rollup included this time.
        var known = local.Known.Where(k => !IsOrphan(k))
                               .Concat(byKey.Keys.Where(k => !local.Known.Contains(k)))
                               .ToList();

        // Returns the same instance when nothing moved, so callers can detect "no change" cheaply.
        // The record's own equality compares the List references, not their contents, which is why
        // each list is compared with SequenceEqual here.
        return pins.SequenceEqual(local.Pins) && muted.SequenceEqual(local.Muted)
               && marked.SequenceEqual(local.Marked) && known.SequenceEqual(local.Known)
            ? local
            : new ChatPrefs(pins, muted, marked, known);
    }

    /// <summary>A copy without <paramref name="key"/> in any of the four lists — the
    /// disband/removed-from-team path where a persisted pin or mute would otherwise sit
    /// orphaned in chat-prefs.json and ride every push (the 3-pin cap can then eat two live
    /// pins behind a dead one).</summary>
    public ChatPrefs Forget(string key) =>
        !Pins.Contains(key) && !Muted.Contains(key) && !Marked.Contains(key) && !Known.Contains(key)
            ? this
            : new ChatPrefs(Pins.Where(k => k != key).ToList(), Muted.Where(k => k != key).ToList(),
                            Marked.Where(k => k != key).ToList(),
                            Known.Where(k => k != key).ToList());

    /// <summary>Unity `_known_conversation_ids`: the conversations the previous rollup
    /// included. An orphan is a key that was *never* in this set — a legitimately closed
    /// 1:1 stays known across archive toggles, and its received replies must keep landing
    /// somewhere openable.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public List<string> Known { get => KnownKeys ?? new List<string>(); init => KnownKeys = value; }

    /// <summary>Set by a test so it can snapshot the user's real prefs file and restore it
    /// afterwards — <see cref="Load"/> otherwise falls back to an empty one, and the first
    /// Save after it would persist that over the live preferences, which have no other
    /// source to rebuild them from.</summary>
    internal static string? PathOverride { get; set; }

    /// <summary>
    /// PathOverride, when set, replaces the whole path and not just the directory.
    /// </summary>
    private static string PathOf() =>
        PathOverride ?? System.IO.Path.Combine(WidgetPaths.Directory, "chat-prefs.json");

    /// <summary>A copy without <paramref name="key"/> in marked — returns this when the key is
    /// not marked, and persists when it is (one call = the whole demote path).</summary>
    public ChatPrefs Unmark(string key) =>
        !Marked.Contains(key)
            ? this
            : Save(this with { Marked = Marked.Where(m => m != key).ToList() });

    /// <summary>Survives a missing or corrupt file: pins and mutes are preferences, not data
    /// anyone can lose anything real over.</summary>
    public static ChatPrefs Load()
    {
        // Any failure, whether I/O, access or malformed JSON, lands on the defaults below rather
        // than reaching the caller.
        try
        {
            var file = PathOf();
            // Deserialize returns null for a file whose content is the JSON literal null. The
            // pattern match sends that case to the defaults too.
            if (System.IO.File.Exists(file) &&
                System.Text.Json.JsonSerializer.Deserialize<ChatPrefs>(System.IO.File.ReadAllText(file)) is { } p)
            {
                // A file written by an older build has null for the lists it never had.
                return new ChatPrefs(p.Pins ?? new(), p.Muted ?? new(), p.Marked ?? new(),
                                     p.KnownKeys ?? new());
            }
        }
        catch { /* fall back to the defaults */ }

        // Four fresh empty lists, so callers never see null for any of them.
        return new(new(), new(), new(), new());
    }

    /// <summary>
    /// Persists this instance as it stands. Callers that build a changed copy must call Save on
    /// that copy.
    /// </summary>
    public void Save() => Save(this);

    private static ChatPrefs Save(ChatPrefs p)
    {
        try
        {
            var file = PathOf();
            // WriteAllText does not create missing folders, so the directory is created first on a
            // fresh profile.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
            // Known is JsonIgnore'd. Its contents reach the file through KnownKeys, which the init
            // accessor sets.
            System.IO.File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(p));
        }
        catch { /* ignored — prefs are nice-to-have */ }
        // Returns the value even when the write failed, so the in-memory preferences stay current
        // for this session.
        return p;
    }
}
