using System.Globalization;
using System.IO;
using WPath = System.Windows.Shapes.Path;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Media = System.Windows.Media;
using System.Windows.Shapes;
using Belvafen.Agent.Core;
using Belvafen.Agent.Core.Tasks;

namespace Belvafen.Agent.Tray.Views;

/// <summary>The Tasks look, in C#, so every window renders alike and no view
/// hand-rolls a pill, journey, face or chat link: one component, one
/// vocabulary. Tokens here are the few the tasks surface adds on top of the
/// command-surface theme; built from existing primitives where they suffice.</summary>
internal static class Tv
{
    // Icon paths, minimal strokes.
    public const string IcoChat = "M21 12a8 8 0 0 1-11.5 7.2L4 20l1-4.5A8 8 0 1 1 21 12Z";
    public const string IcoMore = "M5 12h.01M12 12h.01M19 12h.01";
    public const string IcoX = "M6 6l12 12M18 6 6 18";
    public const string IcoSend = "M5 12h14M13 6l6 6-6 6";
    public const string IcoPlus = "M12 5v14M5 12h14";
    public const string IcoGroup = "M16 19v-1a4 4 0 0 0-4-4H7a4 4 0 0 0-4 4v1M9.5 10a3 3 0 1 0 0-6 3 3 0 0 0 0 6zM21 19v-1a4 4 0 0 0-3-3.9M15.5 4.1a3 3 0 0 1 0 5.8";
    public const string IcoPin = "M12 17v5M9 3h6l-1 6 3 3H7l3-3z"; // pushpin
    public const string IcoBack = "m15 18-6-6 6-6";
    public const string IcoReply = "M9 14 4 9l5-5M4 9h10.5a5.5 5.5 0 0 1 0 11H11";
    public const string IcoFlag = "M5 21V4M5 4.5h11l-2.2 4 2.2 4H5";
    public const string IcoClock = "M12 4a8 8 0 1 0 0 16 8 8 0 0 0 0-16zM12 7.5V12l3 2";
    public const string IcoTick = "M20 6 9 17l-5-5";

    public const double ChipHeight = 32; // touch target without inflating rows

    /// The edge colour for a tone, the card's left rule and the says rail.
    public static string Edge(TaskTone t) => t == TaskTone.Needs ? "Z.Inv" : t == TaskTone.Work ? "Z.Orange" : t == TaskTone.Red ? "Z.RedText" : t == TaskTone.Ok ? "Z.Ok" : "Z.Faint";

    /// The pill colours for a tone: bg / fg.
    public static (string bg, string fg) PillKeys(TaskTone t)
    {
        switch (t)
        {
            case TaskTone.Needs: return ("Z.Inv", "Z.OnInv");
            case TaskTone.Work: return ("Z.OrangeTint", "Z.TvWorkInk");
            case TaskTone.Red: return ("Z.RedTint", "Z.RedText");
            case TaskTone.Ok: return ("Z.OkTint", "Z.Ok");
            // Any tone not listed gets the neutral fill and ink.
            default: return ("Z.Fill", "Z.Ink2");
        }
    }

    /// The "Needs me" highlight colours for a tone: bg / border.
    public static (string bg, string line) HapKeys(TaskTone t)
    {
        switch (t)
        {
            case TaskTone.Needs: return ("Z.TvNeedsBg", "Z.Line2");
            case TaskTone.Work: return ("Z.TvWorkBg", "Z.TvWorkLine");
            case TaskTone.Red: return ("Z.TvRedBg", "Z.TvRedLine");
            case TaskTone.Ok: return ("Z.TvOkBg", "Z.TvOkLine");
            // Any tone not listed falls back to the plain surface and line.
            default: return ("Z.Surface", "Z.Line");
        }
    }

