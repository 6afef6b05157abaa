/*
 * Draws the home screen from a TrayModel, and does nothing until one is set. Render runs top to
 * bottom: the update card, the notes, the leave list, the needs list, the day controls and the
 * timeline, with empty-state cards shown or hidden to match. RenderDay updates its status line on
 * every call but rebuilds its buttons only when a key built from the day state and the menu flag
 * changes; _dayShown holds that key between calls. RenderTimeline is static and fills whatever
 * panel it is given.
 */
namespace Belvafen.Agent.Tray.Views;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Belvafen.Agent.Tray.Widget;

/// <summary>
/// Home: the one screen people land on. An update banner on top, then notes, leave, what needs
/// you, the day if logging is on, and a friendly reminder when nothing is recorded.
/// </summary>
public partial class HomeView : UserControl
{
    public TrayModel? Model { get; set; }

    private readonly UpdateCard Update = new UpdateCard { Margin = new Thickness(0, 0, 0, 12) };
    /// <summary>What the day buttons were last built for.</summary>
    private string _dayShown = "";

    public HomeView()
    {
        InitializeComponent();
        // UpdateHost exists only after InitializeComponent, so the card is placed here and then
        // gets the model on each Render.
        UpdateHost.Content = Update;
    }

    /// <summary>
    /// Both calls are skipped when no model is set; the tab changes before the privacy page is
    /// opened.
    /// </summary>
    private void OnReview(object sender, RoutedEventArgs e) { Model?.Go(Tab.Me); Model?.Open(Push.Privacy); }

    private void OnMyTime(object sender, RoutedEventArgs e) => Model?.Open(Push.Time);

