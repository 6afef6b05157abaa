using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belvafen.Agent.Core.Chat;

/// <summary>
/// Grouping for a chat window – an iPhone multi-select run of images comes through EITHER as N media
/// messages sharing an album id (<see cref="ChatFile.BatchId"/>) or as ONE message with N attachments;
/// both render as one grid under one bubble header.
/// </summary>
public static class ChatFileBatches
{
    /// <summary>
    /// Consecutive run, not order-independent – two different albums that interleave in time are two
    /// bubbles, exactly as the chat consumer lays them out. Generic over the message type so this runs
    /// without a UI; callers hand in presenting/wire projections. A file-less line is always its own run
    /// of one, so replies and plain text render exactly as before.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<T>> Group<T>(IReadOnlyList<T> lines, Func<T, ChatFile?> file, Func<T, string> sender)
    {
        var runs = new List<IReadOnlyList<T>>();
        var i = 0;
        while (i < lines.Count)
        {
            var run = new List<T> { lines[i] };
            var f = file(lines[i]);
            // Only a media file with a non-empty batch id can start a run, so a null or empty id
            // never chains unrelated images together.
            if (f is { IsMedia: true } && f.BatchId is { Length: > 0 } batch)
            {
                var author = sender(lines[i]);
                while (i + run.Count < lines.Count)
                {
                    var next = file(lines[i + run.Count]);
                    // A run ends at the first line that is not media, is in a different batch, or
                    // has a different sender. Batch ids and senders are compared ordinally, so
                    // case matters.
                    if (next is not { IsMedia: true } || !string.Equals(next.BatchId, batch, StringComparison.Ordinal) || !string.Equals(sender(lines[i + run.Count]), author, StringComparison.Ordinal))
                        break;
                    run.Add(lines[i + run.Count]);
                }
            }
            runs.Add(run);
            // The outer index advances by the run length, so each line lands in exactly one run.
            // Empty input gives an empty list.
            i += run.Count;
        }
        return runs;
    }

    /// <summary>
    /// How a batch of N lays out: up to four tiles a row – five images are two rows.
    /// </summary>
    public static (int Cols, int Rows) Grid(int count) => (Math.Min(count, 4), (Math.Max(0, count) + 3) / 4);
}
