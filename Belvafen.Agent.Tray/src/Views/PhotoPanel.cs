namespace Belvafen.Agent.Tray.Views;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Belvafen.Agent.Tray.Widget;

/// <summary>
/// The Photo sheet: pick an avatar, or a photo that <see cref="PictureCompress"/> crops to a small
/// square and that is sent only after "Use this", or remove the picture. Drawn from the model.
/// </summary>
public sealed class PhotoPanel : UserControl
{
    private readonly StackPanel _body = new();

    public TrayModel? Model { get; set; }

    public PhotoPanel() => Content = _body;

    public void Render()
    {
        if (Model is not { } m) return;
        _body.Children.Clear();
        _body.IsEnabled = !m.PictureBusy;

        if (m.PhotoDraft is { } draft)
        {
            // The cropped photo as the admin would see it; nothing has left this PC yet.
            var preview = Ui.Avatar(new PictureView("photo", Jpeg: draft.Jpeg), "", 96);
            preview.HorizontalAlignment = HorizontalAlignment.Center;
            _body.Children.Add(preview);
            var size = Ui.Text($"{draft.Width}×{draft.Height} · {PictureCompress.Bytes(draft.Jpeg.Length)}", 12, fg: "Z.Muted");
            size.HorizontalAlignment = HorizontalAlignment.Center;
            size.Margin = new Thickness(0, 6, 0, 0);
            _body.Children.Add(size);
            _body.Children.Add(Row(Tv.Btn("Use this", true, () => _ = m.UsePhotoAsync()), Tv.Btn("Cancel", false, m.DiscardPhoto)));
        }
        else
        {
            var avatars = new WrapPanel();
            foreach (LibraryAvatar avatar in AvatarLibrary.All)
            {
                string key = avatar.Key;
                var pick = Tv.Bare(Ui.Art(avatar, 44), () => _ = m.PickAvatarAsync(key), avatar.Label + " avatar", avatar.Label);
                pick.Margin = new Thickness(0, 0, 8, 8);
                avatars.Children.Add(pick);
            }
            _body.Children.Add(avatars);
            var row = Row(Tv.Btn("Choose a photo…", false, ChoosePhoto));
            if (m.MyPicture.HasPicture) row.Children.Add(Tv.Btn("Remove picture", false, () => _ = m.RemovePictureAsync()));
            _body.Children.Add(row);
        }

        // The agent's answer: an error in red, otherwise what happened.
        if ((m.PhotoError ?? m.PhotoStatus) is { } note)
        {
            var line = Ui.Text(note, 12, fg: m.PhotoError is null ? "Z.Muted" : "Z.RedText", wrap: true);
            line.Margin = new Thickness(4, 8, 0, 0);
            AutomationProperties.SetLiveSetting(line, AutomationLiveSetting.Polite);
            _body.Children.Add(line);
        }
    }

    private static WrapPanel Row(params Button[] buttons)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        foreach (Button b in buttons)
        {
            b.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(b);
        }
        return row;
    }

    private void ChoosePhoto()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = PictureCompress.DialogFilter, Title = "Choose a photo" };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) Model?.PreparePhoto(dialog.FileName);
    }
}
