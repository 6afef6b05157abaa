using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Messages;

namespace Belvafen.Agent.Tray.Widget;

/// A piece of message text: either a plain run or a link it carries.
public sealed record ChatLinkToken(ChatLinkKind Kind, string Text,
    string Target = "");

/// Turns a plain message into clickable pieces — by attached property,
/// not a wrapper.
public static partial class ChatLinks
{
    /// A schemed URL, a bare www. one, an email address, and a phone
    /// number — an optional country code, then digits in any grouping,
    /// enough of them that short digit runs in ordinary prose don't
    /// qualify. Generated: `Matches` runs once per message.
    [GeneratedRegex(
        """
        (?<url>\bhttps?://[^\s<>"'`]+|\bwww\.[^\s<>"'`]+)
        |(?<email>\b[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}\b)
        |(?<phone>(?<![\w+/.-])\+?\d(?:[\s-]?\d){9,14}(?![\w/.-]?\d))
        """,
        RegexOptions.CultureInvariant | RegexOptions.IgnorePatternWhitespace)]
    private static partial Regex Pattern();

    /// Punctuation a sentence puts at the end that isn't part of most
    /// URLs.
    private static readonly char[] Trailing = ['.', ',', ';', ':', '!', '?', ')', ']', '}', '\'', '"'];

    /// The segments `text` is partitioned into: plain runs and links,
    /// in order.
    public static IReadOnlyList<ChatLinkToken> Tokens(string? text)
    {
        var tokens = new List<ChatLinkToken>();
        if (string.IsNullOrEmpty(text))
            return tokens;

        var from = 0;
        foreach (Match m in Pattern().Matches(text))
        {
            var raw = m.Value;
            ChatLinkToken link;
            if (m.Groups["url"].Success)
            {
                raw = raw.TrimEnd(Trailing);
                link = new(ChatLinkKind.Url, raw,
                    raw.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? $"https://{raw}" : raw);
            }
            else if (m.Groups["email"].Success)
            {
                link = new(ChatLinkKind.Email, raw, $"mailto:{raw}");
            }
            else
            {
                // The target keeps only digits and a leading "+": "+1 555-123 4567" becomes
                // "+15551234567". Other separators never reach here because the pattern allows
                // only spaces and hyphens.
                link = new(ChatLinkKind.Phone, raw,
                    raw.Replace(" ", "", StringComparison.Ordinal)
                       .Replace("-", "", StringComparison.Ordinal));
            }

            // Text between the previous link and this one becomes a plain run; adjacent links
            // produce no empty run between them.
            if (m.Index > from)
                tokens.Add(new(ChatLinkKind.Text, text[from..m.Index]));
            tokens.Add(link);
            // Advance by the trimmed length, not the match length, so punctuation cut off a URL's
            // end goes into the next plain run instead of being dropped.
            from = m.Index + raw.Length;
        }

        // Whatever follows the last link, or the whole message when nothing matched, becomes the
        // final plain run.
        if (from < text.Length)
            tokens.Add(new(ChatLinkKind.Text, text[from..]));
        return tokens;
    }

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(ChatLinks),
            new(null, OnTextChanged));

    public static string? GetText(DependencyObject o) => (string?)o.GetValue(TextProperty);
    public static void SetText(DependencyObject o, string? value) => o.SetValue(TextProperty, value);

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a TextBlock is filled; on any other element the attached value is stored but has no
        // effect.
        if (d is not TextBlock tb)
            return;

        // Clearing first means a changed value replaces the old pieces rather than appending to
        // them; a null or empty value leaves the TextBlock empty.
        tb.Inlines.Clear();
        foreach (var token in Tokens(e.NewValue as string))
        {
            Inline inline = token.Kind is ChatLinkKind.Text
                ? new Run(token.Text) : LinkFor(token);
            tb.Inlines.Add(inline);
        }
    }

    private static Hyperlink LinkFor(ChatLinkToken t)
    {
        var link = new Hyperlink(new Run(t.Text))
        {
            Foreground = Application.Current?.TryFindResource("Belvafen.Ink") as Brush ?? Brushes.Black,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            ToolTip = t.Kind is ChatLinkKind.Phone ? "Click to copy the number" : "Click to open · right-click to copy",
        };

        var copy = new MenuItem
        {
            Header = t.Kind switch {
                ChatLinkKind.Url => "Copy link",
                ChatLinkKind.Email => "Copy email address",
                _ => "Copy number",
            },
        };
        // The context menu copies the visible text, so a phone number is copied with its grouping
        // here, unlike the click, which copies the stripped target.
        copy.Click += (_, _) => Copy(t.Text);
        link.ContextMenu = new()
        {
            Items = { copy },
        };

        // A phone number can't be opened; a click copies it with the
        // grouping stripped.
        link.Click += (_, _) =>
        {
            // The tooltip is changed on this Hyperlink instance only and stays "Copied" until the
            // text is set again and the inlines are rebuilt.
            if (t.Kind is ChatLinkKind.Phone) { Copy(t.Target); link.ToolTip = "Copied"; return; }
            Open(t.Target);
        };
        return link;
    }

    private static void Copy(string text)
    {
        try { Clipboard.SetText(text); }
        catch (ExternalException) { /* the clipboard is held — nothing else sensible to do with a message action */ }
    }

    private static void Open(string target)
    {
        // Only http, https and mailto targets are handed to the shell; anything else is ignored
        // without notice.
        if (!(target.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || target.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)))
            return; // never Process.Start an unvalidated target

        // UseShellExecute lets the registered default browser or mail client handle the target.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // No handler, or the shell refused — nothing more to do.
        }
    }
}

/// A message quoted above another one, with a jump to it: its author,
/// a text snippet, and the key of the quoted row.
public sealed record Quote(string Who, string Text, string TargetKey);

/// One row in the chat thread — yours or the system's.
public sealed record ThreadRow
{
    public string Key { get; init; } = "";
    public ThreadKind Kind { get; init; }
    public bool Mine { get; init; }
    public string Text { get; init; } = "";
    public string Meta { get; init; } = "";
    public bool HasAvatar { get; init; }
    public Quote? Quote { get; init; }
    public MemberTask? Task { get; init; }
    public bool Pending { get; init; }
    public bool Failed { get; init; }
    public bool Seen { get; init; }
    /// An agent's "too many notifications" flag — surfaced on the message.
    public bool ToneNo { get; init; }
    /// The notification's importance signal — critical/urgent/routine.
    public string? Importance { get; init; }
    public DateTimeOffset At { get; init; }
    /// A persisted file record.
    public ChatFile? File { get; init; }
    /// A still-uploading / failed member upload (transient).
    public OutboxReply? Upload { get; init; }
    /// The files a contiguous same-sender upload burst grouped into.
    public IReadOnlyList<ChatFile>? Batch { get; init; }

    /// The single-line preview of the row, at most 140 characters of text.
    public string Snippet => Kind is ThreadKind.Task && Task is { } task
            ? $"Task: {task.Title}"
            : File is not null
                ? ChatFiles.Preview(File.Name)
                : Upload is not null
                    ? ChatFiles.Preview(Upload.FileName ?? "file")
                    : Text.Split('\n').FirstOrDefault() is { Length: > 0 } first
                        ? first[..Math.Min(first.Length, 140)]
                        : "";
}
