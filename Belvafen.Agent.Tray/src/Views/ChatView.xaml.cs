/*
 * Renders the tray's chat thread and composer from a TrayModel each time Render is called,
 * skipping work wherever a cached string signature says nothing changed. Render refreshes the
 * cheap parts every time: the connection note, the composer hint, the reply bar, attachments, the
 * quick-reply row and the pickers. After that, one signature over every row decides whether
 * RenderRows rebuilds the whole log. Rebuilt rows are indexed by key for quote jumps, and _known
 * lets only never-seen message rows animate and count toward the Jump button. The scroll state
 * (_atBottom, _unseen) is shared by Render, OnScrollChanged, Send, ShowLatest and OnJump. Typing
 * writes straight back to Model.Draft.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Linq;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Tray.Widget;

namespace Belvafen.Agent.Tray.Views;

public partial class ChatView : UserControl
{
    /// <summary>
    /// Used as the faint offset card drawn under the other side's bubbles; built through Frozen so
    /// one instance can serve every bubble.
    /// </summary>
    private static readonly Brush Lift = Frozen(Color.FromArgb(20, 20, 18, 16));

    /// <summary>
    /// Last thread signature built in Render; an equal signature means the rows on screen are kept
    /// as they are.
    /// </summary>
    private string _signature = "";
    /// <summary>
    /// Favourites joined by "|"; QuickRow's buttons are rebuilt only when this changes.
    /// </summary>
    private string _quickRow = "";
    /// <summary>
    /// Holds "{QuickOpen}|favourites"; a leading "True" tells RenderLists that the panel was
    /// already open last time, so it should not animate in again.
    /// </summary>
    private string _quickList = "";
    private string _background = "";
    /// <summary>
    /// Each attached file as "path:described"; an empty value means nothing was attached before,
    /// which is what triggers the arrival animation.
    /// </summary>
    private string _attachShown = "";
    /// <summary>
    /// Turns true after the first non-empty RenderRows; until then, incoming rows are drawn without
    /// sliding in.
    /// </summary>
    private bool _primed;
    private const double QuickHeight = 52;
    /// <summary>
    /// Null until UpdateQuick first runs, so that first call sizes QuickHost directly instead of
    /// folding it.
    /// </summary>
    private bool? _quickShown;
    /// <summary>
    /// Whether the reply bar was visible on the last Render, so it animates only when it first
    /// appears.
    /// </summary>
    private bool _replyShown;
    /// <summary>
    /// True while the view is pinned to the newest message; OnScrollChanged keeps it current and
    /// Send and ShowLatest force it back on.
    /// </summary>
    private bool _atBottom = true;
    /// <summary>
    /// Count of the other side's new messages that arrived while scrolled up; RenderJump shows it
    /// on the Jump button.
    /// </summary>
    private int _unseen;
    /// <summary>
    /// Current row elements by key, refilled on every rebuild; JumpTo uses it to find a quoted
    /// message.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _rows = new();
    /// <summary>
    /// Every row key ever rendered, never cleared, so a row is announced at most once even though
    /// the log is rebuilt wholesale.
    /// </summary>
    private readonly HashSet<string> _known = [];

    public TrayModel? Model { get; set; }

    public ChatView()
    {
        InitializeComponent();
        // The emoji keys never change, so they are built once here rather than in Render.
        foreach (var emoji in QuickReplies.Emoji) EmojiGrid.Children.Add(EmojiKey(emoji));
        // Clicking anywhere outside the open quick-reply or emoji picker closes it. The preview
        // (tunnelling) event sees the click before any child control handles it.
        PreviewMouseDown += (_, e) =>
        {
            if (Model is not { } m || !(m.QuickOpen || m.EmojiOpen)) return;
            var src = e.OriginalSource as DependencyObject;
            if (src is null) return;
            //the pickers and the buttons that open them leave theirs open
            if (new FrameworkElement[] { QuickPanel, EmojiPanel, QuickButton, EmojiButton }
                .Any(p => IsInside(src, p))) return;
            m.CloseMenu();
        };
    }

    /// <summary>
    /// Queued on the dispatcher at Input priority, so the call returns at once and focus is set
    /// when the dispatcher reaches that work.
    /// </summary>
    public void FocusComposer() => Dispatcher.BeginInvoke(() => Input.Focus(),
        System.Windows.Threading.DispatcherPriority.Input);

    /// <summary>
    /// The order matters: UpdateQuick runs before RenderLists and before the signature check, so
    /// the hint and pickers stay current even when the rows themselves are unchanged.
    /// </summary>
    public void Render()
    {
        if (Model is not { } m) return;

        //no status at all means the agent can't be reached right now
        var note = m.Status?.State switch
        {
            AgentState.Connected or AgentState.UpdateRequired => null,
            AgentState.Offline => null,
            null => "Belvafen isn't running right now. Your messages are sent once it starts.",
            _ => "This PC isn't connected to Belvafen yet.",
        };
        // Connected, UpdateRequired and Offline show no note; a missing status and every other
        // state each get their own sentence.
        ConnectionText.Text = note ?? "";
        ConnectionNote.Visibility = note is null ? Visibility.Collapsed : Visibility.Visible;

        // The hint is chosen by precedence: offline first, then an open reply, then the large-text
        // setting, then the default shortcut hint.
        Input.Tag = m.Offline
            ? $"Message {m.OwnerFirst} (sends when you’re back online)"
            : m.ReplyTo is not null ? $"Reply to {m.OwnerFirst} · Esc cancels"
            : m.Settings.TextLarge ? $"Message {m.OwnerFirst}…"
            : "Message · Shift+Enter for a new line";
        //the tag is what shows while the box is empty
        AutomationProperties.SetName(Input, $"Message {m.OwnerName}");
        AutomationProperties.SetHelpText(Input, "Enter sends, Shift+Enter makes a new line");

        RenderBackground(m);

        ReplyBar.Visibility = m.ReplyTo is null ? Visibility.Collapsed : Visibility.Visible;
        if (m.ReplyTo is { } to)
        {
            // A reply to a row whose Who is "me" reads "yourself"; any other reply names the
            // owner.
            ReplyWho.Text = $"Replying to {(to.Who == "me" ? "yourself" : m.OwnerName)}";
            ReplyText.Text = to.Text;
            // Motion.Arrive runs only on the hidden-to-shown transition; the flag is updated just
            // below, whatever the outcome.
            if (!_replyShown) Motion.Arrive(ReplyBar, 0, 6, 1, 160);
        }
        _replyShown = m.ReplyTo is not null;

        //the poll only fires while the window is quiet, so this cannot clobber a
        //half-typed reply; the guard is for the time between repolls
        if (Input.Text != m.Draft && !Input.IsKeyboardFocused) Input.Text = m.Draft;
        SendError.Text = m.SendError ?? "";
        SendError.Visibility = m.SendError is null ? Visibility.Collapsed : Visibility.Visible;
        RenderAttach(m);

        var rows = m.Thread;
        UpdateQuick(m, rows);
        RenderLists(m);

        //the day labels change as the clock passes midnight even when nothing
        //else did, so the signature carries the local date
        var signature = $"{m.FilesSignature}|{string.Join("|", rows.Select(r =>
            $"{r.Key}@{r.Meta}@{r.File}@{r.Batch?.Count}@{r.Upload?.Refused}" +
            $"@{r.Task?.Status}@{r.Task?.IsNew}" +
            $"@{string.Concat(r.Task?.Steps.Select(s => s.Done ? "1" : "0") ?? [])}" +
            $"@{r.Task?.Notes.Count}@{r.Task?.Activity.Count}" +
            $"@{r.Task?.Queued}"))}" +
            $"#{m.OpenCard}#{m.OpenLog}#{m.Now.ToLocalTime().Date:yyyyMMdd}#{m.OwnerName}";
        // An unchanged signature returns before the rebuild, so the existing elements, their
        // running animations and the scroll position are left alone.
        if (signature == _signature) return;

        // Compares against _rows before RenderRows refills it, so it measures whether this refresh
        // added rows.
        var grew = rows.Count > _rows.Count;
        _signature = signature;
        RenderRows(m, rows);
        EmptyState.Text = $"No messages yet. {m.OwnerFirstStart}’s messages show up here, " +
            "and you can write to them below.";
        EmptyState.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        //stay pinned when a message arrives, but let someone reading history keep
        //reading it — the Jump button is what brings them back down
        if ((grew && _atBottom) || (_rows.Count == rows.Count && _atBottom))
        {
            // Background priority is lower than layout, so the scroll happens after the rebuilt
            // rows are measured and ScrollToEnd reaches the real end.
            Dispatcher.BeginInvoke(() => Scroller.ScrollToEnd(), System.Windows.Threading.DispatcherPriority.Background);
        }
        // Updated after RenderRows, because Announce may have raised _unseen during the rebuild.
        RenderJump();
    }

    //the attach button shows while files are on or while drafts are still attached
    private void RenderAttach(TrayModel m)
    {
        // Drafts attached under the "admin" key; the same key is used by OnAttach, OnInputChanged
        // and Send.
        var files = m.Attached("admin");
        AttachButton.Visibility = m.FilesOn || files.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        var shown = string.Join("|", files.Select(d => $"{d.Path}:{d.Described}"));
        if (shown != _attachShown)
        {
            // Only the step from no attachments to some animates the tray in; adding a second file
            // does not replay it.
            var arrived = _attachShown.Length == 0 && files.Count > 0;
            _attachShown = shown;
            // The tray is rebuilt only when the path or description list changes; with nothing
            // attached it is removed entirely.
            AttachHost.Content = files.Count == 0 ? null : FileCard.SendTray(this, m, "admin");
            AttachHost.Visibility = files.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (arrived) Motion.Arrive(AttachHost, 0, 6, 1, 160);
        }
        // Sending needs either a file or text that is not only whitespace; OnInputChanged applies
        // the same rule while typing.
        SendButton.IsEnabled = files.Count > 0 || !string.IsNullOrWhiteSpace(Input.Text);
    }

    private void OnAttach(object sender, RoutedEventArgs e)
    {
        if (Model is { } m) FileCard.OpenMenu(this, m, "admin", AttachButton);
    }

    private void OnQuickWheel(object sender, MouseWheelEventArgs e)
    {
        // Turns the vertical wheel into horizontal scrolling of the favourites row. One notch
        // (Delta 120) moves the row 40 pixels left. Marking the event handled keeps the thread
        // from scrolling as well.
        if (QuickScroll.ScrollableWidth <= 0) return;
        QuickScroll.ScrollToHorizontalOffset(QuickScroll.HorizontalOffset - e.Delta / 3.0);
        e.Handled = true;
    }

    /// <summary>
    /// Called from Render and on every text change, because whether the row shows depends on the
    /// box being empty.
    /// </summary>
    private void UpdateQuick(TrayModel m, IReadOnlyList<ThreadRow> rows)
    {
        var favourites = m.QuickFavourites;
        var sig = string.Join("|", favourites);
        if (sig != _quickRow)
        {
            _quickRow = sig;
            // Each button captures its own reply through the foreach variable and sends it through
            // Model.SendQuick.
            QuickRow.Children.Clear();
            foreach (var reply in favourites)
            {
                QuickRow.Children.Add(Ui.Button(reply, "Z.QuickReply",
                    () => Model?.SendQuick(reply), $"Send: {reply}"));
            }
        }

        // The row offers itself only when the newest row is a text or task from the other side,
        // the box is empty, no reply is open and there is at least one favourite.
        var last = rows.Count > 0 ? rows[^1] : null;
        var open = last is { Mine: false, Kind: ThreadKind.Text or ThreadKind.Task }
            && Input.Text.Length == 0 && m.ReplyTo is null && favourites.Count > 0;
        // The hint shows only while the row is offered and the full picker is closed; the glyph
        // stays inked while either is showing.
        QuickHint.Visibility = open && !m.QuickOpen ? Visibility.Visible : Visibility.Collapsed;
        QuickGlyph.SetResourceReference(Shape.StrokeProperty, open || m.QuickOpen ? "Z.Ink" : "Z.Muted");
        // Nothing changes on repeat calls with the same answer, so Fold is not restarted on each
        // keystroke.
        if (open == _quickShown) return;
        var first = _quickShown is null;
        _quickShown = open;
        QuickHost.IsEnabled = open;
        // On the first call there is nothing to animate from, so height and opacity are set
        // directly.
        if (first)
        {
            QuickHost.Height = open ? QuickHeight : 0;
            QuickHost.Opacity = open ? 1 : 0;
        }
        else Motion.Fold(QuickHost, open ? QuickHeight : 0, open ? 1 : 0);
    }

    private void RenderBackground(TrayModel m)
    {
        // Includes the theme and high-contrast flags, so a theme switch rebuilds the brush even
        // when the pattern stays the same.
        var shown = $"{m.ChatPattern}|{HighContrastTheme.IsDark}|{SystemParameters.HighContrast}";
        if (shown == _background) return;
        _background = shown;
        Scroller.Background = ChatPatternBrush.For(m.ChatPattern);
    }

    private void RenderLists(TrayModel m)
    {
        // Visibility, button tint, glyph colour and screen-reader status are refreshed every call;
        // only the list contents below are gated by the signature.
        QuickPanel.Visibility = m.QuickOpen ? Visibility.Visible : Visibility.Collapsed;
        EmojiPanel.Visibility = m.EmojiOpen ? Visibility.Visible : Visibility.Collapsed;
        //the open one is a tinted capsule rather than another orange letterform
        if (m.QuickOpen) QuickButton.SetResourceReference(Control.BackgroundProperty, "Z.Fill");
        else QuickButton.Background = Brushes.Transparent;
        if (m.EmojiOpen) EmojiButton.SetResourceReference(Control.BackgroundProperty, "Z.Fill");
        else EmojiButton.Background = Brushes.Transparent;
        EmojiGlyph.SetResourceReference(Shape.StrokeProperty, m.EmojiOpen ? "Z.Ink" : "Z.Muted");
        //screen readers hear whether each picker is open
        AutomationProperties.SetItemStatus(QuickButton, m.QuickOpen ? "expanded" : "collapsed");
        AutomationProperties.SetItemStatus(EmojiButton, m.EmojiOpen ? "expanded" : "collapsed");
        QuickNoteText.Text = m.QuickNote ?? "";
        QuickNoteText.Visibility = m.QuickNote is null ? Visibility.Collapsed : Visibility.Visible;

        var favs = m.QuickFavourites;
        var sig = $"{m.QuickOpen}|{string.Join("|", favs)}";
        if (sig == _quickList) return;
        // True only when the panel is open now and the previous signature did not start with
        // "True". On the very first call _quickList is empty, so an already-open panel animates
        // once.
        var opened = m.QuickOpen && !_quickList.StartsWith("True", StringComparison.Ordinal);
        _quickList = sig;
        QuickList.Children.Clear();
        // Closing empties the list, and reopening rebuilds it from QuickReplies.All.
        if (!m.QuickOpen) return;
        //the regular list: everything worth keeping, the stars marking what is
        //already in the row above it
        foreach (var reply in QuickReplies.All)
            QuickList.Children.Add(QuickLine(reply, favs.Contains(reply)));

        if (opened) Motion.Arrive(QuickPanel, 0, 8, 1, 140);
    }

    /// <summary>
    /// One picker line: a star button on the left that toggles the reply in or out of the
    /// favourites row, and the reply text, which fills the rest of the line and sends it.
    /// </summary>
    private FrameworkElement QuickLine(string reply, bool starred)
    {
        var star = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M12 3.5l2.6 5.3 5.9.9-4.3 4.1 1 5.8L12 16.9l-5.2 2.7 1-5.8-4.3-4.1 5.9-.9z"),
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.6,
            StrokeLineJoin = PenLineJoin.Round,
        };
        // A starred line is drawn stroked and filled orange; an unstarred one is a muted outline.
        star.SetResourceReference(Shape.StrokeProperty, starred ? "Z.Orange" : "Z.Muted");
        if (starred) star.SetResourceReference(Shape.FillProperty, "Z.Orange");
        var button = Ui.Button(star, "Z.IconBtn", () => Model?.StarQuick(reply),
            $"{(starred ? "Remove from the row: " : "Add to the row: ")}{reply}");
        // Fixes the star button to a 34-pixel square, matching the text button's minimum height.
        button.MinWidth = button.MinHeight = button.Height = button.Width = 34;
        AutomationProperties.SetItemStatus(button, starred ? "starred" : "not starred");

        var text = Ui.Button(Ui.Text(reply, 13, fg: "Z.Ink"), "Z.MenuRow",
            () => Model?.SendQuick(reply), $"Send: {reply}");
        text.MinHeight = 34;
        text.Padding = new Thickness(8, 0, 8, 0);
        var row = new DockPanel();
        // A DockPanel fills its last child by default, so the text button takes whatever width the
        // star leaves.
        DockPanel.SetDock(button, Dock.Left);
        row.Children.Add(button);
        row.Children.Add(text);
        return row;
    }

    private Button EmojiKey(string emoji)
    {
        // The emoji font is named explicitly so the key draws as a colour glyph. Clicking it
        // inserts at the caret rather than sending.
        var key = Ui.Button(new TextBlock
        {
            Text = emoji,
            FontSize = 19,
            FontFamily = new FontFamily("Segoe UI Emoji"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        }, "Z.MenuRow", () => Insert(emoji), emoji);
        key.MinHeight = key.Height = 36;
        key.Padding = new Thickness(0);
        key.HorizontalContentAlignment = HorizontalAlignment.Center;
        return key;
    }

    private void Insert(string text)
    {
        // The length check counts the whole current text, including any selection that is about to
        // be replaced, and refuses the insert outright rather than cutting it short.
        if (Input.Text.Length + text.Length > Input.MaxLength) return;
        // Worked example: "hello" with the selection at 1 and a length of 3, inserting "X". This
        // gives at = 1 and replaced = 3. "ho" becomes "hXo", and the caret lands at 2.
        var at = Math.Clamp(Input.SelectionStart, 0, Input.Text.Length);
        var replaced = Math.Clamp(Input.SelectionLength, 0, Input.Text.Length - at);
        Input.Text = Input.Text.Remove(at, replaced).Insert(at, text);
        Input.SelectionStart = at + text.Length;
        Input.SelectionLength = 0;
        Input.Focus();
    }

    /// <summary>
    /// Walks up from the clicked element, using the visual parent for visuals and the logical
    /// parent otherwise. Content elements such as a Run are not visuals, so a click on text still
    /// finds its panel.
    /// </summary>
    private static bool IsInside(DependencyObject node, DependencyObject ancestor)
    {
        for (var n = node; n is not null;
             n = n is Visual or System.Windows.Media.Media3D.Visual3D
                 ? VisualTreeHelper.GetParent(n)
                 : System.Windows.LogicalTreeHelper.GetParent(n))
            if (ReferenceEquals(n, ancestor)) return true;
        return false;
    }

    private void OnQuickButton(object sender, RoutedEventArgs e) => Model?.ToggleQuick();
    private void OnEmojiButton(object sender, RoutedEventArgs e) => Model?.ToggleEmoji();

    private void RenderRows(TrayModel m, IReadOnlyList<ThreadRow> rows)
    {
        // The whole log is rebuilt on every signature change, which is why _known, not element
        // identity, decides what counts as new.
        Log.Children.Clear();
        _rows.Clear();
        //the other side's rows carry the owner's initials
        var ownerInitials = Avatars.Initials(m.Status?.OwnerName);
        foreach (var row in rows)
        {
            // Day and Sys rows become centred separators; every other kind goes through Message.
            FrameworkElement el = row.Kind switch
            {
                ThreadKind.Day => DayLine(row.Text),
                ThreadKind.Sys => SysLine(row),
                _ => Message(m, row, ownerInitials),
            };
            el.Margin = new Thickness(0, 0, 0, 12);
            // A duplicate key keeps the last element built for it.
            _rows[row.Key] = el;
            Log.Children.Add(el);
            // Every key is recorded, but only text and task rows are announced; the pattern reads
            // as Kind is (Text or Task).
            if (_known.Add(row.Key) && row.Kind is ThreadKind.Text or ThreadKind.Task) Announce(row, el);
        }
        // Set after the loop, so the first non-empty thread fills in without animating its rows.
        _primed |= rows.Count > 0;
    }

    //Refresh swaps the whole row list on any change, so a message that just
    //arrived is the one row whose key is new — that is the row to animate,
    //and holding back until _primed keeps an opened thread from sliding up
    private void Announce(ThreadRow row, FrameworkElement el)
    {
        // Your own pending reply animates even before _primed, since it appears only after you
        // send it.
        if (row is { Mine: true, Pending: true })
        {
            //a reply settles in where it is written, rising a little from below
            Motion.Arrive(el, 0, 14, .96, 200);
            return;
        }
        if (!_primed) return;
        // Only the other side's rows slide in. Each one that lands while you are scrolled up adds
        // to the Jump count. Your own settled rows arrive without motion.
        if (!row.Mine)
        {
            Motion.Arrive(el, -8, 0, 1, 200);
            if (!_atBottom) _unseen++;
        }
    }

    private void RenderJump()
    {
        JumpButton.Visibility = _unseen > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Three unseen messages read "3 new messages"; the button is hidden at zero.
        JumpText.Text = _unseen == 1 ? "1 new message" : $"{_unseen} new messages";
    }

    private static FrameworkElement DayLine(string text)
    {
        //one segment per day; the marker is styled text over two one-pixel lines
        //rather than a bubble, which leaves the log as one continuous list
        Border Rule() => Ui.Res(new Border { Height = 1, VerticalAlignment = VerticalAlignment.Center },
            Border.BackgroundProperty, "Z.Line");
        // Star, auto and star columns keep the label centred, with the two rules stretching to
        // fill the space on either side.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var left = Rule();
        var right = Rule();
        Grid.SetColumn(right, 2);
        var label = Ui.Text(text, 12, fg: "Z.Muted");
        label.Margin = new Thickness(10, 0, 10, 0);
        Grid.SetColumn(label, 1);
        grid.Children.Add(left);
        grid.Children.Add(label);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// A row with ToneNo gets a warning-coloured dot; any other system row gets the ok colour.
    /// </summary>
    private static FrameworkElement SysLine(ThreadRow row) => NoticeLine(row.Text, row.ToneNo ? "Z.Warn" : "Z.Ok");

    //A centred notice in the log, marked with a coloured dot and capped at
    //three lines
    internal static FrameworkElement NoticeLine(string text, string? dot = null, double maxWidth = 300)
    {
        var label = Ui.Text(text, 12, FontWeights.Medium, "Z.Muted", wrap: true);
        label.TextAlignment = TextAlignment.Center;
        label.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        label.MaxHeight = label.LineHeight * 3; //three lines
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.ToolTip = text; //whatever was cut off above is still there to be read
        // The label always sits in the star column; with no dot, the auto column is empty and
        // takes no width.
        var stack = new Grid { HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = maxWidth };
        stack.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        stack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (dot is not null)
        {
            var d = Ui.Dot(7, dot);
            d.Margin = new Thickness(0, 5, 6, 0);
            d.VerticalAlignment = VerticalAlignment.Top;
            stack.Children.Add(d);
        }
        Grid.SetColumn(label, 1);
        stack.Children.Add(label);
        // Screen readers get the full text even when the visible label is trimmed.
        AutomationProperties.SetName(stack, text);
        return stack;
    }

    private FrameworkElement Message(TrayModel m, ThreadRow row, string ownerInitials)
    {
        var align = row.Mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        var wrap = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = align,
            Background = Brushes.Transparent };

        //a sent task draws as the card it invites replies about, offering them
        //what the delivery cannot: answering, doing it, checking it off
        if (row.Kind == ThreadKind.Task && row.Task is { } filed)
        {
            // The card item is looked up by RemoteId first, falling back to the local Id. If
            // neither finds it, an empty Border takes the row's place.
            var item = (filed.RemoteId is { } remote ? m.ItemByRemote(remote) : null) ?? m.Item(filed.Id);
            return item is null ? new Border() : TaskCardV2.Build(item, m, thread: true);
        }

        //a plain spacer where the avatar is left out keeps the bubbles lined up
        if (!row.Mine)
        {
            // Rows with HasAvatar false get a blank of the same 24-pixel width, so consecutive
            // bubbles stay aligned.
            FrameworkElement avatar = row.HasAvatar
                ? Ui.Avatar(picture: null, ownerInitials, 24, "#FDEBDC")
                : new Border { Width = 24 };
            avatar.VerticalAlignment = VerticalAlignment.Bottom;
            // The 22-pixel bottom margin matches MetaLine's minimum height, lining the avatar up
            // with the bubble rather than the meta line below it.
            avatar.Margin = new Thickness(0, 0, 8, 22);
            wrap.Children.Add(avatar);
        }

        var stack = new StackPanel { HorizontalAlignment = align };
        stack.Children.Add(Bubble(row, m));
        stack.Children.Add(MetaLine(m, row));
        wrap.Children.Add(stack);
        // Read aloud as sender, snippet and meta, for example "You: on my way. Sent 9:41" for your
        // own rows.
        AutomationProperties.SetName(wrap, $"{(row.Mine ? "You" : m.OwnerFirst)}: {row.Snippet}. {row.Meta}");
        return wrap;
    }

    //Time first, then reply, under the other side's bubbles; under your own
    //the reply comes first
    private static FrameworkElement MetaLine(TrayModel m, ThreadRow row)
    {
        var line = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            MinHeight = 22,
            HorizontalAlignment = row.Mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        };

        // A failed row shows its meta text in red with Retry and Delete in place of the time and
        // Reply.
        if (row.Failed)
        {
            //a settled outcome, not a state to reason about: say it once, in red,
            //and offer to retry or delete
            line.Children.Add(Ui.Centered(
                Ui.Text(row.Meta, 12, FontWeights.SemiBold, "Z.RedText"), 0));
            // Dot is a local function declared further down; local functions can be called before
            // their declaration.
            line.Children.Add(Dot());
            line.Children.Add(Ui.Button("Retry", "Z.TextAction",
                () => m.RetryReply(row), $"Retry sending: {Cut(row.Snippet, 60)}"));
            line.Children.Add(Dot());
            line.Children.Add(Ui.Button("Delete", "Z.TextAction",
                () => m.DeleteReply(row), $"Delete: {Cut(row.Snippet, 60)}"));
            return line;
        }

        var time = Ui.Centered(Ui.Text(row.Meta, 12, fg: "Z.Muted"), 0);
        //a reply that is leaving breathes while it does, because holding still
        //reads as having stalled rather than as being sent
        if (row is { Pending: true } && row.Meta.StartsWith("Sending", StringComparison.Ordinal))
            Motion.Breathe(time);
        // A pending row shows the time alone; Reply is offered only once it has settled.
        if (row.Pending) { line.Children.Add(time); return line; }

        var reply = Ui.Button("Reply", "Z.TextAction", () => m.StartReply(row),
            $"Reply to {(row.Mine ? "your message" : m.OwnerFirst)}: {Cut(row.Snippet, 60)}");
        TextBlock Dot() => Ui.Centered(Ui.Text("·", fg: "Z.Muted"), 4);

        // Your own rows read Reply · time, with the reply toward the middle; the other side's read
        // time · Reply.
        if (row.Mine) { line.Children.Add(reply); line.Children.Add(Dot()); line.Children.Add(time); }
        else { line.Children.Add(time); line.Children.Add(Dot()); line.Children.Add(reply); }
        return line;
    }

    private FrameworkElement Bubble(ThreadRow row, TrayModel m)
    {
        var inner = new StackPanel();

        if (row.Importance is { } label)
        {
            // "Urgent" is shown in red; any other importance label uses the warning colour.
            var tag = Ui.Text(label, 12, FontWeights.Bold,
                label == "Urgent" ? "Z.RedText" : "Z.WarnText");
            tag.Margin = new Thickness(0, 0, 0, 2);
            inner.Children.Add(tag);
        }

        if (row.Quote is { } quote)
        {
            var inside = new StackPanel();
            inside.Children.Add(Ui.Text(quote.Who, 12, FontWeights.SemiBold, "Z.Ink2"));
            var quoting = Ui.Text(quote.Text, 12, fg: "Z.Ink2", wrap: true);
            quoting.MaxWidth = 240;
            inside.Children.Add(quoting);
            //clicking the quote brings the quoted message into view
            var quoteBtn = new Button
            {
                Content = inside,
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 4),
                Template = QuoteTemplate(),
                FocusVisualStyle = (Style)FindResource("Z.FocusRing"),
            };
            AutomationProperties.SetName(quoteBtn,
                $"Show the message you replied to, from {(quote.Who == "You" ? "you" : quote.Who)}: " +
                $"{Cut(quote.Text, 60)}");
            // Clicking the quote hands its TargetKey to JumpTo; if that row is no longer in the
            // thread, nothing happens.
            quoteBtn.Click += (_, _) => JumpTo(quote.TargetKey);
            inner.Children.Add(quoteBtn);
        }

        // A batch of two or more files becomes a grid, and otherwise a single file or an upload in
        // progress. The other side's file cards are labelled with OwnerFirstStart, while your own
        // pass null.
        if (row.Batch is { Count: > 1 } many)
            inner.Children.Add(FileCard.BatchGrid(m, many, row.Mine ? null : m.OwnerFirstStart, row.Mine));
        else if (row.File is { } file)
            inner.Children.Add(FileCard.Line(m, file, row.Mine ? null : m.OwnerFirstStart, row.Mine));
        else if (row.Upload is { } sending)
            inner.Children.Add(FileCard.Pending(m, sending, false));

        // A body is drawn whenever there is text, and also for a row with no file and no upload,
        // so a plain message is never an empty bubble.
        if (row.Text.Length > 0 || (row.File is null && row.Upload is null))
        {
            var body = new TextBlock { FontSize = 13.5, TextWrapping = TextWrapping.Wrap, LineHeight = 19 };
            ChatLinks.SetText(body, row.Text);
            body.SetResourceReference(TextBlock.ForegroundProperty, "Z.Ink");
            if (row.File is not null || row.Upload is not null) body.Margin = new Thickness(0, 8, 0, 0);
            inner.Children.Add(body);
        }

        // CornerRadius runs top-left, top-right, bottom-right, bottom-left, so the small 4-pixel
        // corner sits on the sender's side: bottom-right for yours, bottom-left for theirs.
        var corner = row.Mine ? new CornerRadius(12, 12, 4, 12) : new CornerRadius(12, 12, 12, 4);
        var bubble = new Border
        {
            MaxWidth = 288,
            Child = inner,
            Opacity = row.Pending ? .7 : 1,
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = corner,
            HorizontalAlignment = row.Mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        };

        if (row.Mine)
        {
            bubble.SetResourceReference(Border.BackgroundProperty, "Z.OrangeTint");
            return bubble;
        }

        // The 1-pixel border is taken back out of the padding (12 becomes 11, 8 becomes 7), so
        // text sits in the same place as in your own bubbles.
        bubble.BorderThickness = new Thickness(1);
        bubble.Padding = new Thickness(11, 7, 11, 7);
        bubble.SetResourceReference(Border.BackgroundProperty, "Z.Surface");
        bubble.SetResourceReference(Border.BorderBrushProperty, "Z.Line");

        //WPF has no soft shadow to spare here; a faint card one pixel below the
        //bubble stands in for it
        var facet = new Grid { HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = 288 };
        // Added first so it draws behind the bubble. The 1-pixel top margin and -1 bottom margin
        // shift it down without changing the row's height.
        facet.Children.Add(new Border
        {
            CornerRadius = corner,
            Margin = new Thickness(0, 1, 0, -1),
            Background = Lift,
            IsHitTestVisible = false,
        });
        facet.Children.Add(bubble);
        return facet;
    }

    //SolidColorBrush is DependencyObject-derived and animatable, so a static
    //instance silently couples every caller; freezing makes the share explicit
    private static SolidColorBrush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    //strips the Button chrome without flattening the caller's style
    private static ControlTemplate QuoteTemplate()
    {
        // The template has only a transparent Border around the content presenter. Because it is
        // transparent rather than null, the whole quote area still takes clicks.
        var t = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        t.VisualTree = border;
        return t;
    }

    //Brings the quoted row into view and washes it orange for a moment
    private void JumpTo(string key)
    {
        // A quoted row that is not in the current thread makes this do nothing.
        if (!_rows.TryGetValue(key, out var row)) return;
        row.BringIntoView();
        var wash = new Border
        {
            CornerRadius = new CornerRadius(12),
            IsHitTestVisible = false,
            Background = new SolidColorBrush(Color.FromArgb(0x29, 0xF2, 0x6A, 0x0A)),
        };
        // Only Panel-based rows are washed, while the scroll still happens for any row. The wash
        // Border is never shown; only its brush is borrowed, and the saved background comes back
        // after 2.5 seconds.
        if (row is Panel panel)
        {
            var saved = panel.Background;
            panel.Background = wash.Background;
            var timer = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromSeconds(2.5) };
            timer.Tick += (_, _) => { timer.Stop(); panel.Background = saved; };
            timer.Start();
        }
    }

    /// <summary>
    /// Cuts to the first n characters with no ellipsis; a 100-character snippet gives the first 60
    /// when n is 60.
    /// </summary>
    private static string Cut(string s, int n) => s.Length <= n ? s : s[..n];

    //The thread comes in pinned to its latest message.
    public void ShowLatest()
    {
        // Clears the pinned state and the unseen count before scrolling, so the Jump button hides
        // straight away.
        _atBottom = true;
        _unseen = 0;
        RenderJump();
        // Loaded priority defers the scroll until the view has been laid out.
        Dispatcher.BeginInvoke(() => Scroller.ScrollToEnd(),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        //While pinned, growth and shrink of the scrollable range both mean the
        //bottom moved away underneath us, so the pinned position is re-established.
        if ((e.ViewportHeightChange != 0 || e.ExtentHeightChange != 0) && _atBottom)
        {
            // Only scrolls when not already at the end, so the ScrollToEnd this causes does not
            // set off another one.
            if (Scroller.VerticalOffset < Scroller.ScrollableHeight)
                Scroller.ScrollToEnd();
            return;
        }
        // A 24-pixel tolerance counts as the bottom: with a ScrollableHeight of 1000, an offset of
        // 976 or more is pinned.
        _atBottom = Scroller.VerticalOffset >= Scroller.ScrollableHeight - 24;
        // Reaching the bottom by hand clears the unseen count just as the Jump button does.
        if (_atBottom && _unseen > 0) { _unseen = 0; RenderJump(); }
    }

    private void OnJump(object sender, RoutedEventArgs e)
    {
        _unseen = 0;
        RenderJump();
        // Jumping leaves _atBottom alone; the scroll this causes lets OnScrollChanged set it
        // again.
        Scroller.ScrollToEnd();
        Input.Focus();
    }

    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        //Esc cancels a reply that is open
        if (e.Key == Key.Escape && Model?.ReplyTo is not null)
        {
            // Escape is handled only while a reply is open; otherwise it passes on to the window.
            e.Handled = true;
            Model.CancelReply();
            return;
        }
        //Enter sends; Shift+Enter keeps its newline
        if (e.Key != Key.Enter || (Keyboard.Modifiers & ModifierKeys.Shift) != 0) return;
        // Plain Enter is swallowed so it sends instead of adding a newline.
        e.Handled = true;
        Send();
    }

    private void OnInputChanged(object sender, TextChangedEventArgs e)
    {
        // Writing the draft back keeps Render's guard from overwriting the box with stale text on
        // a later refresh.
        if (Model is { } settled) settled.Draft = Input.Text;
        if (Model is { } m) UpdateQuick(m, m.Thread);
        var has = !string.IsNullOrWhiteSpace(Input.Text) || (Model?.Attached("admin").Count > 0);
        // The pop plays only on the disabled-to-enabled step, not on every keystroke.
        if (has && !SendButton.IsEnabled) Motion.Pop(SendButton);
        SendButton.IsEnabled = has;
    }

    //Focus rides on the child box while the border around it is the thing the
    //palette recolours.
    private void OnInputFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Reads the box's own focus rather than the event's, since the handler may be fired for
        // either the box or its border.
        var on = Input.IsKeyboardFocused;
        //the ring thickens the border; the padding gives straight back what it took
        Composer.SetResourceReference(Border.BorderBrushProperty,
            on ? "Z.Focus" : "Z.Line2");
        // Border plus padding stays at 7 either way (2+5 and 1+6), so the text does not shift when
        // focus arrives.
        Composer.BorderThickness = new Thickness(on ? 2 : 1);
        Composer.Padding = new Thickness(on ? 5 : 6);
    }

    private void OnSend(object sender, RoutedEventArgs e) => Send();

    private void Send()
    {
        if (Model is null) return;
        // With files attached, the text goes along with them through SendFiles; otherwise it goes
        // out as a plain message.
        var accepted = Model.Attached("admin").Count > 0
            ? Model.SendFiles("admin", Input.Text)
            : Model.Send(Input.Text);
        // When the model refuses the message, the text stays in the box so nothing typed is lost.
        if (!accepted) return;
        Input.Clear();
        // Sending re-pins the view so the new reply and what follows stay in sight.
        _atBottom = true;
        Motion.Fly(SendGlyph);
        Input.Focus();
        // Deferred to Background priority so the scroll lands after the rebuilt rows are laid out.
        Dispatcher.BeginInvoke(() => Scroller.ScrollToEnd(),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// The reply bar's cancel button, doing the same as Escape in the box.
    /// </summary>
    private void OnCancelReply(object sender, RoutedEventArgs e) => Model?.CancelReply();
}
