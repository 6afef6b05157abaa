/*
 * Builds the WPF detail card for a single task: a dimmed scrim, a header with status chips and
 * icon buttons, a tab strip, a scrolling body and, on the Chat tab, a message composer. The whole
 * card is rebuilt from the task item and the tray model; every button calls back into the model
 * (set tab, toggle menu, tick step, send chat), and the model decides what the next rebuild shows.
 * Card picks the active tab, hands the body to Overview, ChatTab or ActivityTab, and overlays the
 * overflow menu from MenuItems when the model's menu flag is set. A static dictionary keeps each
 * task's scroll position per tab, so rebuilding does not jump the view back to the top.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Tasks;
using Belvafen.Agent.Tray.Widget;

namespace Belvafen.Agent.Tray.Views;

/// Detail panel for one task, with Overview, Chat and Activity tabs.
internal static class TaskPanel {
    /// <summary>
    /// Remembers the vertical scroll offset per "task key:tab" (for example "42:activity") across
    /// rebuilds of the card. It is static, so it lives for the process, and no entry is removed in
    /// this file.
    /// </summary>
    static readonly Dictionary<string, double> Offsets = new(StringComparer.Ordinal);

    // ── One task ──
    public static FrameworkElement Build(TaskItem it, TrayModel m, bool arriving) {
        // The root grid stacks the scrim and the card in the same cell, so the card sits on top of
        // the scrim.
        Grid? layer = new();

        // Scrim
        Border? scrim = Ui.Res<Border>(new(), Border.BackgroundProperty, "Z.DimCard");
        // A click on the dimmed area outside the card closes the detail view, and marking it
        // handled stops the click from going further.
        scrim.MouseLeftButtonDown += (_, e) => { m.CloseDetail(); e.Handled = true; };
        layer.Children.Add(scrim);

        Border? card = Card(it, m);
        layer.Children.Add(card);

        // The entrance animation runs only when the caller says the panel is newly arriving, so
        // ordinary rebuilds (tab switches, menu toggles) do not replay it.
        if (arriving) Motion.Arrive(card, 0, 8, 0.96);
        return layer;
    }

    static Border Card(TaskItem it, TrayModel m) {
        DeviceTask d = it.Task;
        TaskContext ctx = it.Ctx;
        // Whatever the model holds, a chat tab request on an own to-do is shown as Overview.
        string? tab = it.Own && m.PanelTab == "chat" ? "overview" : m.PanelTab; // no chat with yourself

        // Rows: header, tab strip, scrolling body (the only star-sized row, so it takes the
        // leftover height), and the composer, which is added only on the Chat tab.
        Grid? shell = new();
        shell.RowDefinitions.Add(new() { Height = GridLength.Auto });
        shell.RowDefinitions.Add(new() { Height = GridLength.Auto });
        shell.RowDefinitions.Add(new());
        shell.RowDefinitions.Add(new() { Height = GridLength.Auto });

        // Header: status, due date and priority chips; the title is shown in the body.
        Grid? head = new() { Margin = new(14, 12, 10, 4) };
        head.ColumnDefinitions.Add(new());
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        WrapPanel? chips = new() { VerticalAlignment = VerticalAlignment.Center };
        // Skips null chips, so a missing due date or other absent chip leaves no gap, and gives
        // each chip a right and bottom margin so wrapped rows stay spaced.
        void Chip(FrameworkElement? el) {
            if (el is null) return;
            el.Margin = new(0, 0, 6, 6);
            chips.Children.Add(el);
        }
        TaskPill pill = TeamTaskEngine.Pill(d, ctx);
        Chip(Tv.Pill(pill.Label, pill.Tone, 12));
        Chip(Tv.Due(TeamTaskEngine.Due(d, ctx)));
        // Priority is matched case-insensitively, so "High" and "HIGH" both get the high chip; any
        // other value shows nothing.
        if (string.Equals(d.Priority, "high", StringComparison.OrdinalIgnoreCase)) Chip(Tv.High());
        head.Children.Add(chips);

        StackPanel? acts = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        // The chat icon appears only on team tasks, because own to-dos have no chat.
        if (!it.Own) {
            (int total, int unread, _, _, _) = m.TaskChatSummary(it);
            void ToChat() { m.SetPanelTab("chat"); }
            Button? chat = Tv.Icon("M21 12a8 8 0 0 1-11.5 7.2L4 20l1-4.5A8 8 0 1 1 21 12Z", ToChat,
                "Task chat" + (unread > 0 ? $", {unread} new" : ""),
                tab == "chat" ? "Z.OrangeTint" : "Transparent", 17, "Z.Ink2", 2);
            // The unread badge is drawn only when there is something unread, the Chat tab is not
            // already open, and the button's content is a Grid that the badge can be layered onto
            // at the top right.
            if (unread > 0 && tab != "chat" && chat.Content is Grid arrow) {
                Border badge = new() { MinWidth = 16, Height = 16, CornerRadius = new(8), HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 2, 2, 0), Padding = new(4, 0, 4, 0),
                    Child = Ui.Text(unread.ToString(System.Globalization.CultureInfo.InvariantCulture), 10, FontWeights.ExtraBold, "Z.OnOrange") };
                Border? dot = Ui.Res<Border>(badge, Border.BackgroundProperty, "Z.Orange");
                ((TextBlock)dot.Child).HorizontalAlignment = HorizontalAlignment.Center;
                arrow.Children.Add(dot);
            }
            acts.Children.Add(chat);
        }
        List<(string Label, bool Danger, Action Do)> menu = MenuItems(it, m);
        if (menu.Count > 0) acts.Children.Add(Tv.Icon("M5 12h.01M12 12h.01M19 12h.01", m.TogglePanelMenu, "More", m.PanelMenu ? "Z.Fill" : "Transparent", 18, "Z.Ink2", 3));
        acts.Children.Add(Tv.Icon("M6 6l12 12M18 6 6 18", m.CloseDetail, "Close", "Z.CloseFill", 11, "Z.Ink2", 3));
        // Column 1 is auto-sized, so the action icons keep their width while the chips take the
        // rest of the header and wrap.
        Grid.SetColumn(acts, 1);
        head.Children.Add(acts);
        shell.Children.Add(head);

        // Tabs
        ScrollViewer? scroll;
        StackPanel? tabs = new() { Orientation = Orientation.Horizontal, Margin = new(14, 2, 14, 0) };
        // Adds one tab button. The active tab gets the ink colour, a semibold label and a 2-pixel
        // underline; inactive tabs draw that underline in the surface colour, so every tab keeps
        // the same height and the labels do not shift when the selection changes.
        void TabTo(string id, string label, string? count = null) {
            bool on = tab == id;
            StackPanel? inner = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (id == "chat") {
                var glyph = Ui.Glyph("M21 12a8 8 0 0 1-11.5 7.2L4 20l1-4.5A8 8 0 1 1 21 12Z", 13, on ? "Z.Ink" : "Z.Muted", 2);
                glyph.Margin = new(0, 0, 5, 0);
                inner.Children.Add(glyph);
            }
            inner.Children.Add(Ui.Text(label, 13.5, on ? FontWeights.SemiBold : FontWeights.Normal, on ? "Z.Ink" : "Z.Muted"));
            if (!string.IsNullOrEmpty(count)) {
                TextBlock? c = Ui.Text(count, 12.5, fg: "Z.Muted");
                c.Margin = new(8, 0, 0, 0);
                inner.Children.Add(c);
            }
            Border? under = Ui.Res<Border>(new() { Height = 2, VerticalAlignment = VerticalAlignment.Bottom },
                Border.BackgroundProperty, on ? "Z.Ink" : "Z.Surface");
            Grid? cell = new(); cell.Background = Brushes.Transparent; cell.MinHeight = 38; cell.Margin = new(0, 0, 18, 0);
            cell.Children.Add(inner); cell.Children.Add(under);
            // The accessible name carries the count, for example "Chat, 3", so screen readers hear
            // the message total as well as the label.
            Button? b = Tv.Bare(cell, () => m.SetPanelTab(id), label + (!string.IsNullOrEmpty(count) ? ", " + count : ""));
            // Screen readers are told which tab is active through the item status "selected";
            // inactive tabs get an empty status.
            System.Windows.Automation.AutomationProperties.SetItemStatus(b, on ? "selected" : "");
            tabs.Children.Add(b);
        }
        TabTo("overview", "Overview");
        // The Chat tab shows its total message count only when it is above zero; with no messages
        // the label stands alone.
        if (!it.Own) {
            int total = m.TaskChatSummary(it).Item1;
            TabTo("chat", "Chat", total > 0 ? total.ToString(System.Globalization.CultureInfo.InvariantCulture) : null);
        }
        TabTo("activity", "Activity");
        StackPanel? tabHost = new();
        tabHost.Children.Add(tabs);
        tabHost.Children.Add(Ui.Res<Border>(new() { Height = 1 }, Border.BackgroundProperty, "Z.Line"));
        Grid.SetRow(tabHost, 1);
        shell.Children.Add(tabHost);

        // Body
        StackPanel? body = new() { Margin = new(14, 14, 14, 18) };
        // Any tab value other than "chat" or "activity" falls back to Overview, including a null
        // or unknown PanelTab.
        switch (tab) {
            case "chat": ChatTab(body, it, m); break;
            case "activity": ActivityTab(body, it, m); break;
            default: Overview(body, it, m); break;
        }
        scroll = new() { Content = body, Style = (Style)Application.Current.FindResource("Z.Scroll"), Focusable = false };
        // Every scroll movement records the offset under this task's key and the current tab, so
        // the next rebuild of the same tab can restore it.
        scroll.ScrollChanged += (_, _) => Offsets[it.Key + ":" + tab] = scroll.VerticalOffset;
        scroll.Loaded += (_, _) => {
            // Chat always opens at the newest message at the bottom; the other tabs return to the
            // saved offset, or stay at the top if none was stored.
            if (tab == "chat") scroll.ScrollToEnd();
            else if (Offsets.TryGetValue(it.Key + ":" + tab, out double o)) scroll.ScrollToVerticalOffset(o);
        };
        Grid.SetRow(scroll, 2);
        shell.Children.Add(scroll);

        // The composer is placed in the fourth row, outside the scroll viewer, so it stays pinned
        // below the messages while they scroll.
        if (tab == "chat") {
            FrameworkElement? composer = Composer(it, m);
            Grid.SetRow(composer, 3);
            shell.Children.Add(composer);
        }

        // Overflow
        Grid? stack = new();
        stack.Children.Add(shell);
        // The overflow sheet is drawn only while the model's menu flag is set and there are menu
        // entries. It is laid over the card shell in the same grid cell.
        if (m.PanelMenu && menu.Count > 0) {
            StackPanel? list = new() { Margin = new(4) };
            foreach ((string lbl, bool danger, Action act) in menu) {
                TextBlock? t = Ui.Text(lbl, 13.5, FontWeights.Normal, danger ? "Z.RedText" : "Z.Ink");
                Border? cell = new() { Padding = new(12, 0, 16, 0), MinHeight = 40, Child = t, CornerRadius = new(8), Background = Brushes.Transparent };
                t.VerticalAlignment = VerticalAlignment.Center;
                Button? b = Tv.Bare(cell, act, lbl);
                // The hover highlight is set on mouse enter and cleared on leave, because the
                // cell's background is otherwise fixed to transparent.
                b.MouseEnter += (_, _) => cell.SetResourceReference(Border.BackgroundProperty, "Z.Hover");
                b.MouseLeave += (_, _) => cell.Background = Brushes.Transparent;
                list.Children.Add(b);
            }
            // The sheet is pinned to the top right, 50 pixels down, so it opens just below the
            // header's icon buttons.
            Border? sheet = new() { Child = list, CornerRadius = new(12), BorderThickness = new(1), HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 50, 14, 0), MinWidth = 170,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 24, ShadowDepth = 6, Opacity = 0.18, Direction = 270 } };
            Border sheetTinted = Ui.Res<Border>(Ui.Res<Border>(sheet, Border.BackgroundProperty, "Z.Surface"), Border.BorderBrushProperty, "Z.Line");
            Border clickCatcher = new() { Background = Brushes.Transparent }; // click off closes it
            clickCatcher.MouseLeftButtonDown += (_, e) => { m.TogglePanelMenu(); e.Handled = true; };
            // The click catcher is added before the sheet, so it covers the rest of the card
            // underneath the sheet: clicks on the sheet reach its buttons, and any other click
            // inside the card toggles the menu shut.
            stack.Children.Add(clickCatcher);
            stack.Children.Add(sheetTinted);
            // When the sheet loads, focus moves to its first button so the menu can be used from
            // the keyboard right away.
            sheetTinted.Loaded += (_, _) => { Button? f = list.Children.OfType<Button>().FirstOrDefault(); f?.Focus(); };
        }

        // ClipToBounds with the 16-pixel corner radius keeps the overflow sheet, the scroll
        // content and the click catcher inside the rounded card. The 52-pixel top margin leaves a
        // strip of scrim showing above the card.
        Border? clip = new() {
            Child = stack, CornerRadius = new(16), Margin = new(12, 52, 12, 14), ClipToBounds = true,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 30, ShadowDepth = 8, Opacity = 0.25, Direction = 270 }
        };
        // Without this, a click on the card body would bubble up to the scrim handler and close
        // the panel.
        clip.MouseLeftButtonDown += (_, e) => e.Handled = true; // don't leak to the scrim
        Border inner = Ui.Res<Border>(clip, Border.BackgroundProperty, "Z.Surface");
        // The card's accessible name is "Task: " followed by the title, so assistive tools
        // announce which task is open.
        System.Windows.Automation.AutomationProperties.SetName(inner, "Task: " + d.Title);
        return inner;
    }

    // ───── overflow menu ─────
    static List<(string, bool, Action)> MenuItems(TaskItem it, TrayModel m) {
        // Own to-dos: a finished one offers only delete; an open one offers move to tomorrow, edit
        // and delete. Each entry passes its action word to the model's OwnMenu.
        if (it.Own) {
            if (TeamTaskEngine.IsFinished(it.Task)) return [("Delete to-do", true, () => m.OwnMenu(it, "delete"))];
            return [("Move to tomorrow", false, () => m.OwnMenu(it, "tomorrow")),
                    ("Edit", false, () => m.OwnMenu(it, "edit")),
                    ("Delete to-do", true, () => m.OwnMenu(it, "delete"))];
        }
        string status = TeamTaskEngine.StatusOf(it.Task);
        // Team tasks always offer "Ask" plus the owner's name. It switches to the Chat tab and
        // shows a notice saying everyone on the task sees the message.
        List<(string, bool, Action)> list = [
            ("Ask " + m.OwnerFirstStart, false, () => { m.SetPanelTab("chat"); m.ShowSnack("Ask " + m.OwnerFirst + " here. Everyone on the task sees it.", ("OK", m.CloseSnack)); })
        ];
        // "Can't do it" is offered only while the task is unfinished and not already in "review"
        // or "cantdo", so the option cannot be raised twice or after hand-in.
        if (!TeamTaskEngine.IsFinished(it.Task) && status is not ("review" or "cantdo"))
            list.Add(("Can’t do it", true, () => m.StartPanelCard("cantdo")));
        return list;
    }

    // ───── Overview ─────
    static void Overview(StackPanel body, TaskItem it, TrayModel m) {
        DeviceTask d = it.Task;
        TaskContext ctx = it.Ctx;
        TextBlock? title = Ui.Text(d.Title, 18, FontWeights.Bold, "Z.Ink", true);
        title.LineHeight = 24;
        body.Children.Add(title);
        // For own to-dos the meta line is built here. It adds "added" with the relative time when
        // a creation time exists, then states who can see it. The sharing wording is chosen only
        // when the local to-do's OwnLine text equals the admin-visible sentence exactly; any other
        // text, or no local to-do, gives "only you see it". Team tasks take their line from the
        // engine.
        string meta = it.Own
            ? "Your own to-do" + (d.CreatedAt is { } c ? " · added " + TeamTaskEngine.Sent(c, m.Now) : "")
                + (it.Local is { } own && Widget.TaskBoard.OwnLine(own, m.TodoSharingOn) == "Your own to-do · your admin can see this"
                    ? " · you and your admin see it" : " · only you see it")
            : TeamTaskEngine.Meta(d, ctx);
        TextBlock? metaText = Ui.Text(meta, 12.5, fg: "Z.Muted", wrap: true);
        metaText.Margin = new(0, 4, 0, 14);
        body.Children.Add(metaText);

        body.Children.Add(Happening(it, m));
        // The journey strip and the people list apply only to team tasks.
        if (!it.Own) {
            body.Children.Add(Journey(TeamTaskEngine.Journey(d, ctx)));
            body.Children.Add(People(it, m));
        }

        string status = TeamTaskEngine.StatusOf(d);
        // The user is treated as still working on the task when it is a team task, not finished,
        // and not in review. This also decides whether the steps section appears when there are no
        // steps.
        bool isWorker = !it.Own && !TeamTaskEngine.IsFinished(d) && status != "review";
        IReadOnlyList<StepRow> rows = TeamTaskEngine.StepRows(d, ctx);
        // With no steps and no work left for the user, the whole steps section, heading included,
        // is omitted.
        bool shows = rows.Count > 0 || isWorker;
        if (shows) {
            StackPanel? steps = new() { Margin = new(0, 18, 0, 0) };
            steps.Children.Add(Tv.Caps(TeamTaskEngine.StepsHead(d)));
            if (rows.Count == 0) steps.Children.Add(Ui.Text("No steps. Mark it done when it’s finished.", 13, fg: "Z.Muted", wrap: true));
            // Only the final row is flagged as last, so Step leaves out the connector line below
            // it; the in-order flag controls whether connectors are drawn at all.
            for (int i = 0; i < rows.Count; i++) steps.Children.Add(Step(it, m, rows[i], i == rows.Count - 1, TeamTaskEngine.InOrder(d)));

            // The Need help and Can't do buttons are hidden while a panel card is open, because
            // the open card's input and buttons are already shown in the What's happening box.
            if (isWorker && m.PanelCard is null) {
                WrapPanel? actions = new() { Margin = new(0, 10, 0, 0) };
                Button? help;
                Button? cantdo;
                actions.Children.Add(help = Tv.Btn("Need help", false, () => m.StartPanelCard("help"), "Need help with " + d.Title, true, false));
                help.Margin = new(0, 0, 8, 0);
                // Can't do is dropped when the status is already "cantdo". Help stays available in
                // that case.
                if (status != "cantdo") actions.Children.Add(cantdo = Tv.Btn("Can’t do it", false, () => m.StartPanelCard("cantdo"), "Can’t do " + d.Title, true, false));
                steps.Children.Add(actions);
            }
            body.Children.Add(steps);
        }

        // The Details block appears only for a note with visible text, and the note is shown
        // trimmed.
        if (!string.IsNullOrWhiteSpace(d.Note)) {
            StackPanel? more = new() { Margin = new(0, 18, 0, 0) };
            more.Children.Add(Tv.Caps("Details"));
            more.Children.Add(Ui.Text(d.Note.Trim(), 13.5, fg: "Z.Ink2", wrap: true));
            body.Children.Add(more);
        }
    }

    static Border Happening(TaskItem it, TrayModel m) {
        Happening h = TeamTaskEngine.Happen(it.Task, it.Ctx);
        (string bg, string edge) = Tv.HapKeys(h.Tone);
        StackPanel? wrap = new() { Margin = new(16, 12, 14, 14) };
        wrap.Children.Add(Tv.Caps("What’s happening"));
        TextBlock? text = Ui.Text(h.Text, 15.5, FontWeights.SemiBold, "Z.Ink", true);
        text.LineHeight = 22;
        wrap.Children.Add(text);
        foreach (string sub in h.Sub) {
            TextBlock? t = Ui.Text(sub, 12.5, fg: "Z.Muted", wrap: true);
            t.Margin = new(0, 4, 0, 0);
            wrap.Children.Add(t);
        }

        string? open = m.PanelCard;
        // An open panel card ("help" or anything else, treated as "can't do") replaces the
        // engine's action buttons with a text box and a send/cancel row. It applies only to team
        // tasks, so own to-dos always show the regular buttons.
        if (open is not null && !it.Own) {
            string ph = open == "help" ? "What do you need?" : "Why can’t you do it?";
            // The text box is keyed per task and per card kind, so the help box and the can't-do
            // box for the same task are separate entries. The factory focuses the box when it
            // first loads.
            TextBox? box = Inputs.Keep("panel-card:" + it.Key + ":" + open, () => {
                TextBox? t = Tv.Field(ph, true);
                t.Loaded += (_, _) => t.Focus();
                return t;
            });
            box.Margin = new(0, 12, 0, 8);
            wrap.Children.Add(box);
            WrapPanel? row = new();
            Button? send;
            // The text is read and the box cleared before submitting, so the next rebuild does not
            // show the sent text again. Empty text is passed on unchecked.
            void Go() { string text = box.Text; box.Text = ""; m.SubmitPanelCard(it, text); }
            row.Children.Add(send = Tv.Btn(open == "help" ? "Ask for help" : "Tell " + m.OwnerFirstStart, true, Go, null, false, false));
            send.Margin = new(0, 0, 8, 0);
            // Cancel closes the card by setting it to null, which brings back the regular buttons
            // on the next rebuild.
            row.Children.Add(Tv.Btn("Cancel", false, () => m.StartPanelCard(null), null, false, false));
            wrap.Children.Add(row);
        } else if (h.Buttons.Count > 0) {
            WrapPanel? row = new() { Margin = new(0, 12, 0, 0) };
            foreach (var b in h.Buttons) {
                // Each engine button hands its action back to the model together with this task;
                // the accessible name adds the task title to the label.
                Button? btn = Tv.Btn(b.Label, b.Primary, () => m.RunTaskAct(it, b.Act), b.Label + ": " + it.Task.Title, false, false);
                btn.Margin = new(0, 0, 8, 0);
                row.Children.Add(btn);
            }
            wrap.Children.Add(row);
        }

        Grid bar = new();
        bar.Children.Add(wrap);
        // A 4-pixel bar in the tone's edge colour is laid over the left side of the content grid.
        bar.Children.Add(Ui.Res<Rectangle>(new() { Width = 4, HorizontalAlignment = HorizontalAlignment.Left }, Shape.FillProperty, Tv.Edge(h.Tone)));
        Border edged = new() { CornerRadius = new(14), BorderThickness = new(1), Child = bar, ClipToBounds = true };
        Border outer = Ui.Res<Border>(Ui.Res<Border>(edged, Border.BackgroundProperty, bg), Border.BorderBrushProperty, edge);
        // The grid is clipped to a rounded rectangle 2 pixels smaller than the box (the 1-pixel
        // border on each side) with radius 13 (14 minus the border), so the coloured left bar
        // follows the rounded corners. Math.Max keeps the size from going negative while the box
        // is very small. For example, a 300×120 box gives a 298×118 clip.
        outer.SizeChanged += (_, e) => bar.Clip = new System.Windows.Media.RectangleGeometry(new(0, 0, Math.Max(0, e.NewSize.Width - 2), Math.Max(0, e.NewSize.Height - 2)), 13, 13);
        System.Windows.Automation.AutomationProperties.SetName(outer, "What’s happening: " + h.Text);
        return outer;
    }

    /// <summary>
    /// Lays out one equal-width column per journey step. Row 0 holds the progress track spanning
    /// all columns, row 1 the labels, and row 2 the times.
    /// </summary>
    static FrameworkElement Journey(IReadOnlyList<JourneyStep> steps) {
        Grid? grid = new() { Margin = new(0, 16, 0, 0) };
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Grid track = Tv.JourneyBar(steps, 6);
        // The span is set before the columns exist; it takes effect once the loop has added one
        // column per step.
        Grid.SetColumnSpan(track, steps.Count);
        for (int i = 0; i < steps.Count; i++) {
            grid.ColumnDefinitions.Add(new());
            JourneyStep s = steps[i];
            // The current step is semibold and coloured with the work ink; next, red and ok steps
            // take their own colours, and any other state uses plain ink.
            FontWeight fw = s.State == JourneyState.Now ? FontWeights.SemiBold : FontWeights.Medium;
            string key = s.State switch {
                JourneyState.Now => "Z.TvWorkInk",
                JourneyState.Next => "Z.Muted",
                JourneyState.Red => "Z.RedText",
                JourneyState.Ok => "Z.Ok",
                _ => "Z.Ink" };
            TextBlock? label = Ui.Text(s.Label, 11.5, fw, key, false, true);
            label.Margin = new(0, 6, 4, 0);
            Grid.SetRow(label, 1); Grid.SetColumn(label, i);
            grid.Children.Add(label);
            // A time row is added only for steps with non-empty time text, in the monospace font.
            if (s.Time.Length > 0) {
                TextBlock? t = Ui.Text(s.Time, 10.5, null, "Z.Muted", false, true);
                t.SetResourceReference(TextBlock.FontFamilyProperty, "Z.Mono");
                t.Margin = new(0, 2, 4, 0);
                Grid.SetRow(t, 2); Grid.SetColumn(t, i);
                grid.Children.Add(t);
            }
        }
        // The track is added last, after all the labels.
        grid.Children.Add(track);
        return grid;
    }

    static FrameworkElement People(TaskItem it, TrayModel m) {
        StackPanel? list = new() { Margin = new(0, 18, 0, 0) };
        list.Children.Add(Tv.Caps(TeamTaskEngine.PeopleHead(it.Task, it.Ctx)));
        foreach (PersonRow p in TeamTaskEngine.PeopleRows(it.Task, it.Ctx)) {
            Grid? row = new() { Margin = new(0, 0, 0, 10) };
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new());
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

            // Avatar with progress ring
            Grid? stack = new() { Width = 36, Height = 36, Margin = new(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            // Progress for the ring is done over total; for example, 2 of 5 steps gives 0.4. With
            // no steps, the ring is full when the word is "Done" or "Approved" and empty
            // otherwise.
            double pct = p.Total > 0 ? (double)p.Done / p.Total : (p.Word is "Done" or "Approved" ? 1 : 0);
            stack.Children.Add(Ui.Res<Ellipse>(new() { StrokeThickness = 2.5 }, Shape.StrokeProperty, "Z.TvTrack"));
            // The arc is drawn only for progress above zero, in the ok colour for ok-toned or
            // approved people and orange for the rest.
            if (pct > 0) stack.Children.Add(Arc(pct, p.Tone == TaskTone.Ok || p.Word == "Approved" ? "Z.Ok" : "Z.Orange"));
            // Falls back to the user's own initials when the row has none, and to a bullet when
            // those are empty too.
            string ini = p.Initials.Length > 0 ? p.Initials : TeamTaskEngine.Initials(m.MyName);
            Border? face = Tv.Face(ini.Length > 0 ? ini : "•", 28, p.IsMe ? "Z.TvMineBg" : "Z.Fill", "Z.Ink");
            face.HorizontalAlignment = HorizontalAlignment.Center;
            face.VerticalAlignment = VerticalAlignment.Center;
            stack.Children.Add(face);
            row.Children.Add(stack);

            StackPanel? name = new() { VerticalAlignment = VerticalAlignment.Center };
            name.Children.Add(Ui.Text(p.Name, 13.5, FontWeights.SemiBold, "Z.Ink", false, true));
            // The step count appears only for people who own steps, as "1 of 1 step" or "2 of 5
            // steps".
            if (p.Total > 0) name.Children.Add(Ui.Text($"{p.Done} of {p.Total} {(p.Total == 1 ? "step" : "steps")}", 12, fg: "Z.Muted"));
            Grid.SetColumn(name, 1);
            row.Children.Add(name);

            // Neutral tone is shown as grey in the status pill.
            Border? w = Tv.Pill(p.Word, p.Tone == TaskTone.Neutral ? TaskTone.Grey : p.Tone, 11.5);
            // When the pill's content is a StackPanel with more than one child, its first child is
            // removed so only the rest remain.
            if (w.Child is StackPanel ws && ws.Children.Count > 1) ws.Children.RemoveAt(0);
            Grid.SetColumn(w, 2);
            row.Children.Add(w);
            System.Windows.Automation.AutomationProperties.SetName(row, p.Name + ": " + p.Word);
            // The row becomes a button that opens a direct chat only for someone else, while team
            // chat is on, and when they have a positive member id. The label uses the first word
            // of their name.
            if (!p.IsMe && m.TeamChatOn && p.MemberId is { } mid && mid > 0) {
                Button? card = Tv.Bare(row, () => m.OpenDirect(mid), p.Name + ": " + p.Word + ". Open your chat with " + p.Name.Split(' ')[0], "Message " + p.Name.Split(' ')[0]);
                list.Children.Add(card);
            } else list.Children.Add(row);
        }
        return list;
    }

    static FrameworkElement Arc(double pct, string key) {
        // Progress of 0.999 or more draws a full ring, since one arc segment whose start and end
        // meet cannot close the circle.
        if (pct >= 0.999) return Ui.Res<Ellipse>(new() { StrokeThickness = 2.5 }, Shape.StrokeProperty, key);
        double angle = pct * 2 * Math.PI;
        // Radius 16.75 is the 18-pixel half-size minus half the 2.5 stroke, so the arc sits
        // exactly on the background ring. The arc starts at 12 o'clock and goes clockwise by pct ×
        // 360°; for example, 0.25 gives angle π/2 and ends at (34.75, 18).
        Point end = new(18 + 16.75 * Math.Sin(angle), 18 - 16.75 * Math.Cos(angle));
        PathFigure fig = new() {
            StartPoint = new(18, 18 - 16.75),
            Segments = { new ArcSegment(end, new(16.75, 16.75), 0, pct > 0.5, SweepDirection.Clockwise, true) }
        };
        System.Windows.Shapes.Path? p = new() { Data = new PathGeometry([fig]), StrokeThickness = 2.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        return Ui.Res<System.Windows.Shapes.Path>(p, Shape.StrokeProperty, key)!;
    }

    static FrameworkElement Step(TaskItem it, TrayModel m, StepRow s, bool last, bool inOrder) {
        Grid? grid = new();
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new());
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        Grid? lane = new() { Width = 26, Margin = new(0, 0, 10, 0) };
        // The vertical connector runs from just below the 24-pixel circle (top margin 26) to 4
        // pixels past the row, linking it to the next step. It appears only for ordered steps and
        // never under the last one, and it turns the ok colour once this step is done.
        if (inOrder && !last)
            lane.Children.Add(Ui.Res<Border>(new() { Width = 2, Margin = new(0, 26, 0, -4), HorizontalAlignment = HorizontalAlignment.Center }, Border.BackgroundProperty, s.Done ? "Z.Ok" : "Z.Line"));
        Grid? circle = new() { Width = 24, Height = 24, VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 1, 0, 0) };
        if (s.Done) {
            circle.Children.Add(Ui.Res<Ellipse>(new(), Shape.FillProperty, "Z.Ok"));
            circle.Children.Add(Ui.Glyph("M20 6 9 17l-5-5", 13, "Z.Surface", 3));
        } else {
            // Undone steps get a ring: thicker and orange for the current step, thin otherwise,
            // and dashed when the step is blocked.
            var ring = Ui.Res<Ellipse>(new() { StrokeThickness = s.State == "now" ? 2.5 : 1.8 },
                Shape.StrokeProperty, s.State == "now" ? "Z.Orange" : "Z.Line2");
            if (s.State == "blocked") ring.StrokeDashArray = [2, 2];
            ring.SetResourceReference(Shape.FillProperty, "Z.Surface");
            circle.Children.Add(ring);
        }
        // The accessible name and tooltip depend on the step state: done, tickable, or locked. A
        // locked step gives its lock reason, or the engine's text for whose step it is when no
        // reason is set. Display numbers are 1-based, so index 0 reads "Step 1".
        Button? mark = Tv.Bare(circle, () => m.TickStep(it, s.Index),
            s.Done ? $"Step {s.Index + 1} done: {s.Title}" : s.CanTick ? $"Tick step {s.Index + 1}: {s.Title}" : $"Step {s.Index + 1}: {s.Title}. {(s.Lock.Length > 0 ? s.Lock : TeamTaskEngine.WhoseStep(s))}",
            s.CanTick ? "Tick this step" : s.Lock.Length > 0 ? s.Lock : null);
        mark.VerticalAlignment = VerticalAlignment.Top;
        // Done steps ignore clicks, so a finished step cannot be ticked again from this button.
        if (s.Done) mark.IsHitTestVisible = false;
        lane.Children.Add(mark);
        grid.Children.Add(lane);

        StackPanel? mid = new() { Margin = new(0, 3, 6, 12) };
        TextBlock? title = Ui.Text(s.Title, 13.5, s.State == "now" ? FontWeights.SemiBold : FontWeights.Normal,
            s.Done ? "Z.Muted" : s.State == "blocked" ? "Z.Muted" : "Z.Ink", true);
        mid.Children.Add(title);
        // The "by" line takes priority; a blocked step with no "by" text shows its lock reason
        // instead.
        if (s.By.Length > 0) mid.Children.Add(Ui.Text(s.By, 12, fg: "Z.Muted"));
        else if (s.State == "blocked" && s.Lock.Length > 0) mid.Children.Add(Ui.Text(s.Lock, 12, fg: "Z.Muted"));
        Grid.SetColumn(mid, 1);
        grid.Children.Add(mid);

        // The owner face column applies only to team tasks. An owned step shows the owner's
        // initials, falling back to the user's own initials or "Me". An unowned step shows an
        // outlined bullet.
        if (!it.Own) {
            FrameworkElement face;
            if (s.OwnerId is not null) {
                string ini = s.OwnerInitials.Length > 0 ? s.OwnerInitials
                    : (TeamTaskEngine.Initials(m.MyName) is { Length: > 0 } mine ? mine : "Me");
                face = Tv.Face(ini, 24, s.OwnerIsMe ? "Z.TvMineBg" : "Z.Fill", "Z.Ink2");
            } else {
                face = Ui.Res<Border>(new() { Width = 24, Height = 24, CornerRadius = new(12), BorderThickness = new(1.5), Child = Ui.Text("•", 12, fg: "Z.Muted") },
                    Border.BorderBrushProperty, "Z.Faint");
            }
            // Only the unowned placeholder needs its bullet centred by hand, because it is built
            // here as a plain Border.
            if (face is Border fb && fb.Child is TextBlock ftb && s.OwnerId is null) {
                ftb.HorizontalAlignment = HorizontalAlignment.Center;
                ftb.VerticalAlignment = VerticalAlignment.Center;
            }
            face.VerticalAlignment = VerticalAlignment.Top;
            face.ToolTip = s.OwnerName;
            Grid.SetColumn(face, 2);
            grid.Children.Add(face);
        }

        // The negative side margins with matching padding keep the content aligned while letting
        // the highlight of the current step extend a little past it.
        Border? inner = new() { CornerRadius = new(10), Padding = new(6, 4, 6, 0), Margin = new(-6, 0, -6, 2), Child = grid };
        if (s.State == "now") inner.SetResourceReference(Border.BackgroundProperty, "Z.TvWorkBg");
        return inner;
    }

    // ───── Chat ─────
    static void ChatTab(StackPanel body, TaskItem it, TrayModel m) {
        DeviceTask d = it.Task;
        TaskContext ctx = it.Ctx;
        Happening h = TeamTaskEngine.Happen(d, ctx);

        // A pinned summary card at the top of the chat shows the title, the current What's
        // happening text, who can see the chat, and a link back to Overview.
        StackPanel? pinned = new() { Margin = new(14, 10, 12, 12) };
        pinned.Children.Add(Ui.Text(d.Title, 14, FontWeights.Bold, "Z.Ink", true));
        TextBlock? sub = Ui.Text(h.Text, 13, fg: "Z.Ink2", wrap: true);
        sub.Margin = new(0, 4, 0, 10);
        pinned.Children.Add(sub);
        Grid? who = new();
        who.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        who.ColumnDefinitions.Add(new());
        who.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        IReadOnlyList<DeviceTaskPerson> people = TeamTaskEngine.People(d, ctx);
        long? me = TeamTaskEngine.Me(d, ctx);
        List<string> others = [.. people.Where(p => p.MemberId != me && d.People is not null).Select(p => p.Name)];
        // One initial per person: others get their own initials, while the user's own entry uses
        // the user's name. The owner is appended last, taken from the status owner name or, when
        // that is null, the owner's first name.
        List<string> both = new(people.Select(p => p.MemberId != me && d.People is not null ? TeamTaskEngine.Initials(p.Name) : TeamTaskEngine.Initials(m.MyName)));
        both.Add(TeamTaskEngine.Initials(m.Status?.OwnerName ?? m.OwnerFirstStart));
        StackPanel? faces = Tv.Faces(both, 22);
        faces.Margin = new(0, 0, 8, 0);
        who.Children.Add(faces);
        // The visibility sentence lists the owner first, then the first word of each other
        // person's name, then "you", joined by the engine's list helper.
        List<string> firsts = [m.OwnerFirstStart];
        firsts.AddRange(others.Select(n => n.Split(' ')[0]));
        firsts.Add("you");
        TextBlock? seeWho = Ui.Text(TeamTaskEngine.List(firsts) + " see this chat", 12.5, fg: "Z.Muted", wrap: true);
        seeWho.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(seeWho, 1);
        who.Children.Add(seeWho);
        Button? details = Tv.Bare(
            Ui.Res<TextBlock>(new() { Text = "Task details", FontSize = 13, FontWeight = FontWeights.SemiBold, TextDecorations = TextDecorations.Underline }, TextBlock.ForegroundProperty, "Z.Link")!,
            () => m.SetPanelTab("overview"), "Task details");
        details.VerticalAlignment = VerticalAlignment.Center;
        details.Margin = new(8, 0, 0, 0);
        Grid.SetColumn(details, 2);
        who.Children.Add(details);
        pinned.Children.Add(who);
        body.Children.Add(Tv.EdgeCard(pinned, h.Tone, 12));

        // The card posted in the group chat and this chat share one thread.
        if (d.GroupId is not null && ctx.GroupName is [_, ..]) {
            Grid? mirror = new() { Margin = new(0, 12, 0, 4) };
            mirror.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            mirror.ColumnDefinitions.Add(new());
            FrameworkElement? note = Ui.Glyph("M21 12a8 8 0 0 1-11.5 7.2L4 20l1-4.5A8 8 0 1 1 21 12Z", 12, "Z.Muted", 2);
            note.VerticalAlignment = VerticalAlignment.Top;
            note.Margin = new(0, 3, 6, 0);
            mirror.Children.Add(note);
            TextBlock? words = Ui.Text($"This task is also posted in the {ctx.GroupName} chat. Replies on the card land here.", 12.5, fg: "Z.Muted", wrap: true);
            Grid.SetColumn(words, 1);
            mirror.Children.Add(words);
            body.Children.Add(mirror);
        }

        IReadOnlyList<TaskChatLine> lines = m.TaskChat(it);
        // With no messages, a centred prompt stands in for the thread; otherwise each line becomes
        // a bubble in the order the model returns them.
        if (lines.Count == 0) {
            TextBlock? first = Ui.Text("No messages yet. Ask a question or share an update: everyone on the task sees it.", 13, fg: "Z.Muted", wrap: true);
            first.Margin = new(4, 16, 4, 0);
            first.TextAlignment = TextAlignment.Center;
            body.Children.Add(first);
        }
        foreach (var l in lines) body.Children.Add(Bubble(l));
    }

    static FrameworkElement Bubble(TaskChatLine l) {
        Grid? row = new() { Margin = new(0, 12, 0, 0) };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new());
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // Face colours: the user's own messages use the mine background, the owner's messages an
        // inverted fill with matching text, and everyone else the plain fill.
        Border? face = Tv.Face(l.Initials.Length > 0 ? l.Initials : "•", 26,
            l.Mine ? "Z.TvMineBg" : l.Owner ? "Z.Inv" : "Z.Fill", l.Owner && !l.Mine ? "Z.OnInv" : "Z.Ink");
        face.VerticalAlignment = VerticalAlignment.Bottom;
        StackPanel? body = new();
        // The header shows "Sending…" until the message is confirmed, then the clock time.
        body.Children.Add(Ui.Text($"{l.Who} · {(l.Sending ? "Sending…" : TeamTaskEngine.Clock(l.At))}", 11.5, fg: "Z.Muted"));
        TextBlock? words = Ui.Text(l.Text, 13.5, fg: "Z.Ink", wrap: true);
        words.Margin = new(0, 3, 0, 0);
        body.Children.Add(words);
        // Own bubbles are right-aligned, at most 250 pixels wide, and faded to 70% opacity while
        // still sending.
        Border? inner = new() { CornerRadius = new(14), Padding = new(12, 8, 12, 10), MaxWidth = 250,
            HorizontalAlignment = l.Mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Child = body, Opacity = l.Sending ? 0.7 : 1 };
        Border bubble = Ui.Res<Border>(inner, Border.BackgroundProperty, l.Mine ? "Z.TvMineBg" : "Z.TvTheirsBg");
        // Own messages put the face after the bubble in column 2; others leave the face in column
        // 0 before the bubble.
        if (l.Mine) {
            face.Margin = new(8, 0, 0, 0);
            Grid.SetColumn(bubble, 1); Grid.SetColumn(face, 2);
        } else {
            face.Margin = new(0, 0, 8, 0);
            Grid.SetColumn(bubble, 1);
        }
        row.Children.Add(face);
        row.Children.Add(bubble);
        System.Windows.Automation.AutomationProperties.SetName(row, l.Who + ": " + l.Text);
        return row;
    }

    static FrameworkElement Composer(TaskItem it, TrayModel m) {
        Border? wrap = Ui.Res<Border>(new() { BorderThickness = new(0, 1, 0, 0), Padding = new(12, 10, 12, 10) },
            Border.BorderBrushProperty, "Z.Line");
        wrap.SetResourceReference(Border.BackgroundProperty, "Z.Surface");
        // Only the task key is captured, and the item is looked up again at send time, so a send
        // after a rebuild uses the current item and does nothing if the task is gone.
        int number = it.Key;
        Grid? grid = new();
        grid.ColumnDefinitions.Add(new());
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // The text box is keyed per task. The Enter handler and the deferred focus are set up
        // inside the factory. Focus is queued at input priority so it runs after the load pass.
        TextBox? box = Inputs.Keep("panel-chat:" + number, () => {
            TextBox? t = Tv.Field("Message everyone on this task…", true);
            Tv.EnterSends(t, text => { TaskItem? current = m.Item(number); if (current is not null) m.SendTaskChat(current, text); });
            t.Loaded += (_, _) => t.Dispatcher.BeginInvoke((Func<bool>)t.Focus, System.Windows.Threading.DispatcherPriority.Input);
            return t;
        });
        grid.Children.Add(box);
        // The send button path ignores blank or whitespace-only text. It clears the box only once
        // the task has been found, so typed text is not lost when the task is missing.
        void Go() {
            string s = box.Text;
            if (string.IsNullOrWhiteSpace(s)) return;
            TaskItem? it = m.Item(number);
            if (it is null) return;
            box.Text = "";
            m.SendTaskChat(it, s);
        }
        Button? send = Tv.Send(Go, "Send to everyone on this task", 36);
        send.Margin = new(8, 0, 0, 2);
        Grid.SetColumn(send, 1);
        grid.Children.Add(send);
        StackPanel? host = new();
        host.Children.Add(grid);
        TextBlock? hint = Ui.Text("Enter sends · Shift + Enter for a new line", 11.5, fg: "Z.Muted");
        hint.Margin = new(4, 6, 0, 0);
        host.Children.Add(hint);
        wrap.Child = host;
        return wrap;
    }

    // ───── Activity ─────
    static void ActivityTab(StackPanel body, TaskItem it, TrayModel m) {
        List<(string Text, DateTimeOffset At)> entries = [];
        // Own to-dos with local data list "added", every local activity entry, and "done" when a
        // done time exists. Everything else, including an own to-do with no local data, uses the
        // task's activity, treating null as empty.
        if (it.Own && it.Local is { } own) {
            entries.Add(("You added it", own.SentAt));
            entries.AddRange(own.Activity.Select(a => (a.Text, a.At)));
            if (own.DoneAt is { } doneAt) entries.Add(("You ticked the last step. Done", doneAt));
        } else {
            entries.AddRange((it.Task.Activity ?? []).Select(a => (Widget.OwnerTasks.Describe(a, m.OwnerFirstStart), a.At)));
        }
        // An empty list shows "Nothing yet." and stops there.
        if (entries.Count == 0) { body.Children.Add(Ui.Text("Nothing yet.", 13, fg: "Z.Muted")); return; }
        bool first = true;
        // Entries are shown newest first. Only the first, most recent entry gets the orange dot
        // and semibold text; the rest are muted and normal weight.
        foreach ((string text, DateTimeOffset at) in entries.OrderByDescending(l => l.At)) {
            Grid? line = new() { Margin = new(0, 0, 0, 12) };
            line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new());
            line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            Ellipse? dot = Ui.Dot(8, first ? "Z.Orange" : "Z.Line2");
            dot.VerticalAlignment = VerticalAlignment.Top;
            dot.Margin = new(0, 6, 10, 0);
            line.Children.Add(dot);
            TextBlock? t = Ui.Text(text, 13.5, first ? FontWeights.SemiBold : FontWeights.Normal, "Z.Ink", true);
            Grid.SetColumn(t, 1);
            line.Children.Add(t);
            // The time column shows the time relative to the model's current time.
            TextBlock? when = Ui.Text(TeamTaskEngine.Sent(at, m.Now), 11.5, fg: "Z.Muted");
            when.Margin = new(8, 2, 0, 0);
            Grid.SetColumn(when, 2);
            line.Children.Add(when);
            body.Children.Add(line);
            first = false;
        }
    }
}