    /// The status pill: a 7px coloured dot, then the label, both in the tone's ink.
    public static Border Pill(string label, TaskTone tone, double size = 12, bool compact = false)
    {
        var (bg, fg) = PillKeys(tone);
        var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var dot = Ui.Dot(compact ? 6 : 7, fg);
        dot.Margin = new Thickness(0, 0, compact ? 5 : 6, 0);
        dot.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(dot);
        var text = Ui.Text(label, size: compact ? 11 : size, weight: FontWeights.SemiBold, fg: fg);
        text.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(text);
        return PillBox(stack, bg, compact);
    }

    private static Border PillBox(UIElement content, string bg, bool compact, double side = 10)
    {
        int h = compact ? 20 : 22;
        // A corner radius of half the height makes full round ends: 22 gives 11, compact 20 gives
        // 10.
        var box = new Border { Height = h, CornerRadius = new CornerRadius(h / 2.0) };
        // Compact pills use 7px side padding whatever side is passed; High passes 9 for its
        // regular size only.
        box.Padding = new Thickness(compact ? 7 : side, 0, compact ? 7 : side, 0);
        box.Child = content;
        box.VerticalAlignment = VerticalAlignment.Center;
        return Ui.Res(box, Border.BackgroundProperty, bg);
    }

    /// The due pill: compact "Due 26 Jun", icon + words in details.
    public static Border? Due(TaskDue due, bool icon = false, bool compact = false)
    {
        // An empty Short means there is no due date, and the method returns null, so callers must
        // check before adding it.
        if (due.Short.Length == 0) return null;
        // Only the kinds "today" and "over" get their own colours; any other kind uses the neutral
        // fill.
        string bg = due.Kind == "today" ? "Z.TvTodayBg" : due.Kind == "over" ? "Z.RedTint" : "Z.Fill";
        string fg = due.Kind == "today" ? "Z.TvWorkInk" : due.Kind == "over" ? "Z.RedText" : "Z.Ink2";
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        if (icon)
        {
            var glyph = Ui.Glyph(IcoClock, 13, fg, 2.2);
            glyph.Margin = new Thickness(0, 0, 6, 0);
            stack.Children.Add(glyph);
        }
        // With the icon, the longer Chip wording is shown; without it, Short is shown.
        var text = Ui.Text(icon ? due.Chip : due.Short, size: compact ? 11 : 12, weight: FontWeights.SemiBold, fg: fg);
        text.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(text);
        stack.VerticalAlignment = VerticalAlignment.Center;
        return PillBox(stack, bg, compact);
    }

