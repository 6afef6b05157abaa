namespace Belvafen.Agent.Tray.Views;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

/// <summary>
/// The Break and Out sheets: why the break or the end of the day, a few words, then confirm. The
/// model holds the reason and the note; built once and reset when it opens.
/// </summary>
public sealed class ReasonPanel : UserControl
{
    /// <summary>The reasons each sheet offers; "Other" asks for a few words.</summary>
    private static readonly string[] BreakReasons = ["Short break", "Lunch", "Other"];
    private static readonly string[] OutReasons = ["Done for the day", "Leaving early", "Other"];

    private readonly WrapPanel _reasons = new();
    private readonly TextBox _note;
    private readonly TextBlock _missing;
    private readonly Button _confirm;
    /// <summary>What is missing shows only once confirm was pressed.</summary>
    private bool _tried;

    public TrayModel? Model { get; set; }

    public ReasonPanel()
    {
        _note = new TextBox { Style = (Style)Application.Current.FindResource("Z.Input"), MaxLength = 280, Margin = new Thickness(0, 10, 0, 0) };
        AutomationProperties.SetName(_note, "Note");
        // The note goes to the model quietly, so typing is not redrawn under the caret.
        _note.TextChanged += (_, _) => { Model?.SetReasonNote(_note.Text); ShowMissing(); };
        _missing = Ui.Text("", 12, fg: "Z.RedText");
        _missing.Margin = new Thickness(4, 6, 0, 0);
        AutomationProperties.SetLiveSetting(_missing, AutomationLiveSetting.Polite);
        _confirm = new Button { Style = (Style)Application.Current.FindResource("Z.Btn.Pri"), Margin = new Thickness(0, 12, 0, 0) };
        _confirm.Click += (_, _) => Confirm();
        Content = new StackPanel { Children = { _reasons, _note, _missing, _confirm } };
    }

    public void Reset()
    {
        _tried = false;
        _note.Text = "";
        Render();
    }

    public void Render()
    {
        if (Model is not { } m) return;
        bool isBreak = m.Sheet == Sheet.Break;
        _reasons.Children.Clear();
        foreach (string reason in isBreak ? BreakReasons : OutReasons)
            _reasons.Children.Add(Ui.Chip(reason, m.Reason == reason, () => m.PickReason(reason)));
        _note.Tag = m.Reason == "Other" ? "A few words" : "A note (optional)";
        _confirm.Content = isBreak ? "Start break" : "End day";
        ShowMissing();
    }

    private void ShowMissing()
    {
        string? missing = _tried ? Model?.ReasonMissing : null;
        _missing.Text = missing ?? "";
        _missing.Visibility = missing is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Confirm()
    {
        if (Model is not { } m) return;
        _tried = true;
        if (m.ReasonMissing is not null) { ShowMissing(); return; }
        m.ConfirmReason();
    }
}
