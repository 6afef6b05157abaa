/*
 * Shows a team chat thread in WPF, rebuilding it from a TrayModel only when a signature string of
 * the model's visible state changes. Render is the entry point: it syncs the composer with any
 * edit being started or left, builds the signature, and on a change rebuilds the message lines,
 * the composer and the report or delete overlay, then scrolls down when the reader was already
 * near the bottom. Message lines come from BuildLines and Bubble, whose hover links and
 * right-click menus call back into the model. One TextBox and one mention popup are made once and
 * re-parented on every rebuild, so typed text and caret survive. Mention suggestions run off that
 * box's text, caret and key events, sharing the query, highlighted index and dismissed-position
 * fields.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Messages;
using Belvafen.Agent.Core.Tasks;

namespace Belvafen.Agent.Tray.Views;

/// <summary>
/// A team chat's thread: the messages, the composer with its reply/edit bar,
/// and the report and delete dialogs. Rebuilt only when its content changes,
/// and the thread follows new messages down.
/// </summary>
public sealed class TeamThreadView : UserControl
{
    readonly StackPanel _lines = new() { Margin = new(12, 8, 12, 12) };
    readonly ScrollViewer _scroll;
    readonly Border _composer = new() { BorderThickness = new(0, 1, 0, 0), Padding = new(12, 8, 12, 10) };
    readonly ContentControl _overlay = new() { Focusable = false };
    readonly TextBox _input;
    /// <summary>
    /// The last signature built by Render; an unchanged signature skips the whole rebuild.
    /// </summary>
    string _shown = "";
    /// <summary>
    /// Line count at the last rebuild, starting at -1 so the first render always counts as a
    /// change.
    /// </summary>
    int _lastCount = -1;
    /// <summary>
    /// The ChatOpen value at the last rebuild, compared to tell a chat switch from new lines in the
    /// same chat.
    /// </summary>
    string? _lastKey;
    /// <summary>
    /// Id of the message whose text is loaded in the composer for editing, or null when no edit is
    /// shown.
    /// </summary>
    long? _editingId;
    readonly Border _mentionBox = new()
    {
        CornerRadius = new(12), BorderThickness = new(1), Margin = new(0, 0, 0, 8), Padding = new(4),
        Visibility = Visibility.Collapsed,
    };
    readonly StackPanel _mentionRows = new();
    /// <summary>
    /// The suggestions currently listed, indexed by _mentionIndex for arrow keys and Enter.
    /// </summary>
    IReadOnlyList<TeamMember> _mentionPeople = Array.Empty<TeamMember>();
    (int At, string Query)? _mentionQuery;
    int _mentionIndex;
    /// <summary>
    /// The @ position the user dismissed with Esc, or -1; that token stays hidden until no mention
    /// query exists at the caret.
    /// </summary>
    int _mentionDismissedAt = -1;

    public TeamThreadView()
    {
        // FindResource throws if the "Z.Scroll" style is missing, so the application resources
        // must define it before this view is built.
        _scroll = new ScrollViewer { Content = _lines, Style = (Style)Application.Current.FindResource("Z.Scroll") };
        _composer.SetResourceReference(Border.BorderBrushProperty, "Z.Line");
        _composer.SetResourceReference(Border.BackgroundProperty, "Z.Surface");
        // Mention suggestions: built once, placed in the composer on each rebuild.
        _mentionBox.SetResourceReference(Border.BackgroundProperty, "Z.Surface");
        _mentionBox.SetResourceReference(BorderBrushProperty, "Z.Line");
        _mentionBox.Child = _mentionRows;
        AutomationProperties.SetName(_mentionBox, "People you can mention");

        _input = Tv.Field("Message · Shift+Enter for a new line", multiLine: true, "Message");
        _input.MinHeight = 44;
        // Attached before the other key handlers so it sees arrow, Enter, Tab and Esc first while
        // suggestions are open.
        _input.PreviewKeyDown += OnMentionKey;
        _input.TextChanged += (_, _) => UpdateMentions();
        _input.SelectionChanged += (_, _) => UpdateMentions();
        // Enter without Shift, with files queued for the open chat, goes to the file upload with
        // the typed text as caption; on success the key is marked handled and the box cleared.
        _input.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Shift) == 0 && Model is { } m && TrySendFile(m, _input.Text))
            {
                e.Handled = true;
                _input.Text = "";
            }
        };
        // A false result from SendTeam puts the text back into the box, so a refused send keeps
        // what was typed; with no model the comparison is false and nothing is restored.
        Tv.EnterSends(_input, text =>
        {
            if (Model?.SendTeam(text) == false) _input.Text = text;
        });

        var grid = new Grid();
        grid.RowDefinitions.Add(new());
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.Children.Add(_scroll);
        Grid.SetRow(_composer, 1);
        grid.Children.Add(_composer);
        // The overlay spans both rows so the report and delete dialogs cover the thread and the
        // composer together.
        Grid.SetRowSpan(_overlay, 2);
        grid.Children.Add(_overlay);
        Content = grid;
    }

    public TrayModel? Model { get; set; }

    /// <summary>Put the caret in the composer.</summary>
    public void FocusComposer() =>
        Dispatcher.BeginInvoke(() => _input.Focus(), System.Windows.Threading.DispatcherPriority.Input);

    /// <summary>
    /// Called by the owner whenever the model may have changed; it does nothing without a model and
    /// cheap work otherwise unless the signature differs.
    /// </summary>
    public void Render()
    {
        if (Model is not { } m) return;
        _scroll.Background = ChatPatternBrush.For(m.ChatPattern, 120);
        var lines = TrayModel.Batched(m.TeamThread);
        var (canPost, note) = m.ThreadPosting;
        // Starting an edit loads its text into the composer; leaving one clears it.
        if (m.TeamEditing?.Id != _editingId)
        {
            if (m.TeamEditing is { } e) { _input.Text = e.Body; _input.CaretIndex = _input.Text.Length; }
            else if (_editingId != null) _input.Text = "";
            _editingId = m.TeamEditing?.Id;
        }
        // Mentions ride along so a renamed member is a rebuild, not a
        // stale highlight; the state of posted tasks counts as well.
        var key = $"{m.ChatOpen}|{m.FilesSignature}|{string.Join("#", lines)}|{m.TeamReplyTo?.Id}|{m.TeamEditing?.Id}|{m.DeleteAsk?.Id}|{canPost}|{m.Report}|{m.Now:yyyyMMddHHmm}|{m.ChatPattern}|{string.Join(",", m.MentionNames)}|{string.Join(",", lines.Where(x => x.Message.TaskId != null).Select(x => x.Message.TaskId is { } id && m.ItemByRemote(id) is { } tk ? JsonSerializer.Serialize(tk.Task) + m.TaskChatSummary(tk) : ""))}";
        if (key != _shown)
        {
            _shown = key;
            BuildLines(m, lines);
            BuildComposer(m, canPost, note);
            BuildReport(m);
            // Both dialog builders write _overlay.Content, so a report replaces any delete prompt;
            // BuildReport clears the overlay first when there is no report, and BuildDelete then
            // fills or clears it.
            if (m.Report == null) BuildDelete(m);

            var switched = _lastKey != m.ChatOpen;
            // Scrolling follows only on a chat switch or a changed line count. Within the same
            // chat it sticks to the bottom only when the reader is within 24 pixels of it, so
            // someone reading older lines isn't pulled down.
            if (switched || lines.Count != _lastCount)
            {
                if (switched || _scroll.VerticalOffset >= _scroll.ScrollableHeight - 24)
                    Dispatcher.BeginInvoke(_scroll.ScrollToEnd, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            _lastCount = lines.Count;
            _lastKey = m.ChatOpen;
        }
    }

    /// <summary>
    /// Clears and refills the message stack: date rules between days, system notices, task cards,
    /// and bubbles whose name label, avatar and seen status depend on the neighbouring lines.
    /// </summary>
    void BuildLines(TrayModel m, IReadOnlyList<TeamLine> lines)
    {
        _lines.Children.Clear();
        var group = m.OpenConversation?.IsGroup == true;
        if (lines.Count == 0)
        {
            var (name, _) = m.ThreadHeader;
            // In a direct chat the prompt uses only the first space-separated word of the header
            // name.
            var empty = Ui.Text(group ? "No messages yet. Say hello to the group."
                : $"Say hi to {name.Split(' ')[0]}.", 13, fg: "Z.Muted", italic: true);
            empty.TextAlignment = TextAlignment.Center;
            empty.Margin = new(20, 40, 20, 0);
            _lines.Children.Add(empty);
            return;
        }
        DateOnly? shownDate = null;
        var names = m.MentionNames;
        // Seen status shows only under your latest message, and only once it
        // has left the outbox.
        var lastOwn = lines.Select((l, i) => (l, i)).LastOrDefault(x => x.l.Mine && !x.l.Sending).i;
        // A line gets the seen status only when it is both the latest own line and the latest sent
        // own line, so a newer line still sending hides it everywhere.
        var lastMine = lines.Select((l, i) => (l, i)).LastOrDefault(x => x.l.Mine).i;
        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            var day = DateOnly.FromDateTime(l.Message.At.ToLocalTime().DateTime);
            // Lines with a default timestamp never open a date rule; otherwise a rule appears each
            // time the local calendar day changes from the one last shown.
            if (l.Message.At != default && day != shownDate)
            {
                _lines.Children.Add(DateLine(day, m.Now));
                shownDate = day;
            }
            var prev = i > 0 ? lines[i - 1] : null;
            var next = i < lines.Count - 1 ? lines[i + 1] : null;
            if (l.Message.System)
            {
                // System messages show as a centred notice.
                var notice = ChatView.NoticeLine(l.Message.Body);
                notice.Margin = new(12, 8, 12, 8);
                _lines.Children.Add(notice);
                continue;
            }
            if (l.Message.TaskId is { } taskId)
            {
                // A task posted to the group: the card by itself, no avatar or
                // bubble.
                if (m.ItemByRemote(taskId) is { } posted)
                {
                    // A posted task found by its remote id shows as a full thread card; otherwise
                    // a one-line note stands in, naming who posted it.
                    var card = TaskCardV2.Build(posted, m, thread: true);
                    card.Margin = new(0, 8, 0, 8);
                    _lines.Children.Add(card);
                }
                else
                {
                    var missing = Ui.Text($"{l.Who} posted a task for the group.", 12, fg: "Z.Muted");
                    missing.HorizontalAlignment = HorizontalAlignment.Center;
                    missing.Margin = new(0, 8, 0, 8);
                    _lines.Children.Add(missing);
                }
                continue;
            }
            // The sender's name shows only in groups, on others' lines, when the line above is
            // null, your own, from someone else, a task or a system notice. Example: Ann, Ann, Bo
            // shows the name on the first Ann and on Bo only.
            var show = group && !l.Mine && (prev?.Mine != false || prev.Who != l.Who || prev.Message.TaskId != null || prev.Message.System);
            // With no next line, next?.Mine is null and never equals a bool, so the final line
            // always ends its run and gets the avatar.
            var lastOfRun = next?.Mine != l.Mine || next.Who != l.Who || next.Message.TaskId != null || next.Message.System;
            _lines.Children.Add(Bubble(m, l, show, lastOfRun, l.Mine && i == lastOwn && i == lastMine, group, names));
        }
    }

    /// <summary>The centred "Today" / "Yesterday" / date rule drawn between message groups.</summary>
    static FrameworkElement DateLine(DateOnly day, DateTimeOffset now)
    {
        // Today and yesterday come from the model's clock in local time; older days use a fixed
        // invariant format of short weekday, day number and short month name, whatever the user's
        // culture.
        var today = DateOnly.FromDateTime(now.ToLocalTime().DateTime);
        var label = day == today ? "Today" : day == today.AddDays(-1) ? "Yesterday"
            : day.ToString("ddd, d MMM", System.Globalization.CultureInfo.InvariantCulture);
        var grid = new Grid { Margin = new(0, 10, 0, 6) };
        grid.ColumnDefinitions.Add(new());
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new());
        // Three columns: a star-sized line, the auto-sized label, another star-sized line, so the
        // label sits centred between two rules.
        grid.Children.Add(Ui.Res<Border>(new() { Height = 1, VerticalAlignment = VerticalAlignment.Center }, Border.BackgroundProperty, "Z.Line"));
        var text = Ui.Text(label, 12, fg: "Z.Muted");
        text.Margin = new(10, 0, 10, 0);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var right = Ui.Res<Border>(new() { Height = 1, VerticalAlignment = VerticalAlignment.Center }, Border.BackgroundProperty, "Z.Line");
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Message text with @name mentions set in bold orange.
    /// </summary>
    internal static TextBlock BodyText(string body, IReadOnlyList<string> names, double size = 14)
    {
        var block = new TextBlock { FontSize = size, TextWrapping = TextWrapping.Wrap,
            LineHeight = size == 13.5 ? 19 : Math.Round(size * 1.45) };
        block.SetResourceReference(TextBlock.ForegroundProperty, "Z.Ink");
        var at = 0;
        foreach (var span in Mentions.Find(body, names))
        {
            if (span.Start > at) block.Inlines.Add(new Run(body[at..span.Start]));
            var hit = new Run(body.Substring(span.Start, span.Length)) { FontWeight = FontWeights.Bold };
            hit.SetResourceReference(TextElement.ForegroundProperty, "Z.OrangeInk");
            block.Inlines.Add(hit);
            at = span.Start + span.Length;
        }
        if (at < body.Length) block.Inlines.Add(new Run(body[at..]));
        return block;
    }

    /// <summary>
    /// Builds one message row: optional avatar column, then a column holding the bubble and a meta
    /// line of time, seen status and actions. showName, lastOfRun and showSeen come from
    /// BuildLines' neighbour checks.
    /// </summary>
    static FrameworkElement Bubble(TrayModel m, TeamLine l, bool showName, bool lastOfRun, bool showSeen, bool group, IReadOnlyList<string> names)
    {
        var msg = l.Message;
        // MaxWidth caps every bubble at 288 and the alignment puts your lines on the right.
        var column = new StackPanel { MaxWidth = 288, HorizontalAlignment = l.Mine ? HorizontalAlignment.Right : HorizontalAlignment.Left };
        var body = new StackPanel();
        if (showName) body.Children.Add(Ui.Text(l.Who, 12.5, FontWeights.Bold, fg: msg.ByOwner ? "Z.OrangeInk" : "Z.Ok"));
        // The quote strip inside the bubble: the original's author and a clipped
        // one-line snippet above the message text.
        if (msg.ReplyToId != null && (!string.IsNullOrEmpty(msg.ReplyToBody) || !string.IsNullOrEmpty(msg.ReplyToBy)))
        {
            var quoteStack = new StackPanel();
            quoteStack.Children.Add(Ui.Text(msg.ReplyToBy ?? "", 11.5, FontWeights.SemiBold, fg: "Z.Ink2", trim: true));
            quoteStack.Children.Add(Ui.Text(msg.ReplyToBody ?? "", 12, fg: "Z.Muted", trim: true));
            var quoteBorder = new Border
            {
                BorderThickness = new(3, 0, 0, 0),
                Padding = new(8, 4, 8, 4),
                Margin = new(0, 2, 0, 6),
                CornerRadius = new(4),
                Child = quoteStack,
            };
            var quote = Ui.Res<Border>(Ui.Res<Border>(quoteBorder, Border.BorderBrushProperty, "Z.Orange"), Border.BackgroundProperty, "Z.Fill");
            body.Children.Add(quote);
        }
        // A deleted message keeps its slot but carries no content.
        TextBlock? text;
        if (msg.Deleted)
        {
            text = Ui.Text("This message was deleted", 13.5, fg: "Z.Muted", italic: true);
            // The deleted text is set italic again through FontStyle after Ui.Text builds it.
            text.FontStyle = FontStyles.Italic;
        }
        else if (l.Batch is { Count: > 1 } batch)
        {
            // A batch of files as one grid, with the shared caption under it.
            var stack = FileCard.BatchGrid(m, batch, l.Mine ? null : l.Who, onRight: l.Mine);
            stack.Margin = new(0, showName ? 4 : 0, 0, 0);
            body.Children.Add(stack);
            var caption = batch[^1].Caption;
            // Captions go through BodyText so mentions in them are highlighted like message text.
            text = !string.IsNullOrEmpty(caption) ? BodyText(caption, names, 13.5) : null;
        }
        else if (msg.File is { } file)
        {
            // A single file's card, with its caption.
            var card = FileCard.Line(m, file, l.Mine ? null : l.Who, onRight: l.Mine);
            card.Margin = new(0, showName ? 4 : 0, 0, 0);
            body.Children.Add(card);
            text = !string.IsNullOrEmpty(file.Caption) ? BodyText(file.Caption, names, 13.5) : null;
        }
        else if (l.Upload is { } upload)
        {
            // A pending upload is always drawn aligned right, with its typed body as caption when
            // non-empty.
            body.Children.Add(FileCard.Pending(m, upload, onRight: true));
            text = upload.Body.Length > 0 ? BodyText(upload.Body, names, 13.5) : null;
        }
        else text = BodyText(msg.Body, names, 13.5);
        if (text != null)
        {
            // Text sits 8 pixels below a file, upload or batch, 2 below a sender name, and flush
            // otherwise.
            text.Margin = new(0, msg.File != null || l.Upload != null || l.Batch != null ? 8 : showName ? 2 : 0, 0, 0);
            body.Children.Add(text);
        }

        // A message mid-edit keeps an orange ring round its slot.
        var editing = m.TeamEditing?.Id == msg.Id && msg.Id > 0;
        var shell = new Border
        {
            CornerRadius = l.Mine ? new(12, 12, 4, 12) : new(12, 12, 12, 4),
            Padding = new(12, 8, 12, 8),
            BorderThickness = new(l.MentionsMe || editing ? 1.5 : l.Mine ? 0 : 1),
            Opacity = l.Sending ? 0.7 : 1,
            Child = body,
        };
        var bubble = Ui.Res<Border>(Ui.Res<Border>(shell, Border.BackgroundProperty, l.MentionsMe ? "Z.OrangeTint" : l.Mine ? "Z.TvMineBg" : "Z.Surface"),
            Border.BorderBrushProperty, l.MentionsMe || editing ? "Z.Orange" : "Z.Line");
        column.Children.Add(bubble);
        var meta = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = l.Mine ? HorizontalAlignment.Right : HorizontalAlignment.Left, Margin = new(2, 3, 2, 2) };
        // Sending lines show "Sending…" instead of a clock. With showSeen, a group reads "Seen by
        // 3" for three viewers and a direct chat just "Seen"; a zero count adds nothing.
        var time = l.Sending ? "Sending…" : TeamTaskEngine.Clock(msg.At) + (msg.Edited && !msg.Deleted ? " (edited)" : "") + (showSeen
            ? group ? msg.SeenBy > 0 ? $" · Seen by {msg.SeenBy}" : "" : msg.SeenBy > 0 ? " · Seen" : "" : "");
        var timeText = Ui.Text(time, 12, fg: "Z.Muted");
        // Who has seen it, on hover.
        if (showSeen && msg.SeenNames is { Count: > 0 } viewers)
            timeText.ToolTip = "Seen by " + string.Join(", ", viewers);
        meta.Children.Add(timeText);
        // Actions under the bubble: reply, and on hover edit / delete / report.
        if (!l.Sending && !msg.Deleted && msg.Id > 0)
        {
            meta.Children.Add(Ui.Text(" · ", 12, fg: "Z.Muted"));
            meta.Children.Add(Tv.Bare(Ui.Text("Reply", 12, FontWeights.SemiBold, "Z.Ink2"), () => m.StartTeamReply(msg), $"Reply to {l.Who}", null));
            if (!l.Mine && !msg.ByOwner)
            {
                // Other people's lines can be reported; the owner's can't.
                var report = Tv.Bare(Ui.Text("Report", 11.5, FontWeights.SemiBold, "Z.Muted"), () => m.OpenReport(m.ChatOpen ?? "", msg), "Report this message");
                var dot = Ui.Text(" · ", 11.5, fg: "Z.Muted");
                // Hidden until hover. The dot goes too, or a leading separator
                // floats on the right edge of an untouched line.
                report.Opacity = dot.Opacity = 0;
                meta.Children.Add(dot);
                meta.Children.Add(report);
                column.MouseEnter += (_, _) => report.Opacity = dot.Opacity = 1;
                // Leaving the line keeps Report visible while it holds keyboard focus.
                column.MouseLeave += (_, _) => report.Opacity = dot.Opacity = report.IsKeyboardFocused ? 1 : 0;
                report.GotKeyboardFocus += (_, _) => report.Opacity = dot.Opacity = 1;
            }
            // CanChange gates edit and delete; a line with a file gets Delete only.
            if (l.CanChange)
            {
                // Edit and delete, shown on hover; a file can be deleted but not edited.
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Opacity = 0 };
                if (msg.File == null)
                {
                    actions.Children.Add(Ui.Text(" · ", 11.5, fg: "Z.Muted"));
                    actions.Children.Add(Tv.Bare(Ui.Text("Edit", 11.5, FontWeights.SemiBold, "Z.Ink2"), () => m.StartEdit(msg), "Edit your message"));
                }
                actions.Children.Add(Ui.Text(" · ", 11.5, fg: "Z.Muted"));
                actions.Children.Add(Tv.Bare(Ui.Text("Delete", 11.5, FontWeights.SemiBold, "Z.RedText"), () => m.AskDelete(msg), "Delete for everyone"));
                meta.Children.Add(actions);
                column.MouseEnter += (_, _) => actions.Opacity = 1;
                // Leaving the line keeps the actions visible while focus is inside them or the
                // line is being edited.
                column.MouseLeave += (_, _) => actions.Opacity = actions.IsKeyboardFocusWithin || editing ? 1 : 0;
                actions.GotKeyboardFocus += (_, _) => actions.Opacity = 1;
                // An in-progress edit keeps its actions on screen while hovering
                // elsewhere.
                if (editing) actions.Opacity = 1;
            }
        }
        column.Children.Add(meta);
        // Right-click menu — the same verbs the hover row shows.
        if (!l.Sending && !msg.Deleted && msg.Id > 0)
        {
            var menu = new ContextMenu();
            column.ContextMenu = menu;
            // The menu is refilled each time it opens, so its items reflect the model at that
            // moment rather than at rebuild.
            column.ContextMenuOpening += (_, _) => FillLineMenu(menu, m, l);
        }

        // The transparent background makes the whole row hit-testable, including gaps between
        // elements.
        var row = new Grid { Margin = new(0, showName ? 8 : 2, 0, 2), Background = Brushes.Transparent };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new());
        if (!l.Mine)
        {
            // Only the last line of a run shows the avatar; earlier lines get an empty 24-pixel
            // spacer so their bubbles line up. An empty initials string shows a bullet instead.
            FrameworkElement face = lastOfRun
                ? Tv.Face(l.Initials.Length > 0 ? l.Initials : "•", 24, msg.ByOwner ? "Z.OrangeTint" : "Z.Fill", msg.ByOwner ? "Z.OrangeInk" : "Z.Ink")
                : new Border { Width = 24 };
            face.VerticalAlignment = VerticalAlignment.Bottom;
            // The 22-pixel bottom margin lifts the avatar above the meta line, next to the bubble.
            face.Margin = new(0, 0, 8, 22);
            row.Children.Add(face);
        }
        Grid.SetColumn(column, 1);
        row.Children.Add(column);
        // What the line says: a file's name and caption, a pending upload's,
        // or the text.
        var sent = msg.Deleted ? "This message was deleted"
            : msg.File is { } sentFile ? ChatFiles.Preview(sentFile.Name) + (string.IsNullOrEmpty(sentFile.Caption) ? "" : ". " + sentFile.Caption)
            : l.Upload is { } pending ? ChatFiles.Preview(pending.FileName ?? "file") + (pending.Body.Length > 0 ? ". " + pending.Body : "")
            : msg.Body;
        // One sentence for the whole line for screen readers, ending with
        // whether it mentions you.
        AutomationProperties.SetName(row, $"{l.Who}: {sent}. {time}{(l.MentionsMe ? ". Mentions you" : "")}");
        return row;
    }

    /// <summary>
    /// The line's right-click menu: reply on anyone's line; edit and delete on
    /// your own while they can still change; report on other people's.
    /// Rebuilt on open, so it tracks the current state.
    /// </summary>
    internal static void FillLineMenu(ContextMenu menu, TrayModel m, TeamLine l)
    {
        var msg = l.Message;
        menu.Items.Clear();
        void Add(string label, Action run)
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => run();
            menu.Items.Add(item);
        }
        Add("Reply", () => m.StartTeamReply(msg));
        if (l.CanChange)
        {
            if (msg.File == null) Add("Edit", () => m.StartEdit(msg));
            Add("Delete for everyone", () => m.AskDelete(msg));
        }
        if (!l.Mine && !msg.ByOwner)
            Add("Report this message", () => m.OpenReport(m.ChatOpen ?? "", msg));
    }

    /// <summary>
    /// Builds a new stack for the composer each rebuild and re-parents the shared input and mention
    /// box into it. When posting isn't allowed only the model's note is shown and the input stays
    /// detached.
    /// </summary>
    void BuildComposer(TrayModel m, bool canPost, string note)
    {
        var stack = new StackPanel();
        if (!canPost)
        {
            var hint = Ui.Text(note, 13, fg: "Z.Muted", italic: true);
            hint.TextAlignment = TextAlignment.Center;
            hint.Margin = new(8, 6, 8, 6);
            stack.Children.Add(hint);
            _composer.Child = stack;
            return;
        }
        // Editing takes precedence over replying, so only one strip shows above the input.
        if (m.TeamEditing is { } editing)
        {
            // The message being edited, with a button to cancel the edit.
            var lane = new Grid { Margin = new(0, 0, 0, 8) };
            lane.ColumnDefinitions.Add(new());
            lane.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var what = new StackPanel();
            what.Children.Add(Ui.Text("Editing your message", 12, FontWeights.SemiBold, "Z.Ink2"));
            what.Children.Add(Ui.Text(editing.Body, 12, fg: "Z.Muted", trim: true));
            var swatch = Ui.Res<Border>(new Border
            {
                BorderThickness = new(3, 0, 0, 0),
                Padding = new(8, 3, 8, 3),
                Child = what,
            }, Border.BorderBrushProperty, "Z.Orange");
            lane.Children.Add(swatch);
            var cancel = Tv.Icon("M6 6l12 12M18 6 6 18", m.CancelEdit, "Cancel editing", "Transparent", 10, "Z.Ink2", thickness: 3);
            Grid.SetColumn(cancel, 1);
            lane.Children.Add(cancel);
            stack.Children.Add(lane);
        }
        else if (m.TeamReplyTo is { } replyTo)
        {
            // An orange-bar card of what's being replied to.
            var lane = new Grid { Margin = new(0, 0, 0, 8) };
            lane.ColumnDefinitions.Add(new());
            lane.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var what = new StackPanel();
            // The owner's replies use the model's owner name; others use the first word of their
            // name, falling back to "yourself" when that word is empty.
            what.Children.Add(Ui.Text("Replying to " + (replyTo.ByOwner ? m.OwnerFirstStart : (replyTo.ByName.Split(' ')[0] is { Length: > 0 } f ? f : "yourself")),
                12, FontWeights.SemiBold, "Z.Ink2"));
            what.Children.Add(Ui.Text(replyTo.Body, 12, fg: "Z.Muted", trim: true));
            var swatch = Ui.Res<Border>(new Border
            {
                BorderThickness = new(3, 0, 0, 0),
                Padding = new(8, 3, 8, 3),
                Child = what,
            }, Border.BorderBrushProperty, "Z.Orange");
            lane.Children.Add(swatch);
            var cancel = Tv.Icon("M6 6l12 12M18 6 6 18", m.CancelTeamReply, "Cancel reply", "Transparent", 10, "Z.Ink2", thickness: 3);
            Grid.SetColumn(cancel, 1);
            lane.Children.Add(cancel);
            stack.Children.Add(lane);
        }
        // Tag carries the hint for the current mode, chosen in order: editing, replying, offline,
        // group chat, then the default.
        _input.Tag = m.TeamEditing != null ? "Edit your message · Enter saves · Esc cancels"
            : m.TeamReplyTo != null ? "Reply · Esc cancels"
            : m.Offline ? $"Message {m.ThreadHeader.Item1} (sends when you’re back online)"
            : m.OpenConversation?.IsGroup == true ? "Message · @ to mention someone"
            : "Message · Shift+Enter for a new line";
        // A WPF element can have only one parent, and the previous rebuild's stack still holds the
        // shared mention box and input, so they are detached before being added again.
        Inputs.Detach(_mentionBox);
        stack.Children.Add(_mentionBox);
        var open = m.ChatOpen;
        var queued = m.Attached(open);
        // The tray of queued files shows only outside an edit and only when files are queued for
        // the open chat.
        if (m.TeamEditing == null && open != null && queued.Count > 0)
            stack.Children.Add(FileCard.SendTray(this, m, open));
        var bar = new Grid();
        bar.ColumnDefinitions.Add(new());
        bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Inputs.Detach(_input);
        bar.Children.Add(_input);
        // A message mid-edit can't take a new attachment — the paperclip's
        // gone, not merely disabled.
        if (m.TeamEditing == null && open != null && (m.FilesOn || queued.Count > 0))
        {
            var attach = FileCard.AttachButton(this, m, open);
            attach.Margin = new(4, 0, 0, 2);
            Grid.SetColumn(attach, 1);
            bar.Children.Add(attach);
        }
        var send = Tv.Send(() =>
        {
            var text = _input.Text;
            // With files queued, Send uploads them with the text as caption.
            if (TrySendFile(m, text) || (!string.IsNullOrWhiteSpace(text) && m.SendTeam(text))) _input.Text = "";
        }, aria: m.TeamEditing != null ? "Save changes" : "Send message");
        send.Margin = new(8, 0, 0, 2);
        Grid.SetColumn(send, 2);
        bar.Children.Add(send);
        stack.Children.Add(bar);
        _composer.Child = stack;
    }

    /// <summary>
    /// Whether the composer handed this submit to the file path: nothing is
    /// mid-edit, a chat is open with queued files, and the thread allows posting.
    /// </summary>
    static bool TrySendFile(TrayModel m, string text)
    {
        if (m.TeamEditing != null) return false;
        return m.ChatOpen is { } open && m.Attached(open).Count > 0 && m.ThreadPosting.Can && m.SendFiles(open, text);
    }

    /// <summary>
    /// Shows the report dialog over the thread when the model has one, or clears the overlay. A
    /// null message means reporting a person by name; otherwise the quoted line is shown.
    /// </summary>
    void BuildReport(TrayModel m)
    {
        if (m.Report is not { } report) { _overlay.Content = null; return; }
        var (chat, about, name) = report;
        var shade = new Grid();
        var dim = Ui.Res<Border>(new(), Border.BackgroundProperty, "Z.DimCard");
        // Clicking the dimmed backdrop closes the report, and the click is marked handled.
        dim.MouseLeftButtonDown += (_, e) => { m.CloseReport(); e.Handled = true; };
        shade.Children.Add(dim);
        var stack = new StackPanel { Margin = new(16, 16, 16, 14) };
        stack.Children.Add(Ui.Text(about == null ? $"Report {name}" : "Report this message", 16, FontWeights.Bold, fg: "Z.Ink"));
        if (about is { } row)
        {
            var quote = new Border
            {
                BorderThickness = new(3, 0, 0, 0), Padding = new(10, 6, 10, 6), Margin = new(0, 10, 0, 0), CornerRadius = new(4),
                Child = Ui.Text($"{row.ByName.Split(' ')[0]}: {row.Body}", 12.5, fg: "Z.Ink2", italic: true),
            };
            stack.Children.Add(Ui.Res<Border>(Ui.Res<Border>(quote, Border.BorderBrushProperty, "Z.Line2"), Border.BackgroundProperty, "Z.Fill"));
        }
        var hint = Ui.Text(m.ReportHint, 12.5, fg: "Z.Muted", italic: true);
        hint.Margin = new(0, 10, 0, 10);
        stack.Children.Add(hint);
        // The reason box is requested under a key made of the chat and the reported message's id,
        // which is empty when reporting a person.
        var box = Inputs.Keep($"report:{chat}:{about?.Id}", () => Tv.Field("What happened? (optional)", multiLine: true));
        stack.Children.Add(box);
        var actions = new WrapPanel { Margin = new(0, 12, 0, 0) };
        // The reason is read and the box cleared before SendReport runs.
        var sendReport = Tv.Btn("Send report", true, () => { var reason = box.Text; box.Text = ""; m.SendReport(reason); });
        sendReport.Margin = new(0, 0, 8, 0);
        actions.Children.Add(sendReport);
        actions.Children.Add(Tv.Btn("Cancel", false, m.CloseReport));
        stack.Children.Add(actions);
        var card = new Border
        {
            CornerRadius = new(16), Margin = new(14), VerticalAlignment = VerticalAlignment.Center,
            Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 8, Opacity = 0.25, Direction = 270 },
            Child = stack,
        };
        var panel = Ui.Res<Border>(card, Border.BackgroundProperty, "Z.Surface");
        // Marks clicks inside the card handled so they go no further up the tree.
        panel.MouseLeftButtonDown += (_, e) => e.Handled = true;
        AutomationProperties.SetName(panel, "Report");
        shade.Children.Add(panel);
        _overlay.Content = shade;
        // Land the caret in the reason box once the panel is shown.
        panel.Loaded += (_, _) => box.Focus();
    }

    /// <summary>Asks before a message is deleted for everyone.</summary>
    void BuildDelete(TrayModel m)
    {
        // Shows the confirmation over the thread when the model asks to delete a message, or
        // clears the overlay; Render calls this only when no report is open.
        if (m.DeleteAsk is not { } about) { _overlay.Content = null; return; }
        var shade = new Grid();
        var dim = Ui.Res<Border>(new(), Border.BackgroundProperty, "Z.DimCard");
        // Clicking the dimmed backdrop cancels the delete, the same as the Cancel button.
        dim.MouseLeftButtonDown += (_, e) => { m.CancelDelete(); e.Handled = true; };
        shade.Children.Add(dim);
        var stack = new StackPanel { Margin = new(16, 16, 16, 14) };
        stack.Children.Add(Ui.Text("Delete for everyone?", 16, FontWeights.Bold, fg: "Z.Ink"));
        var quote = new Border
        {
            BorderThickness = new(3, 0, 0, 0), Padding = new(10, 6, 10, 6), Margin = new(0, 10, 0, 0), CornerRadius = new(4),
            Child = Ui.Text(about.Body, 12.5, fg: "Z.Ink2", italic: true),
        };
        stack.Children.Add(Ui.Res<Border>(Ui.Res<Border>(quote, Border.BorderBrushProperty, "Z.Line2"), Border.BackgroundProperty, "Z.Fill"));
        var explain = Ui.Text("Everyone in this chat will see “This message was deleted” instead.",
            12.5, fg: "Z.Muted", italic: true);
        explain.Margin = new(0, 10, 0, 0);
        stack.Children.Add(explain);
        var actions = new WrapPanel { Margin = new(0, 12, 0, 0) };
        var delete = Tv.Btn("Delete", true, m.ConfirmDelete, "Delete for everyone");
        delete.Margin = new(0, 0, 8, 0);
        actions.Children.Add(delete);
        actions.Children.Add(Tv.Btn("Cancel", false, m.CancelDelete));
        stack.Children.Add(actions);
        var card = new Border
        {
            CornerRadius = new(16), Margin = new(14), VerticalAlignment = VerticalAlignment.Center,
            Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 8, Opacity = 0.25, Direction = 270 },
            Child = stack,
        };
        var panel = Ui.Res<Border>(card, Border.BackgroundProperty, "Z.Surface");
        panel.MouseLeftButtonDown += (_, e) => e.Handled = true;
        AutomationProperties.SetName(panel, "Delete for everyone?");
        shade.Children.Add(panel);
        _overlay.Content = shade;
        // Focus lands on Delete once the panel is shown, so Enter confirms.
        panel.Loaded += (_, _) => delete.Focus();
    }

    /// <summary>Show mention suggestions for an @token behind the caret.</summary>
    void UpdateMentions()
    {
        var m = Model;
        var open = m?.OpenConversation is { IsGroup: true };
        (int At, string Query)? query = open ? Mentions.Query(_input.Text, _input.CaretIndex) : null;
        if (query is not { } q || q.At == _mentionDismissedAt)
        {
            if (query is null) _mentionDismissedAt = -1;
            HideMentions();
            return;
        }
        // Up to six matching members are listed; none hides the box.
        var people = Mentions.Suggest(q.Query, m!.MentionPeople, 6);
        if (people.Count == 0) { HideMentions(); return; }
        // The highlight returns to the top when the typed query changes, and is clamped so a
        // shorter list never leaves it out of range.
        if (_mentionQuery?.Query != q.Query) _mentionIndex = 0;
        _mentionQuery = q;
        _mentionPeople = people;
        _mentionIndex = Math.Clamp(_mentionIndex, 0, people.Count - 1);
        _mentionRows.Children.Clear();
        for (var i = 0; i < people.Count; i++)
        {
            var row = new Grid { MinHeight = 36 };
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new());
            var avatar = Tv.Face(TeamTaskEngine.Initials(people[i].Name), 24,
                people[i].MemberId == 0 ? "Z.OrangeTint" : "Z.Fill",
                people[i].MemberId == 0 ? "Z.OrangeInk" : "Z.Ink");
            avatar.Margin = new(6, 0, 10, 0);
            avatar.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(avatar);
            var who = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            who.Children.Add(Ui.Text(people[i].Name, 13.5, FontWeights.SemiBold, "Z.Ink"));
            if (!string.IsNullOrEmpty(people[i].Role))
            {
                // The role's first letter is upper-cased and two spaces separate it from the name,
                // so "admin" shows as "  Admin".
                var role = Ui.Text("  " + char.ToUpperInvariant(people[i].Role![0]) + people[i].Role![1..], 12, fg: "Z.Muted");
                role.VerticalAlignment = VerticalAlignment.Center;
                who.Children.Add(role);
            }
            Grid.SetColumn(who, 1);
            row.Children.Add(who);
            var bordered = new Border { CornerRadius = new(8), Child = row, Background = Brushes.Transparent };
            Border body = i == _mentionIndex ? Ui.Res<Border>(bordered, Border.BackgroundProperty, "Z.Hover") : bordered;
            var pick = people[i];
            var button = Tv.Bare(body, () => InsertMention(pick), $"Mention {people[i].Name}");
            // Rows can't take focus, so clicks and arrow keys leave the caret in the composer.
            button.Focusable = false;
            _mentionRows.Children.Add(button);
        }
        _mentionBox.Visibility = Visibility.Visible;
    }

    /// <summary>Dismiss suggestions; the next token re-opens them.</summary>
    void HideMentions()
    {
        // Clears the query and the list, so OnMentionKey's visibility and count checks ignore keys
        // until suggestions open again.
        _mentionBox.Visibility = Visibility.Collapsed;
        _mentionQuery = null;
        _mentionPeople = Array.Empty<TeamMember>();
    }

    void InsertMention(TeamMember person)
    {
        // Does nothing when no query is open. Hiding first clears the stored query; setting the
        // text then raises TextChanged, so UpdateMentions re-runs on the new text and caret.
        if (_mentionQuery is not { } query) return;
        var (text, caret) = Mentions.Insert(_input.Text, query.At, _input.CaretIndex, person.Name);
        HideMentions();
        _input.Text = text;
        _input.CaretIndex = caret;
        _input.Focus();
    }

    /// <summary>Arrow keys / Enter / Esc move and act on the open suggestion.</summary>
    void OnMentionKey(object sender, KeyEventArgs e)
    {
        // Keys pass through untouched unless the box is visible with people listed, so Enter sends
        // normally otherwise.
        if (_mentionBox.Visibility != Visibility.Visible || _mentionPeople.Count == 0) return;
        switch (e.Key)
        {
            case Key.Down:
                // Down wraps past the end: with three people, index 2 goes to 0. Each move re-runs
                // UpdateMentions to redraw the highlight.
                _mentionIndex = (_mentionIndex + 1) % _mentionPeople.Count;
                UpdateMentions();
                e.Handled = true;
                break;
            case Key.Up:
                // Adding the count before the modulo keeps the index non-negative: with three
                // people, index 0 goes to 2.
                _mentionIndex = (_mentionIndex - 1 + _mentionPeople.Count) % _mentionPeople.Count;
                UpdateMentions();
                e.Handled = true;
                break;
            // The Shift check applies to both keys, so Shift+Enter still inserts a new line while
            // suggestions are open.
            case Key.Return or Key.Tab when (Keyboard.Modifiers & ModifierKeys.Shift) == 0:
                InsertMention(_mentionPeople[_mentionIndex]);
                e.Handled = true;
                break;
            case Key.Escape:
                // Remembers the @ position so this token stays closed until the caret leaves any
                // mention token.
                _mentionDismissedAt = _mentionQuery?.At ?? -1;
                HideMentions();
                e.Handled = true;
                break;
        }
    }
}
