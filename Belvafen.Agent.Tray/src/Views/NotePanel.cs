namespace Belvafen.Agent.Tray.Views;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

/// <summary>The Note sheet: a note on the selected task, saved through the model.</summary>
public sealed class NotePanel : UserControl
{
    private readonly TextBlock _task;
    private readonly TextBox _text;
    private readonly TextBlock _error;

    public TrayModel? Model { get; set; }

    public NotePanel()
    {
        _task = Ui.Text("", 13, FontWeights.SemiBold, wrap: true);
        _text = new TextBox
        {
            Style = (Style)Application.Current.FindResource("Z.Input"), Tag = "What should be noted?",
            MaxLength = 2000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80, Margin = new Thickness(0, 10, 0, 0),
        };
        AutomationProperties.SetName(_text, "Note");
        _error = Ui.Text("Write the note first.", 12, fg: "Z.RedText");
        _error.Margin = new Thickness(4, 6, 0, 0);
        AutomationProperties.SetLiveSetting(_error, AutomationLiveSetting.Polite);
        var save = new Button { Content = "Save note", Style = (Style)Application.Current.FindResource("Z.Btn.Pri"), Margin = new Thickness(0, 12, 0, 0) };
        save.Click += (_, _) => Save();
        Content = new StackPanel { Children = { _task, _text, _error, save } };
    }

    public void Reset()
    {
        _text.Text = "";
        _error.Visibility = Visibility.Collapsed;
        Render();
    }

    public void Render() => _task.Text = Model?.Selected?.Title ?? "";

    private void Save()
    {
        // The model ignores a blank note; the sheet says why nothing happened.
        _error.Visibility = string.IsNullOrWhiteSpace(_text.Text) ? Visibility.Visible : Visibility.Collapsed;
        Model?.SaveNote(_text.Text);
    }
}
