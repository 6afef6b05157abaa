/*
 * A form for asking for leave, with a date picker, full-day and half-day chips, an optional note,
 * an error line and a send button. The controls are built once in the constructor. Reset restores
 * the defaults and calls Render, which rebuilds only the chips and the send label. Changing the
 * date runs LeaveDays.Check right away. Send passes the day, the half flag and the note to the
 * model's AskLeave and shows any message it returns.
 */
namespace Belvafen.Agent.Tray.Views;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Belvafen.Agent.Core.Work;

/// <summary>
/// Ask for leave: a day and how much. The owner gets asked.
///
/// Built once and reset when it opens, so a half-typed note isn't lost to a re-render.
/// </summary>
public sealed class LeavePanel : UserControl
{
    private readonly DatePicker _date;
    private readonly WrapPanel _length;
    private readonly TextBox _note;
    private readonly TextBlock _error;
    private readonly Button _send;

    public TrayModel? Model { get; set; }

    /// <summary>
    /// False means a full day; the chips read this flag and set it.
    /// </summary>
    private bool _half;

    public LeavePanel()
    {
        _date = new DatePicker { Margin = new Thickness(0, 4, 0, 0), FontSize = 14};
        _length = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        _date.SetResourceReference(FontFamilyProperty, "Belvafen.Font");
        AutomationProperties.SetName(_date, "Day");
        // This also fires when Reset sets a new date, so the default date is checked as soon as
        // the panel opens.
        _date.SelectedDateChanged += (_, _) => Check();

        _note = new TextBox
        {
            Style = (Style)Application.Current.FindResource("Z.Input"),
            Tag = "A note for your admin (optional)",
            MaxLength = 280,
            Margin = new Thickness(0, 10, 0, 0),
        };
        AutomationProperties.SetName(_note, "Note (optional)");

        _error = Ui.Text("", 12, fg: "Z.RedText");
        _error.Margin = new Thickness(4, 6, 0, 0);
        _error.Visibility = Visibility.Collapsed;
        // A polite live region, so screen readers read out new error text without moving focus.
        AutomationProperties.SetLiveSetting(_error, AutomationLiveSetting.Polite);

        _send = new Button { Style = (Style)Application.Current.FindResource("Z.Btn.Pri"), Margin = new Thickness(0, 12, 0, 0) };
        _send.Click += (_, _) => Send();

        Content = new StackPanel
        {
            Children =
            {
                Ui.Text("Day", 12.5, FontWeights.SemiBold, "Z.Ink2"), _date,
                _length,
                _note,
                _error,
                _send,
            },
        };
    }

    public void Reset()
    {
        // The picker starts LeaveDays.DaysBack days before today; if that were 7, the earliest day
        // offered would be a week ago.
        _date.DisplayDateStart = DateTime.Today.AddDays(-LeaveDays.DaysBack);
        // The default is tomorrow, and setting it runs Check through the handler above.
        _date.SelectedDate = DateTime.Today.AddDays(1);
        _half = false;
        _note.Text = "";
        _error.Visibility = Visibility.Collapsed;
        // Render comes after _half is cleared, so the Full day chip shows as selected.
        Render();
    }

    public void Render()
    {
        _length.Children.Clear();
        (string Label, bool Half)[] sizes = [("Full day", false), ("Half day", true)];
        foreach (var (label, half) in sizes)
        {
            // Each lambda captures its own loop value, so a click sets _half to that chip's choice
            // and redraws both chips.
            var chip = Ui.Chip(label, _half == half, () => { _half = half; Render(); });
            chip.Margin = new Thickness(0, 0, 6, 0);
            _length.Children.Add(chip);
        }

        // The label falls back to "your admin" when there is no model or no owner first name.
        _send.Content = "Send to " + (Model?.OwnerFirst ?? "your admin");
    }

    /// <summary>
    /// Null when no date is picked; the time of day is dropped.
    /// </summary>
    private DateOnly? Day => _date.SelectedDate is { } d ? DateOnly.FromDateTime(d) : null;

    private void Check()
    {
        // A null result means the day is valid; any other result is shown as the error text.
        string? bad = LeaveDays.Check(Day, DateOnly.FromDateTime(DateTime.Today));
        _error.Text = bad ?? "";
        _error.Visibility = bad == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Send()
    {
        // With no model the result is null, so nothing is shown.
        string? bad = Model?.AskLeave(Day, _half, _note.Text);
        if (bad != null)
        {
            _error.Text = bad;
            _error.Visibility = Visibility.Visible;
        }
    }
}
