namespace Belvafen.Agent.Tray.Views;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

/// <summary>
/// The Ask and Cant sheets on the selected task: a reason, a few words, sent to the admin. The
/// model keeps the task and the reason; the note is reset when the sheet opens or switches.
/// </summary>
public sealed class AskPanel : UserControl
{
    private static readonly string[] AskReasons = ["Not sure what to do", "Need more time", "Waiting on something"];
    private static readonly string[] CantReasons = ["No time", "Missing what I need", "Not mine to do"];

    private readonly TextBlock _task;
    private readonly WrapPanel _reasons = new() { Margin = new Thickness(0, 10, 0, 0) };
    private readonly TextBox _note;
    private readonly TextBlock _error;
    private readonly Button _send;
    private readonly Button _switch;

    public TrayModel? Model { get; set; }

    public AskPanel()
    {
        _task = Ui.Text("", 13, FontWeights.SemiBold, wrap: true);
        _note = new TextBox
        {
            Style = (Style)Application.Current.FindResource("Z.Input"), Tag = "A few words (optional)",
            MaxLength = 1000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60, Margin = new Thickness(0, 10, 0, 0),
        };
        AutomationProperties.SetName(_note, "Note");
        _error = Ui.Text("", 12, fg: "Z.RedText");
        _error.Margin = new Thickness(4, 6, 0, 0);
        AutomationProperties.SetLiveSetting(_error, AutomationLiveSetting.Polite);
        _send = new Button { Style = (Style)Application.Current.FindResource("Z.Btn.Pri"), Margin = new Thickness(0, 12, 0, 0) };
        _send.Click += (_, _) => Send();
        _switch = new Button { Style = (Style)Application.Current.FindResource("Z.LinkBtn"), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        _switch.Click += (_, _) => { if (Model?.Sheet == Sheet.Ask) Model.ToCant(); else Model?.BackToAsk(); };
        Content = new StackPanel { Children = { _task, _reasons, _note, _error, _send, _switch } };
    }

    public void Reset()
    {
        _note.Text = "";
        _error.Visibility = Visibility.Collapsed;
        Render();
    }

    public void Render()
    {
        if (Model is not { } m) return;
        bool ask = m.Sheet == Sheet.Ask;
        _task.Text = m.Selected?.Title ?? "";
        _reasons.Children.Clear();
        // Picking the reason again clears it, in the model.
        foreach (string reason in ask ? AskReasons : CantReasons)
            _reasons.Children.Add(Ui.Chip(reason, m.TaskReason == reason, () => m.PickTaskReason(reason)));
        _send.Content = "Send to " + m.OwnerFirst;
        _switch.Content = ask ? "I can’t do it at all" : "Back to asking";
    }

    private void Send()
    {
        if (Model is not { } m) return;
        // Something must go: a reason, or a few words.
        if (m.TaskReason.Length == 0 && string.IsNullOrWhiteSpace(_note.Text))
        {
            _error.Text = "Pick a reason or add a few words.";
            _error.Visibility = Visibility.Visible;
            return;
        }
        if (m.Sheet == Sheet.Ask) m.SendAsk(_note.Text);
        else m.SendCant(_note.Text);
    }
}