    /// The "High" priority flag: a flag glyph and the word.
    public static Border High(bool compact = false)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var glyph = Ui.Glyph(IcoFlag, compact ? 11 : 12, "Z.RedText", 2.2);
        glyph.Margin = new Thickness(0, 0, compact ? 4 : 5, 0);
        glyph.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(glyph);
        var text = Ui.Text("High", size: compact ? 11 : 12, weight: FontWeights.SemiBold, fg: "Z.RedText");
        text.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(text);
        return PillBox(stack, "Z.RedTint", compact, 9);
    }

    /// The says row: a tone dot, then the copy, coloured by tone.
    public static FrameworkElement Say(string text, TaskTone tone, bool wrap = true, double size = 12.5)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var dot = Ui.Dot(7, Edge(tone));
        dot.Margin = new Thickness(0, 0, 7, 0);
        dot.VerticalAlignment = VerticalAlignment.Top;
        // This top margin centres the dot on the first text line, whose height is Math.Round(size
        // * 1.45). At 12.5 that is 18, so the margin is (18 - 7) / 2 = 5.5. Max(0, …) stops a
        // negative margin when the line is shorter than the dot.
        dot.Margin = new Thickness(0, Math.Max(0.0, (Math.Round(size * 1.45) - 7) / 2.0), 7, 0);
        grid.Children.Add(dot);
        // Only "needs" copy is full ink and semibold; "late" switches to red text, and the rest
        // stay muted.
        string c = tone == TaskTone.Needs ? "Z.Ink" : "Z.Ink2";
        if (tone == TaskTone.Red) c = "Z.RedText";
        var t = Ui.Text(text, size, tone == TaskTone.Needs ? FontWeights.SemiBold : FontWeights.Normal, c, wrap, !wrap);
        // A non-wrapping line gets the same line height used for the dot's offset, so the dot
        // stays level with the text.
        if (!wrap) t.LineHeight = Math.Round(size * 1.45);
        Grid.SetColumn(t, 1);
        grid.Children.Add(t);
        return grid;
    }

    /// The journey: one rounded segment per step, coloured by its state.
    public static Grid JourneyBar(IReadOnlyList<JourneyStep> steps, double height = 5)
    {
        var grid = new Grid();
        for (int i = 0; i < steps.Count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Inner segments get 1.5px on each facing side, making a 3px gap between them, while
            // the outer ends stay flush with the grid.
            var bar = Ui.Res(new Border { Height = height, CornerRadius = new CornerRadius(height / 2.0), Margin = new Thickness(i == 0 ? 0 : 1.5, 0, i == steps.Count - 1 ? 0 : 1.5, 0) }, Border.BackgroundProperty, JourneyKey(steps[i].State));
            Grid.SetColumn(bar, i);
            grid.Children.Add(bar);
        }
        // Screen readers get the steps in order, with the current one marked, for example
        // "Journey: Sent, Read (now)".
        AutomationProperties.SetName(grid, "Journey: " + string.Join(", ", steps.Select(s => s.Label + (s.State == JourneyState.Now ? " (now)" : ""))));
        return grid;
    }

    public static string JourneyKey(JourneyState s)
        => s == JourneyState.Past ? "Z.TvPast" : s == JourneyState.Now ? "Z.Orange" : s == JourneyState.Red ? "Z.RedText" : s == JourneyState.Ok ? "Z.Ok" : "Z.TvTrack";

    /// A participant: initials on a tinted disc with a surface-coloured ring.
    public static Border Face(string initials, double size = 22, string bg = "Z.Fill", string fg = "Z.Ink2")
    {
        var border = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2.0), BorderThickness = new Thickness(1.5) };
        // Initials are 40% of the disc, never below 9pt: a 22px disc gives Round(8.8) = 9, a 32px
        // disc gives 13.
        border.Child = new TextBlock { Text = initials, FontSize = Math.Max(9, Math.Round(size * 0.4)), FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var ringed = Ui.Res(Ui.Res(border, Border.BackgroundProperty, bg), Border.BorderBrushProperty, "Z.Surface");
        ((TextBlock)ringed.Child).SetResourceReference(TextBlock.ForegroundProperty, fg);
        return ringed;
    }

    /// The reached members overlapping up to three.
    public static StackPanel Faces(IReadOnlyList<string> initials, double size = 22)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // At most three faces are drawn. Each face after the first overlaps the previous one by
        // 7px, and the surface-coloured ring keeps them apart visually.
        for (int i = 0; i < Math.Min(3, initials.Count); i++)
        {
            var face = Face(initials[i], size);
            face.Margin = new Thickness(i == 0 ? 0 : -7, 0, 0, 0);
            stack.Children.Add(face);
        }
        // Overflow becomes one more face counting the rest: five initials give three faces plus
        // "+2".
        if (initials.Count > 3)
        {
            var extra = Face("+" + (initials.Count - 3), size);
            extra.Margin = new Thickness(-7, 0, 0, 0);
            stack.Children.Add(extra);
        }
        return stack;
    }

    /// A text button. Primary dark blue with light ink, secondary the inset surface button.
    public static Button Btn(string label, bool primary, Action run, string? aria = null, bool small = false, bool compact = false)
    {
        string key = compact ? (primary ? "Z.TvBtnXs.Pri" : "Z.TvBtnXs") : small ? (primary ? "Z.TvBtnSm.Pri" : "Z.TvBtnSm") : (primary ? "Z.TvBtn.Pri" : "Z.TvBtn");
        // FindResource throws if the style key is missing from the application resources.
        var b = new Button { Content = label, Style = (Style)Application.Current.FindResource(key) };
        // Marking the click handled keeps it from bubbling to a clickable parent, such as a card
        // row, so only this action runs.
        b.Click += (_, e) => { e.Handled = true; run(); };
        AutomationProperties.SetName(b, aria ?? label);
        return b;
    }

    /// A bare clickable thing from markup (links, chips, icons): a chromeless button.
    public static Button Bare(UIElement content, Action run, string aria, string? tip = null)
    {
        var b = new Button { Content = content, Style = (Style)Application.Current.FindResource("Z.TvBare") };
        // Same as Btn: the click is marked handled so enclosing controls do not also react to it.
        b.Click += (_, e) => { e.Handled = true; run(); };
        AutomationProperties.SetName(b, aria);
        if (tip != null) b.ToolTip = tip;
        return b;
    }

    /// An icon button: transparent at rest, a faint wash when hover, on the menu bar and chat header.
    public static Button Icon(string data, Action run, string aria, string fill = "Transparent", double glyph = 16, string stroke = "Z.Ink2", double thickness = 2)
    {
        var disc = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(17), Child = Ui.Glyph(data, glyph, stroke, thickness) };
        if (fill != "Transparent") disc.SetResourceReference(Border.BackgroundProperty, fill); else disc.Background = Brushes.Transparent;
        var grid = new Grid { Width = 40, Height = 40, Background = Brushes.Transparent };
        grid.Children.Add(disc);
        var button = Bare(grid, run, aria, tip: aria);
        // The hover wash applies only to a transparent icon; a button given a fill keeps that
        // colour on hover and leave.
        button.MouseEnter += (_, _) => { if (fill == "Transparent") disc.SetResourceReference(Border.BackgroundProperty, "Z.Hover"); };
        button.MouseLeave += (_, _) => { if (fill == "Transparent") disc.Background = Brushes.Transparent; };
        return button;
    }

    /// The chat link: the small bubble, a gap, the count, the whole pill one control. Compact: an
    /// orange backing when unread; details has a larger minimum height.
    public static Button ChatCount(int count, int unread, Action run, bool compact = false)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var bubble = new Grid { VerticalAlignment = VerticalAlignment.Center };
        // The orange ink marks unread only in compact mode. In the details view, unread shows only
        // through the darker count and the dot.
        string stroke = unread > 0 && compact ? "Z.OrangeInk" : "Z.Ink2";
        bubble.Children.Add(Ui.Glyph(IcoChat, 14, stroke, 2));
        stack.Children.Add(bubble);
        // A zero count shows the bubble alone, with no number.
        if (count > 0)
        {
            // Invariant culture keeps the digits the same whatever the user's locale.
            var num = Ui.Text(count.ToString(CultureInfo.InvariantCulture), size: compact ? 11.5 : 12.5, weight: FontWeights.SemiBold, fg: compact ? stroke : (unread > 0 ? "Z.Ink" : "Z.Ink2"));
            num.Margin = new Thickness(compact ? 4 : 5, 0, 0, 0);
            num.VerticalAlignment = VerticalAlignment.Center;
            stack.Children.Add(num);
        }
        var pad = new Border
        {
            Padding = new Thickness(compact ? 6 : 8, 0, compact ? 6 : 8, 0),
            CornerRadius = new CornerRadius(8),
            Child = stack,
            Background = Brushes.Transparent
        };
        // The compact pill is fixed at 24 high inside a grid of at least 32, so the clickable area
        // stays larger than the visible pill.
        if (compact) { pad.Height = 24; pad.VerticalAlignment = VerticalAlignment.Center; if (unread > 0) pad.SetResourceReference(Border.BackgroundProperty, "Z.OrangeTint"); }
        else pad.MinHeight = 36;
        var grid = new Grid { Background = Brushes.Transparent, MinHeight = compact ? 32 : 36 };
        grid.Children.Add(pad);
        if (unread > 0)
        {
            // The unread dot sits at the pill's upper right corner, so it reads as a
            // notification badge on the link; it never takes clicks.
            var dot = new Border
            {
                Width = 9,
                Height = 9,
                CornerRadius = new CornerRadius(4.5),
                BorderThickness = new Thickness(1.5),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = compact ? VerticalAlignment.Center : VerticalAlignment.Top,
                Margin = compact ? new Thickness(0, -16, 1, 0) : new Thickness(0, 6, 4, 0),
                IsHitTestVisible = false
            };
            var ringed = Ui.Res(Ui.Res(dot, Border.BackgroundProperty, "Z.Orange"), Border.BorderBrushProperty, "Z.Surface");
            grid.Children.Add(ringed);
        }
        // The whole pill is the link; clicking anywhere opens the chat.
        var link = Bare(grid, run, $"Task chat: {count} {(count == 1 ? "message" : "messages")}" + (unread > 0 ? $", {unread} new" : ""), "Task chat");
        link.VerticalAlignment = VerticalAlignment.Center;
        return link;
    }

    /// Faint small caps section label, as in details: "TASK", "SUBSCRIBERS".
    public static TextBlock Caps(string text)
    {
        var tb = Ui.Text(text.ToUpperInvariant(), size: 11.5, weight: FontWeights.SemiBold, fg: "Z.Muted");
        // The bottom margin spaces the label from the section below it.
        tb.Margin = new Thickness(0, 0, 0, 8);
        return tb;
    }

    /// A flat text input. Multi-line wraps and grows up to a maximum height; the send box is one line.
    public static TextBox Field(string placeholder, bool multiLine = false, string? aria = null)
    {
        // MaxLength caps input at 2000 characters. Only the multi-line form wraps and scrolls
        // vertically.
        var box = new TextBox { Style = (Style)Application.Current.FindResource("Z.TvField"), Tag = placeholder, AcceptsReturn = false, TextWrapping = multiLine ? TextWrapping.Wrap : TextWrapping.NoWrap, MaxLength = 2000, VerticalScrollBarVisibility = multiLine ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled };
        // A multi-line field starts at 64 high, grows with its text up to 120, then scrolls.
        if (multiLine) { box.MinHeight = 64; box.MaxHeight = 120; box.VerticalContentAlignment = VerticalAlignment.Top; }
        AutomationProperties.SetName(box, aria ?? placeholder);
        return box;
    }

    /// Return sends, Shift-Return makes a line. The callback gets the text as typed, unless it is blank.
    public static void EnterSends(TextBox box, Action<string> send)
    {
        box.PreviewKeyDown += (_, e) =>
        {
            // AcceptsReturn is false on Field, so Return is handled only here. Plain Return sends,
            // and Shift-Return inserts the line break by hand below.
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                string text = box.Text;
                // The box is cleared before the callback runs. Whitespace-only text is neither
                // sent nor cleared, and the callback gets the text untrimmed.
                if (!string.IsNullOrWhiteSpace(text)) { box.Text = ""; send(text); }
            }
            else if (e.Key == Key.Return)
            {
                e.Handled = true;
                int caret = box.CaretIndex;
                // Setting Text moves the caret, so it is put back after the inserted newline,
                // whose length comes from Environment.NewLine.
                box.Text = box.Text.Insert(caret, Environment.NewLine);
                box.CaretIndex = caret + Environment.NewLine.Length;
            }
        };
    }

    /// The orange send button beside a chat box: a circle with an arrow.
    public static Button Send(Action run, string aria = "Send", double size = 36)
    {
        // The arrow glyph scales at 45% of the circle, so a 36px button has a glyph of about 16px.
        var s = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2.0), Child = Ui.Glyph(IcoSend, size * 0.45, "Z.OnOrange", 2.4) };
        var b = Bare(Ui.Res(s, Border.BackgroundProperty, "Z.Orange"), run, aria, tip: aria);
        // The button sits at the bottom, so it stays beside the last line as a multi-line box
        // grows.
        b.VerticalAlignment = VerticalAlignment.Bottom;
        return b;
    }

    /// A view chip: label, a count. The on chip is dark, the off is a pale surface pill.
    public static Button Chip(string label, int count, bool on, Action pick, bool showZero = false)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var name = Ui.Text(label, size: 12.5, weight: on ? FontWeights.SemiBold : FontWeights.Normal, fg: on ? "Z.OnInv" : "Z.Ink2");
        name.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(name);
        if (count > 0 || showZero)
        {
            // The count follows the label, "Overdue 3": bold on the on chip, muted on the others.
            var num = Ui.Text(count.ToString(CultureInfo.InvariantCulture), size: 11, weight: on ? FontWeights.SemiBold : FontWeights.Normal, fg: on ? "Z.OnInv" : "Z.Muted");
            num.Margin = new Thickness(4, 1, 0, 0);
            num.VerticalAlignment = VerticalAlignment.Center;
            stack.Children.Add(num);
        }
        var pill = new Border { CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Padding = new Thickness(14, 0, 14, 0), Height = ChipHeight, MinWidth = 44, Child = stack };
        // The on chip's border matches its background, so it looks borderless but keeps the same
        // size as an off chip.
        pill = Ui.Res(Ui.Res(pill, Border.BackgroundProperty, on ? "Z.Inv" : "Z.Surface"), Border.BorderBrushProperty, on ? "Z.Inv" : "Z.Line2");
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        // The accessible name includes the count only when it is above zero, even when showZero
        // draws a 0.
        var button = Bare(pill, pick, label + (count > 0 ? ", " + count : ""));
        // An off chip's outline darkens on hover, so it reads as the hovered filter without colour alone.
        button.MouseEnter += (_, _) => { if (!on) pill.SetResourceReference(Border.BorderBrushProperty, "Z.Ink2"); };
        button.MouseLeave += (_, _) => { if (!on) pill.SetResourceReference(Border.BorderBrushProperty, "Z.Line2"); };
        button.Margin = new Thickness(0, 0, 6, 0);
        // The selected state is exposed through ItemStatus, so it is not conveyed by colour alone.
        AutomationProperties.SetItemStatus(button, on ? "selected" : "");
        return button;
    }

    /// Chips on one line that never wraps or scrolls vertically; when they are wider than the window
    /// the row scrolls horizontally with a hidden scrollbar.
    public static ScrollViewer ChipRow(Panel chips)
    {
        var scroll = new ScrollViewer { Content = chips, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false, PanningMode = PanningMode.HorizontalOnly };
        // A passive row lets the wheel through to the list below: with no horizontal overflow this hands the
        // wheel up the visual tree instead of swallowing it.
        scroll.PreviewMouseWheel += (_, e) => { if (scroll.ScrollableWidth > 0) { scroll.ScrollToHorizontalOffset(scroll.HorizontalOffset - e.Delta / 3.0); e.Handled = true; } };
        return scroll;
    }

    /// A surface card with a tone edge on its left.
    public static Border EdgeCard(UIElement content, TaskTone tone, double radius = 14)
    {
        // The content and the 3px edge share one grid: the border, not the rail, owns the rounded surface,
        // so the rail can never fill past the corner. The card clips the grid.
        var grid = new Grid();
        // The rail is added after the content, so it is drawn over the content's left edge.
        var rail = Ui.Res(new Rectangle { Width = 3, HorizontalAlignment = HorizontalAlignment.Left }, Shape.FillProperty, Edge(tone));
        grid.Children.Add(content);
        grid.Children.Add(rail);
        // ClipToBounds stays off, and the rounded grid.Clip set on resize does the clipping
        // instead.
        var clip = new Border { CornerRadius = new CornerRadius(radius), BorderThickness = new Thickness(1), Child = grid, SnapsToDevicePixels = true, ClipToBounds = false };
        var card = Ui.Res(Ui.Res(clip, Border.BackgroundProperty, "Z.Surface"), Border.BorderBrushProperty, "Z.Line");
        // Clip to the rounded rect so content can't be drawn past the curve.
        card.SizeChanged += (_, e) => grid.Clip = new Media.RectangleGeometry(new Rect(0, 0, Math.Max(0, e.NewSize.Width - 2), Math.Max(0, e.NewSize.Height - 2)), radius - 1, radius - 1);
        return card;
    }
}
