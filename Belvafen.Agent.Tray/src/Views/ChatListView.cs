using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Belvafen.Agent.Core.Chat;

namespace Belvafen.Agent.Tray.Views;

/// <summary>
/// The agent's conversations. A search box sits over a chip row (All / Unread /
/// Groups), which sits over person cards. Each card has an avatar with a presence
/// dot, the name and last message, the relative time, and an unread badge. Muted
/// rows carry a "Muted" label.
///
/// Each row has a "More for …" menu: Pin / Unpin · Mark as read / Mark as unread ·
/// Mute / Unmute · Report …
/// </summary>
public sealed class ChatListView : UserControl
{
    private readonly TextBox _search;
    private readonly StackPanel _chips = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel _rows = new();
    private readonly TextBlock _empty;
    /// Shown when the agent isn't in any group yet.
    private readonly TextBlock _alone;
    /// <summary>
    /// Starts empty so the first Render with a model always builds the list.
    /// </summary>
    private string _shown = "";

    public ChatListView()
    {
        _search = new TextBox { Style = (Style)Application.Current.FindResource("Z.TvSearch"), Tag = "Search chats and people", Margin = new Thickness(12, 10, 12, 0) };
        AutomationProperties.SetName(_search, "Search chats and people");
        // Each keystroke goes to the model; the list refreshes only when the model calls Render.
        _search.TextChanged += delegate { Model?.SetChatQuery(_search.Text); };

        _empty = Ui.Text("", 13, fg: "Z.Muted");
        _empty.Margin = new Thickness(24, 30, 24, 0);
        _empty.TextAlignment = TextAlignment.Center;
        _alone = Ui.Text("No groups yet. Your admin can add you to one.", 13, fg: "Z.Muted");
        _alone.Margin = new Thickness(24, 24, 24, 0);
        _alone.TextAlignment = TextAlignment.Center;
        _alone.Visibility = Visibility.Collapsed;

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.Children.Add(_search);
        var chipsBar = Tv.ChipRow(_chips);
        chipsBar.Margin = new Thickness(12, 8, 12, 4);
        AutomationProperties.SetName(_chips, "Show");
        Grid.SetRow(chipsBar, 1);
        root.Children.Add(chipsBar);
        var roster = new StackPanel { Margin = new Thickness(0, 4, 0, 16) };
        roster.Children.Add(_rows);
        roster.Children.Add(_empty);
        roster.Children.Add(_alone);
        // Grows with the roster, then scrolls.
        var scroll = new ScrollViewer { Content = roster, Style = (Style)Application.Current.FindResource("Z.Scroll") };
        Grid.SetRow(scroll, 2);
        root.Children.Add(scroll);
        Content = root;
    }

    public TrayModel? Model { get; set; }

    /// <summary>
    /// Focus is deferred to Input priority so it lands after the tray window has finished showing
    /// and layout has run.
    /// </summary>
    public void FocusSearch() => Dispatcher.BeginInvoke(() => _search.Focus(), System.Windows.Threading.DispatcherPriority.Input);

