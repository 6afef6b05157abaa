namespace Belvafen.Agent.Tray.Views;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

/// <summary>
/// The NewTask sheet: the form for a new to-do or an edit, kept in the model's
/// <see cref="TrayModel.Form"/> and saved with <see cref="TrayModel.SaveForm"/>. Typed fields are
/// filled from the form when the sheet opens and are not redrawn while it is open.
/// </summary>
public sealed class NewTaskPanel : UserControl
{
    private static readonly (string Due, string Label)[] Dues = [("today", "Today"), ("tomorrow", "Tomorrow"), ("later", "Later"), ("date", "Pick a day")];

    private readonly TextBox _title;
    private readonly WrapPanel _dues = new() { Margin = new Thickness(0, 10, 0, 0) };
    private readonly DatePicker _date;
    private readonly TextBox _time;
    private readonly StackPanel _steps = new() { Margin = new Thickness(0, 10, 0, 0) };
    private readonly TextBox _step;
    private readonly TextBlock _error;
    private readonly Button _save;
    /// <summary>True while the fields are filled from the form, so they don't write it back.</summary>
    private bool _filling;

    public TrayModel? Model { get; set; }

    public NewTaskPanel()
    {
        _title = Field("What needs doing?", 200);
        _title.Margin = new Thickness(0);
        _title.TextChanged += (_, _) => { if (!_filling && Model is { } m) m.SetFormQuiet(m.Form with { Title = _title.Text }); };
        _date = new DatePicker { Margin = new Thickness(0, 8, 0, 0), FontSize = 14, DisplayDateStart = DateTime.Today };
        _date.SetResourceReference(FontFamilyProperty, "Belvafen.Font");
        AutomationProperties.SetName(_date, "Day");
        _date.SelectedDateChanged += (_, _) =>
        {
            if (!_filling && Model is { } m) m.SetForm(m.Form with { Date = _date.SelectedDate is { } d ? DateOnly.FromDateTime(d) : null });
        };
        _time = Field("Time (optional), e.g. 14:30", 8);
        _time.TextChanged += (_, _) =>
        {
            if (!_filling && Model is { } m) m.SetFormQuiet(m.Form with { Time = TimeOnly.TryParse(_time.Text, out TimeOnly t) ? t : null });
        };
        _step = Field("Add a step, then Enter", 200);
        _step.KeyDown += (_, e) => { if (e.Key == Key.Return) { AddStep(); e.Handled = true; } };
        _error = Ui.Text("", 12, fg: "Z.RedText");
        _error.Margin = new Thickness(4, 6, 0, 0);
        AutomationProperties.SetLiveSetting(_error, AutomationLiveSetting.Polite);
        _save = new Button { Style = (Style)Application.Current.FindResource("Z.Btn.Pri"), Margin = new Thickness(0, 12, 0, 0) };
        _save.Click += (_, _) => Save();
        Content = new StackPanel { Children = { _title, _dues, _date, _time, _steps, _step, _error, _save } };
    }

    private static TextBox Field(string hint, int max)
    {
        var box = new TextBox { Style = (Style)Application.Current.FindResource("Z.Input"), Tag = hint, MaxLength = max, Margin = new Thickness(0, 8, 0, 0) };
        AutomationProperties.SetName(box, hint);
        return box;
    }

    public void Reset()
    {
        if (Model is not { } m) return;
        _filling = true;
        _title.Text = m.Form.Title;
        _date.SelectedDate = m.Form.Date?.ToDateTime(TimeOnly.MinValue);
        _time.Text = m.Form.Time?.ToString("HH:mm") ?? "";
        _step.Text = "";
        _filling = false;
        _error.Visibility = Visibility.Collapsed;
        Render();
    }

    public void Render()
    {
        if (Model is not { } m) return;
        NewTaskForm form = m.Form;
        _dues.Children.Clear();
        foreach (var (due, label) in Dues)
            _dues.Children.Add(Ui.Chip(label, form.Due == due, () => m.SetForm(m.Form with { Due = due })));
        _date.Visibility = form.Due == "date" ? Visibility.Visible : Visibility.Collapsed;

        _steps.Children.Clear();
        for (int i = 0; i < form.StepList.Count; i++)
        {
            int at = i;
            var row = new DockPanel();
            var remove = Tv.Icon(Tv.IcoX, () => m.SetForm(m.Form with { Steps = m.Form.StepList.Where((_, n) => n != at).ToList() }), "Remove step", glyph: 11);
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(Ui.Text("• " + form.StepList[i], 13, wrap: true).Centered());
            _steps.Children.Add(row);
        }
        _save.Content = form.EditId is null ? "Add to-do" : "Save";
    }

    private void AddStep()
    {
        if (Model is not { } m || string.IsNullOrWhiteSpace(_step.Text)) return;
        string step = _step.Text.Trim();
        _step.Text = "";
        m.SetForm(m.Form with { Steps = [.. m.Form.StepList, step] });
    }

    private void Save()
    {
        if (Model is not { } m) return;
        // A step still in its box goes with the to-do.
        AddStep();
        string? bad = _time.Text.Trim().Length > 0 && m.Form.Time is null ? "Write the time like 14:30."
            : m.SaveForm() ? null
            : string.IsNullOrWhiteSpace(m.Form.Title) ? "Give the to-do a title."
            : "Pick a day from today on.";
        _error.Text = bad ?? "";
        _error.Visibility = bad is null ? Visibility.Collapsed : Visibility.Visible;
    }
}