    public void Render()
    {
        // With no model the screen keeps whatever it last showed.
        if (Model is not { } m) return;

        Update.Model = m;
        Update.Render();

        DeclinedNote.Visibility = m.Consent == Belvafen.Agent.Core.Work.ConsentState.Declined ? Visibility.Visible : Visibility.Collapsed;
        BreakNoteText.Text = m.BreakNote ?? "";
        // Only null hides a note card; an empty string still shows the card with blank text.
        BreakNoteCard.Visibility = m.BreakNote == null ? Visibility.Collapsed : Visibility.Visible;
        TodayNoteText.Text = m.TodayNote ?? "";
        TodayNoteCard.Visibility = m.TodayNote == null ? Visibility.Collapsed : Visibility.Visible;

        RenderLeave(m);

        // Needs you: tiles are tinted by what's asking.
        NeedsList.Children.Clear();
        // Each entry carries a tile kind that picks the colours, a title and detail for the row,
        // and an optional action passed to the row.
        IReadOnlyList<(string Tile, string Title, string Detail, Action? Go)> needs = m.NeedsYou;
        foreach (var (tile, title, detail, go) in needs)
        {
            // Any tile kind other than "task" or "chat" gets the third glyph and colours.
            var (glyph, back, ink) = tile switch
            {
                "task" => ("M4 5a1 1 0 0 1 1-1h14a1 1 0 0 1 1 1v14a1 1 0 0 1-1 1H5a1 1 0 0 1-1-1zM8.5 12.5l2.5 2.5 4.5-5", "Z.OrangeTint", "Z.Orange"),
                "chat" => ("M21 12a8 8 0 0 1-11.6 7.1L4 20l1-4.6A8 8 0 1 1 21 12z", "Z.InfoTint", "Z.Info"),
                _ => ("M12 7v5l3 2M12 3a9 9 0 1 0 0 18 9 9 0 0 0 0-18z", "Z.SoonTint", "Z.StDoing"),
            };
            NeedsList.Children.Add(Ui.ListRow(
                Ui.Tile(glyph, 34, back, ink, radius: 10, iconSize: 16),
                title, detail, go, "›"));
        }
        Ui.EndList(NeedsList);
        // The badge is blank rather than "0" when nothing is waiting, and the NoNeeds card takes
        // its place.
        NeedsCount.Text = needs.Count > 0 ? needs.Count.ToString() : "";
        NoNeeds.Visibility = needs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // RenderDay still runs when the card is hidden, so the day buttons and their cache key
        // stay current.
        TodayCard.Visibility = m.WorkHoursOn ? Visibility.Visible : Visibility.Collapsed;
        RenderDay(m);
        RenderTimeline(Timeline, m.Timeline);

        NoTimeline.Visibility = m.Timeline.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Shown only when both work hours and chat are off.
        ProtectedCard.Visibility = !m.WorkHoursOn && !m.ChatOn ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The day's state and its buttons: Start day, Take a break or End break, and End day in the
    /// work menu.
    /// </summary>
    internal void RenderDay(TrayModel m)
    {
        WorkTimerState t = m.Timer;
        // The status text is rewritten on every call, so the running time advances even when the
        // buttons below are reused.
        DayLine.Text = t.State switch
        {
            WorkState.Working => "Working · " + DayLog.HoursMinutes(m.Running),
            WorkState.OnBreak => $"On a break · {t.BreakReason ?? "Break"} · {DayLog.HoursMinutes(m.Running)}",
            WorkState.Ended => "Day ended · " + DayLog.HoursMinutes(m.Worked) + " worked",
            WorkState.Moved => "Your day moved to " + t.MovedTo,
            _ => "Not started yet",
        };
        // Rebuilt only when what they offer changes, not on every tick, so no click is lost to a
        // redraw.
        string shown = t.State + ":" + m.WorkMenuOpen;
        // Example: two calls while working with the menu closed both give "Working:False", so the
        // second returns here; opening the menu gives "Working:True" and rebuilds.
        if (shown == _dayShown) return;
        _dayShown = shown;
        DayButtons.Children.Clear();
        WorkMenu.Children.Clear();
        // When the day can start, only the start button is offered, and its label depends on
        // whether the day ended, moved or never began.
        if (t.CanStart)
            DayButtons.Children.Add(Tv.Btn(t.State switch { WorkState.Ended => "Start again", WorkState.Moved => "Start day here", _ => "Start day" }, true, m.StartDay));
        else
        {
            // During a break the main button ends the break; otherwise it asks for one.
            var main = t.State == WorkState.OnBreak ? Tv.Btn("End break", true, m.EndBreak) : Tv.Btn("Take a break", true, m.AskBreak);
            main.Margin = new Thickness(0, 0, 8, 0);
            DayButtons.Children.Add(main);
            // The More icon flips the menu flag on the model and is tinted while the menu is open;
            // the flag is part of the cache key, so the next RenderDay rebuilds the buttons.
            DayButtons.Children.Add(Tv.Icon(Tv.IcoMore, () => m.SetWorkMenu(!m.WorkMenuOpen), "More", m.WorkMenuOpen ? "Z.Fill" : "Transparent", 18, "Z.Ink2", 3));
            WorkMenu.Children.Add(Ui.Button("End day", "Z.MenuRow", m.AskOut));
        }
        // The End day row exists only in the branch above, so the menu is shown only when it is
        // open and the day cannot be started.
        WorkMenu.Visibility = m.WorkMenuOpen && !t.CanStart ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnAskLeave(object sender, RoutedEventArgs e) => Model?.OpenLeave();

    /// <summary>The employee's requests, each with what the owner answered.</summary>
    private void RenderLeave(TrayModel m)
    {
        LeaveCard.Visibility = m.LeaveOn ? Visibility.Visible : Visibility.Collapsed;
        // With leave off, the list is left as it was and only the card is hidden.
        if (!m.LeaveOn) return;

        LeaveList.Children.Clear();
        IReadOnlyList<LeaveRow> rows = m.LeaveRows;
        foreach (LeaveRow row in rows)
        {
            var grid = new Grid { Margin = new Thickness(0, 5, 0, 5) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(Ui.Text(row.Label, 13, FontWeights.SemiBold, "Z.Ink"));
            if (row.Note.Length > 0) text.Children.Add(Ui.Text(row.Note, 12, fg: "Z.Muted", italic: true));
            grid.Children.Add(text);

            // Any status not listed here gets neutral colours.
            var (back, ink) = row.Status switch
            {
                "Approved" => ("Z.OkTint", "Z.Ok"),
                "Declined" => ("Z.RedTint", "Z.RedInk"),
                "Waiting" => ("Z.WarnTint", "Z.WarnInk"),
                _ => ("Z.Fill", "Z.Muted"),
            };
            var pill = Ui.Pill(row.Status, back, ink, 12, FontWeights.SemiBold);
            pill.VerticalAlignment = VerticalAlignment.Center;
            pill.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(pill, 1);
            grid.Children.Add(pill);

            // Screen readers hear the row as one phrase, for example "label: Approved".
            System.Windows.Automation.AutomationProperties.SetName(grid, row.Label + ": " + row.Status);
            LeaveList.Children.Add(grid);
        }

        NoLeave.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Today so far, one row per event.</summary>
    internal static void RenderTimeline(Panel panel, IReadOnlyList<Widget.TimelineEvent> events)
    {
        // The panel is cleared first, so each call shows exactly the given events.
        panel.Children.Clear();
        foreach (Widget.TimelineEvent e in events)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            var time = Ui.Text(e.Time, 12, fg: "Z.Muted");
            // FindResource throws if the application defines no "Z.Mono" resource; the fixed width
            // keeps labels lined up across rows.
            time.FontFamily = (FontFamily)Application.Current.FindResource("Z.Mono");
            time.Width = 62;
            time.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(time);

            // Breaks get the warning colour, Out gets the muted one, and every other kind gets the
            // ok colour.
            var dot = Ui.Dot(8, e.Kind switch
            {
                Widget.TimelineKind.Break => "Z.Warn",
                Widget.TimelineKind.Out => "Z.Muted",
                _ => "Z.Ok",
            });
            dot.Margin = new Thickness(10, 0, 10, 0);
            row.Children.Add(dot);

            var label = Ui.Text(e.Label, 12.5, fg: "Z.Ink");
            label.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(label);
            panel.Children.Add(row);
        }
    }
}