    public void Render()
    {
        var m = Model;
        if (m is null)
        {
            return;
        }
        // The model's query is written back only while the box lacks keyboard focus, so a render
        // caused by typing never resets the caret or fights the agent's keystrokes.
        if (_search.Text != m.ChatQuery && !_search.IsKeyboardFocused)
        {
            _search.Text = m.ChatQuery;
        }
        var rows = m.ChatRows;
        // The "no groups yet" hint shows only on the unfiltered, unsearched list; a filter or a
        // query already explains an empty result on its own.
        var showAlone = m.ChatAlone && m.ChatFilter == ChatChip.All && m.ChatQuery.Trim().Length == 0;
        // The cache key covers everything the rendered output reads: row identities, filter, open
        // menu, chip counts, the group-less state and the clock to the minute, so relative times
        // refresh when the minute changes. Anything new that Render or Row reads must join this
        // key, or the view keeps showing stale cards.
        var key = string.Join("#", rows) + $"|{m.ChatFilter}|{m.ConvMenu}|{m.ChatUnreadRows}|{m.ChatGroupCount}|{showAlone}|{m.Now:yyyyMMddHHmm}";
        if (key == _shown)
        {
            return;
        }
        _shown = key;

        _chips.Children.Clear();
        _chips.Children.Add(Tv.Chip("All", 0, m.ChatFilter == ChatChip.All, delegate { m.SetChatFilter(ChatChip.All); }));
        _chips.Children.Add(Tv.Chip("Unread", m.ChatUnreadRows, m.ChatFilter == ChatChip.Unread, delegate { m.SetChatFilter(ChatChip.Unread); }));
        _chips.Children.Add(Tv.Chip("Groups", m.ChatGroupCount, m.ChatFilter == ChatChip.Groups, delegate { m.SetChatFilter(ChatChip.Groups); }));

        _rows.Children.Clear();
        foreach (var r in rows)
        {
            _rows.Children.Add(Row(m, r));
        }
        _empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _alone.Visibility = showAlone ? Visibility.Visible : Visibility.Collapsed;
        // A whitespace-only query counts as no query, so the Unread and Groups chips keep their
        // own empty text instead of "No chats match".
        _empty.Text = m.ChatFilter == ChatChip.Unread && m.ChatQuery.Trim().Length == 0
            ? "No unread chats."
            : m.ChatFilter == ChatChip.Groups && m.ChatQuery.Trim().Length == 0
                ? "You're not in a group yet."
                : "No chats match “" + m.ChatQuery.Trim() + "”.";
    }

    private static FrameworkElement Row(TrayModel m, ChatRowView r)
    {
        // A row counts as unread when it has unread messages or the agent marked it unread by
        // hand; the latter has no count to show.
        var unread = r.Unread > 0 || r.Marked;

        var row = new Grid { Margin = new Thickness(16, 10, 8, 10), MinHeight = 46 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });

