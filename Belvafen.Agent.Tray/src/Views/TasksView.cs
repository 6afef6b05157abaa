/*
 * Renders the tray's task list from a TrayModel: a row of filter chips with counts, then a header
 * and task cards for each section, plus an empty-state message. Render pulls everything from Model
 * and does nothing while Model is null, so it must be called after Model is set and again whenever
 * the model changes. Search, chip and add actions only call into the model; the view shows their
 * effect on the next Render.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Belvafen.Agent.Tray.Views;

public partial class TasksView : UserControl
{
    /// <summary>
    /// Signature of the content last built. Every real signature contains separators, so the first
    /// Render always builds.
    /// </summary>
    private string _shown = "";

    public TasksView() => InitializeComponent();
    public TrayModel? Model { get; set; }
    /// <summary>Room under the last card for the snack bar, so it never hides a card.</summary>
    public void SetSnackLift(double snackHeight) => Rows.Margin = new Thickness(0, 0, 0, snackHeight);

    public void Render()
    {
        var m = Model;
        if (m is null) return;
        // Skipped while the box has keyboard focus, so a model echo never overwrites text the user
        // is still typing.
        if (Search.Text != m.TaskQuery && !Search.IsKeyboardFocused) Search.Text = m.TaskQuery;

        var sections = m.TaskSections;
        var chips = new[] { (TaskChip.All, m.ChipCount(TaskChip.All)), (TaskChip.Today, m.ChipCount(TaskChip.Today)),
                            (TaskChip.Upcoming, m.ChipCount(TaskChip.Upcoming)), (TaskChip.Done, m.ChipCount(TaskChip.Done)) }.ToList();
        // Rebuilds only when something visible changes: chip counts, selected chip, query, clock,
        // owner name, chat version, or any task's JSON, group or chat summary. Because Now is cut
        // to minutes, time alone forces at most one rebuild per minute.
        var signature = string.Join("|", chips.Select(c => c.Item2)) + $"|{m.Chip}|{m.TaskQuery}|{m.Now:yyyyMMddHHmm}|{m.OwnerFirst}|{m.Status?.ChatVersion}"
            + string.Join("#", sections.Select(s => s.Item1 + ":" + string.Join(",", s.Item3.Select(i =>
                System.Text.Json.JsonSerializer.Serialize(i.Task) + i.Ctx.GroupName + m.TaskChatSummary(i)))));
        if (signature == _shown) return;
        _shown = signature;

        Chips.Children.Clear();
        foreach (var (chip, count) in chips)
        {
            var label = chip switch { TaskChip.Today => "Today", TaskChip.Upcoming => "Upcoming", TaskChip.Done => "Done", _ => "All" };
            Chips.Children.Add(Tv.Chip(label, count, m.Chip == chip, () => m.SetChip(chip)));
        }

        Rows.Children.Clear();
        // Each section becomes a header showing its label, badge and item count, followed by its
        // cards in order.
        foreach (var (label, badge, items) in sections)
        {
            var header = new WrapPanel { Margin = new Thickness(4, 12, 4, 4), MinHeight = 18 };
            var title = Ui.Text(label, 13, FontWeights.SemiBold, "Z.Ink");
            title.Margin = new Thickness(0, 0, 6, 0);
            header.Children.Add(title);
            var badgeText = Ui.Text(badge, 12, null, "Z.Muted");
            badgeText.Margin = new Thickness(0, 1, 6, 0);
            header.Children.Add(badgeText);
            var countText = Ui.Text(items.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), 12, null, "Z.Faint");
            countText.Margin = new Thickness(0, 1, 0, 0);
            header.Children.Add(countText);
            Rows.Children.Add(header);

            foreach (var item in items)
            {
                var card = TaskCardV2.Build(item, m, false);
                card.Margin = new Thickness(0, 4, 0, 4);
                Rows.Children.Add(card);
            }
        }

        Empty.Visibility = sections.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // An active query takes priority over the Done chip. For example, searching "x" on Done
        // shows No tasks match “x”.
        EmptyTitle.Text = m.TaskQuery.Trim() is { Length: > 0 } q ? $"No tasks match “{q}”" :
                          m.Chip == TaskChip.Done ? "Nothing approved yet" : "All clear";
        EmptyText.Text = m.TaskQuery.Trim().Length > 0 ? "Try another word, or clear the search." :
                         m.Chip == TaskChip.Done ? $"Tasks {m.OwnerFirst} approves show up here." : "Nothing needs you right now.";
    }

    private void OnSearch(object sender, TextChangedEventArgs e) => Model?.SetTaskQuery(Search.Text);
    private void OnAdd(object sender, RoutedEventArgs e) => Model?.OpenNewTask(null);

    private void OnChipWheel(object sender, MouseWheelEventArgs e)
    {
        if (ChipScroll.ScrollableWidth <= 0) return;
        // Turns the vertical wheel into horizontal scrolling: one notch with Delta -120 moves the
        // offset 40 to the right. Handled keeps the outer list from scrolling too.
        ChipScroll.ScrollToHorizontalOffset(ChipScroll.HorizontalOffset - (e.Delta / 3.0));
        e.Handled = true;
    }
}
