namespace Belvafen.Agent.Tray.Views;

using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Belvafen.Agent.Tray.Widget;

/// <summary>
/// The Issue sheet: what went wrong, with the widget as it was when the report opened (or a
/// picture picked instead, or none), sent with <see cref="TrayModel.SendIssue"/>.
/// </summary>
public sealed class IssuePanel : UserControl
{
    private readonly StackPanel _form;
    private readonly TextBox _text;
    private readonly Image _shot = new() { MaxHeight = 120, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
    private readonly TextBlock _shotLine;
    private readonly WrapPanel _shotActions = new() { Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBlock _error;
    private readonly StackPanel _thanks;
    /// <summary>The picture the report carries, or null.</summary>
    private byte[]? _picture;

    public TrayModel? Model { get; set; }

    public IssuePanel()
    {
        _text = new TextBox
        {
            Style = (Style)Application.Current.FindResource("Z.Input"), Tag = "What went wrong?",
            MaxLength = Core.Backend.MemberIssueRequest.MaxDescriptionLength, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80,
        };
        AutomationProperties.SetName(_text, "What went wrong");
        AutomationProperties.SetName(_shot, "Screenshot");
        _shotLine = Ui.Text("", 12, fg: "Z.Muted", wrap: true);
        _error = Ui.Text("", 12, fg: "Z.RedText", wrap: true);
        _error.Margin = new Thickness(4, 6, 0, 0);
        AutomationProperties.SetLiveSetting(_error, AutomationLiveSetting.Polite);
        var send = new Button { Content = "Send report", Style = (Style)Application.Current.FindResource("Z.Btn.Pri"), Margin = new Thickness(0, 12, 0, 0) };
        send.Click += (_, _) => Send();
        _form = new StackPanel { Children = { _text, _shot, _shotLine, _shotActions, _error, send } };
        var close = new Button { Content = "Close", Style = (Style)Application.Current.FindResource("Z.Btn.Pri"), Margin = new Thickness(0, 12, 0, 0) };
        close.Click += (_, _) => Model?.CloseSheet();
        _thanks = new StackPanel
        {
            Visibility = Visibility.Collapsed,
            Children = { Ui.Text("Thanks. Your report is on its way to the Belvafen team.", wrap: true), close },
        };
        Content = new Grid { Children = { _form, _thanks } };
    }

    public void Reset()
    {
        _text.Text = "";
        _error.Visibility = Visibility.Collapsed;
        _form.Visibility = Visibility.Visible;
        _thanks.Visibility = Visibility.Collapsed;
        ShowPicture(Model?.IssueShot);
    }

    private void ShowPicture(byte[]? picture)
    {
        _picture = picture;
        _shot.Source = picture is null ? null : Decode(picture);
        _shot.Visibility = _shot.Source is null ? Visibility.Collapsed : Visibility.Visible;
        _shotLine.Text = picture is null ? "No screenshot." : "Screenshot · " + IssueReport.Size(picture.Length);
        _shotActions.Children.Clear();
        var pick = Ui.Button(picture is null ? "Attach a screenshot…" : "Use another picture…", "Z.LinkBtn", Pick);
        pick.Margin = new Thickness(0, 0, 14, 0);
        _shotActions.Children.Add(pick);
        if (picture is not null) _shotActions.Children.Add(Ui.Button("Leave it out", "Z.LinkBtn", () => ShowPicture(null)));
    }

    private static BitmapImage? Decode(byte[] bytes)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(bytes);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception) { return null; }
    }

    private void Pick()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = IssueReport.PickFilter, Title = "Attach a screenshot" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        string name = Path.GetFileName(dialog.FileName);
        string? bad;
        byte[] bytes = [];
        try
        {
            // A file over the limit is refused before it is read whole.
            bad = new FileInfo(dialog.FileName).Length > IssueReport.MaxPickedBytes ? IssueReport.TooBig(name)
                : IssueReport.CheckPicked(bytes = File.ReadAllBytes(dialog.FileName), name);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { bad = "That file couldn’t be opened. Try another one."; }
        Fail(bad);
        if (bad is null) ShowPicture(bytes);
    }

    private void Send()
    {
        string? bad = Model?.SendIssue(_text.Text, _picture);
        Fail(bad);
        if (bad is not null || Model is null) return;
        _form.Visibility = Visibility.Collapsed;
        _thanks.Visibility = Visibility.Visible;
    }

    private void Fail(string? bad)
    {
        _error.Text = bad ?? "";
        _error.Visibility = bad is null ? Visibility.Collapsed : Visibility.Visible;
    }
}