        var avatar = new Grid { Width = 44, Height = 44, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        var disc = Ui.Res(Ui.Res(new Border
        {
            CornerRadius = new CornerRadius(22),
            BorderThickness = new Thickness(1),
        }, Border.BackgroundProperty, r.IsAdmin ? "Z.OrangeTint" : r.IsGroup ? "Z.OkTint" : "Z.Fill"), Border.BorderBrushProperty, "Z.Line");
        disc.Child = r.IsGroup
            ? Ui.Glyph("M16 19v-1a4 4 0 0 0-4-4H7a4 4 0 0 0-4 4v1M9.5 10a3 3 0 1 0 0-6 3 3 0 0 0 0 6zM21 19v-1a4 4 0 0 0-3-3.9M15.5 4.1a3 3 0 0 1 0 5.8", 20, "Z.Ok", 2)
            : Ui.Res(new TextBlock
            {
                Text = r.Initials,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            }, TextBlock.ForegroundProperty, r.IsAdmin ? "Z.OrangeInk" : "Z.Ink");
        // The group glyph and the initials are both centred in the disc, whichever one is built.
        if (disc.Child is FrameworkElement cfe)
        {
            cfe.HorizontalAlignment = HorizontalAlignment.Center;
            cfe.VerticalAlignment = VerticalAlignment.Center;
        }
        avatar.Children.Add(disc);
        var status = r.Status;
        // The presence dot is drawn only when a status string is present; a null or empty status
        // shows no dot at all.
        if (status is { Length: > 0 })
        {
            // The presence dot: amber while on a break, green otherwise.
            var dot = Ui.Res(Ui.Res(new Border
            {
                Width = 11,
                Height = 11,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(2),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 1, 1),
            }, Border.BackgroundProperty, status.Contains("break", StringComparison.OrdinalIgnoreCase) ? "Z.Warn" : "Z.Ok"), Border.BorderBrushProperty, "Z.Surface");
            dot.ToolTip = status;
            avatar.Children.Add(dot);
        }
        row.Children.Add(avatar);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Ui.Text(r.Name, 14.5, unread ? FontWeights.Bold : FontWeights.SemiBold, "Z.Ink", false, true));
        var sub = Ui.Text(r.Line, 13, unread ? FontWeights.Medium : FontWeights.Normal, unread ? "Z.Ink" : r.LineMuted ? "Z.Muted" : "Z.Ink2", false, true);
        var subRow = new Grid { Margin = new Thickness(0, 2, 0, 0) };
        subRow.ColumnDefinitions.Add(new ColumnDefinition());
        subRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        subRow.Children.Add(sub);
        if (r.Mention)
        {
            // "You were mentioned" — an orange @ after the message line.
            // A marker, not a count: one mention, one @.
            var at = new Border { Width = 17, Height = 17, CornerRadius = new CornerRadius(9), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            at.Child = Ui.Centered(Ui.Text("@", 11, FontWeights.ExtraBold, "Z.OnOrange"));
            var badge = Ui.Res(at, Border.BackgroundProperty, "Z.Orange");
            ((TextBlock)badge.Child).HorizontalAlignment = HorizontalAlignment.Center;
            badge.ToolTip = "You were mentioned";
            AutomationProperties.SetName(badge, "You were mentioned");
            Grid.SetColumn(badge, 1);
            subRow.Children.Add(badge);
        }
        text.Children.Add(subRow);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        var meta = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        var topline = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // The admin row always shows the pin. For other rows it shows only when they are pinned.
        if ((r.Pinned && !r.IsAdmin) || r.IsAdmin)
        {
            // Pinned glyph. The admin group is always marked (it's pinned by
            // definition); other rows show it when the agent has pinned them.
            var pin = Ui.Glyph("M12 17v5M9 3h6l-1 6 3 3H7l3-3z", 12, "Z.Muted", 2);
            pin.Margin = new Thickness(0, 0, 6, 0);
            pin.VerticalAlignment = VerticalAlignment.Center;
            topline.Children.Add(pin);
        }
        if (r.Time.Length > 0)
        {
            topline.Children.Add(Ui.Text(r.Time, 12, unread ? FontWeights.SemiBold : FontWeights.Normal, unread ? "Z.Orange" : "Z.Muted"));
        }
        meta.Children.Add(topline);
        if (unread)
        {
            var bubble = new Border
            {
                MinWidth = 18,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(5, 0, 5, 0),
                Margin = new Thickness(0, 4, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            // Counts above nine collapse to "9+", so 12 shows as "9+" and 3 shows as "3". A
            // hand-marked row with a count of zero gets an empty label and shrinks to a 10×10 dot
            // below.
            bubble.Child = Ui.Text(r.Unread > 0 ? (r.Unread <= 9 ? r.Unread.ToString(CultureInfo.InvariantCulture) : "9+") : "", 10.5, FontWeights.ExtraBold, "Z.OnOrange");
            var badge = Ui.Res(bubble, Border.BackgroundProperty, "Z.Orange");
            ((TextBlock)badge.Child).HorizontalAlignment = HorizontalAlignment.Center;
            if (r.Unread == 0)
            {
                badge.MinWidth = 10;
                badge.Height = 10;
                badge.Padding = new Thickness(0);
            }
            meta.Children.Add(badge);
        }
        if (r.Muted)
        {
            meta.Children.Add(Ui.Text("Muted", 11));
        }
        Grid.SetColumn(meta, 2);
        row.Children.Add(meta);

        // A hover-revealed, accessible ⋯ beside the row that opens the
        // pin/read/mute/report popover.
        var wrap = new Grid();
        void open() => m.OpenConv(r.Key);
        // The whole card is one button whose accessible name reads like the visual card, for
        // example "Ana Ruiz, 3 unread, pinned. See you at 5", so screen readers get the badges as
        // text.
        var tap = Tv.Bare(row, open, $"{r.Name}{(r.Unread > 0 ? $", {r.Unread} unread" : "")}{(r.Mention ? ", you were mentioned" : "")}{(r.Pinned || r.IsAdmin ? ", pinned" : "")}. {r.Line}");
        wrap.Children.Add(tap);
        var menuOpen = m.ConvMenu == r.Key;
        var more = Tv.Icon("M5 12h.01M12 12h.01M19 12h.01", delegate { m.ToggleConvMenu(r.Key); }, $"More for {r.Name}", menuOpen ? "Z.Fill" : "Transparent", 16, "Z.Ink2", 3);
        more.HorizontalAlignment = HorizontalAlignment.Right;
        more.VerticalAlignment = VerticalAlignment.Center;
        more.Margin = new Thickness(0, 0, 4, 0);
        // The ⋯ button is hidden by opacity, not collapsed, so it stays in the tab order and can
        // still take keyboard focus. It stays visible while its own menu is open.
        more.Opacity = menuOpen ? 1 : 0;
        more.GotKeyboardFocus += (_, _) => more.Opacity = 1;
        // menuOpen is captured when the row is built; every toggle re-renders the list, so the
        // captured value never goes stale.
        more.LostKeyboardFocus += (_, _) => more.Opacity = menuOpen ? 1 : 0;
        wrap.MouseEnter += (_, _) => { more.Opacity = 1; wrap.SetResourceReference(Panel.BackgroundProperty, "Z.Hover"); };
        wrap.MouseLeave += (_, _) => { more.Opacity = menuOpen ? 1 : 0; wrap.Background = Brushes.Transparent; };
        wrap.Background = Brushes.Transparent;
        wrap.Children.Add(more);
        // Closed rows return only the card. An open row stacks the popover beneath it in the flow,
        // so the popover pushes later rows down instead of floating over them.
        if (!menuOpen)
        {
            return wrap;
        }
        var popItems = new List<(string Label, bool Destructive, Action Do)>();
        // The admin row is always pinned, so it offers no pin toggle.
        if (!r.IsAdmin)
        {
            popItems.Add((r.Pinned ? "Unpin" : "Pin to top", false, () => m.TogglePin(r.Key)));
        }
        // ToggleUnread receives the whole row, not only the key, because the label depends on both
        // the count and the manual mark.
        popItems.Add((r.Unread > 0 || r.Marked ? "Mark as read" : "Mark as unread", false, () => m.ToggleUnread(r)));
        popItems.Add((r.Muted ? "Unmute" : "Mute", false, () => m.ToggleMute(r.Key)));
        // Report appears only for one-to-one conversations whose key parses as "conv", never for
        // groups or the admin row. The label uses the first word of the name, so "Ana Ruiz"
        // becomes "Report Ana".
        if (!r.IsAdmin && !r.IsGroup && ChatKeys.Parse(r.Key) is ("conv", _))
        {
            popItems.Add(($"Report {r.Name.Split(' ')[0]}", true, () => m.OpenReport(r.Key)));
        }

        var pop = new StackPanel { Margin = new Thickness(4) };
        foreach (var (label, destructive, run) in popItems)
        {
            var cell = new Border
            {
                Padding = new Thickness(12, 0, 14, 0),
                MinHeight = 38,
                CornerRadius = new CornerRadius(8),
                Background = Brushes.Transparent,
                Child = Ui.Text(label, 13.5, fg: destructive ? "Z.RedText" : "Z.Ink"),
            };
            ((TextBlock)cell.Child).VerticalAlignment = VerticalAlignment.Center;
            var item = Tv.Bare(cell, run, label);
            item.MouseEnter += (_, _) => cell.SetResourceReference(Border.BackgroundProperty, "Z.Hover");
            item.MouseLeave += (_, _) => cell.Background = Brushes.Transparent;
            pop.Children.Add(item);
        }
        var poppy = new Border
        {
            Child = pop,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, -8, 14, 6),
            MinWidth = 170,
            Effect = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 5, Opacity = 0.16, Direction = 270 },
        };
        Ui.Res(Ui.Res(poppy, Border.BackgroundProperty, "Z.Surface"), Border.BorderBrushProperty, "Z.Line");
        // Focus moves into the first menu item once the popover is in the tree, so keyboard users
        // land inside the menu they just opened.
        poppy.Loaded += (_, _) => pop.Children.OfType<Button>().FirstOrDefault()?.Focus();

        var rowAndMenu = new StackPanel();
        rowAndMenu.Children.Add(wrap);
        rowAndMenu.Children.Add(poppy);
        return rowAndMenu;
    }
}
