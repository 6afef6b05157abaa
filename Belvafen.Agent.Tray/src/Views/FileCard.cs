using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Messages;

namespace Belvafen.Agent.Tray.Views;

/// <summary>
/// A file in a chat: the card of one sent file (open, download, save as), a run of them, an upload
/// still sending, the attachments waiting in the composer, and the paperclip that picks them.
/// </summary>
internal static class FileCard
{
    /// <summary>The icon drawn for a kind from <see cref="ChatFiles.IconKind"/>.</summary>
    public static string IconData(string kind) => kind switch
    {
        ChatFile.ImageKind => "M4 5h16v14H4zM4 16l5-5 4 4 3-3 4 4M15.5 9.5h.01",
        ChatFile.VideoKind => "M3 6h13v12H3zM16 10l5-3v10l-5-3",
        ChatFile.AudioKind => "M9 18V5l12-2v13M9 18a3 3 0 1 1-6 0 3 3 0 0 1 6 0zM21 16a3 3 0 1 1-6 0 3 3 0 0 1 6 0z",
        "archive" => "M4 4h16v16H4zM10 4v4h4V4M11 11h2M11 14h2",
        "app" => "M4 5h16v14H4zM4 9h16M8 13l2 2-2 2M12 17h4",
        _ => "M14 3H6a1 1 0 0 0-1 1v16a1 1 0 0 0 1 1h12a1 1 0 0 0 1-1V8zM14 3v5h5",
    };

    /// <summary>The paperclip beside a composer.</summary>
    public static Button AttachButton(FrameworkElement host, TrayModel m, string key)
    {
        Button button = null!;
        button = Tv.Icon(Ui.Icon.Clip, () => OpenMenu(host, m, key, button), "Attach files");
        return button;
    }

    /// <summary>Picks files for the chat; the model says which it refuses.</summary>
    public static void OpenMenu(FrameworkElement host, TrayModel m, string key, FrameworkElement anchor)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = "Attach files" };
        if (dialog.ShowDialog(Window.GetWindow(host)) == true) m.Attach(key, dialog.FileNames);
        anchor.Focus();
    }

    /// <summary>The attachments waiting to be sent with the next message, each with its remove button.</summary>
    public static FrameworkElement SendTray(FrameworkElement host, TrayModel m, string key)
    {
        var tray = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        foreach (var draft in m.Attached(key))
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(draft.Thumb is { Length: > 0 } thumb
                ? new Image { Source = Bitmap(thumb), Width = 32, Height = 32, Stretch = Stretch.UniformToFill }
                : Ui.Tile(IconData(draft.Kind), 32, "Z.OrangeTint", "Z.OrangeInk", 8, 16));
            var text = new StackPanel { Margin = new Thickness(8, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center, MaxWidth = 150 };
            text.Children.Add(Ui.Text(draft.Name, 12.5, FontWeights.SemiBold, trim: true));
            text.Children.Add(Ui.Text(ChatFiles.FormatSize(draft.Size), 11.5, fg: "Z.Muted"));
            row.Children.Add(text);
            row.Children.Add(Tv.Icon("M6 6l12 12M18 6 6 18", () => m.RemoveAttach(key, draft), "Remove " + draft.Name, glyph: 10));
            tray.Children.Add(Ui.Card(row, 10, new Thickness(6, 4, 2, 4)));
        }
        return tray;
    }

    /// <summary>A run of files sent together, one card each.</summary>
    public static FrameworkElement BatchGrid(TrayModel m, IReadOnlyList<ChatFile> files, string? sender, bool onRight)
    {
        var stack = new StackPanel();
        foreach (var file in files)
        {
            var line = Line(m, file, sender, onRight);
            line.Margin = new Thickness(0, 0, 0, 4);
            stack.Children.Add(line);
        }
        return stack;
    }

    /// <summary>
    /// One sent file: its picture or icon, name and size or download state. A click opens it
    /// (downloading first when needed); the right-click menu saves it elsewhere or shows it.
    /// </summary>
    public static FrameworkElement Line(TrayModel m, ChatFile file, string? sender, bool onRight)
    {
        var state = m.DownloadOf(file);
        var path = m.DownloadedPath(file);
        bool available = file.AvailableAt(m.Now);
        var status = !available ? "No longer available"
            : state is { Busy: true } ? $"Downloading… {state.Percent}%"
            : state is { State: FileState.Failed } ? state.Error ?? "Couldn’t download"
            : path is not null ? ChatFiles.FormatSize(file.Size) + " · Saved"
            : ChatFiles.FormatSize(file.Size);

        var content = new StackPanel();
        if (m.ThumbFor(file) is { } thumb && Bitmap(thumb) is { } picture)
            content.Children.Add(new Image { Source = picture, MaxWidth = 240, MaxHeight = 180, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 0, 6) });
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(Ui.Tile(IconData(ChatFiles.IconKind(file.Name)), 32, "Z.OrangeTint", "Z.OrangeInk", 8, 16));
        var text = new StackPanel { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, MaxWidth = 190 };
        text.Children.Add(Ui.Text(file.Name, 13, FontWeights.SemiBold, trim: true));
        text.Children.Add(Ui.Text(status, 11.5, fg: state is { State: FileState.Failed } ? "Z.RedText" : "Z.Muted", trim: true));
        row.Children.Add(text);
        content.Children.Add(row);

        var card = Tv.Bare(Ui.Card(content, 12, new Thickness(8)), () =>
        {
            if (state is { Busy: true }) m.CancelDownload(file);
            else if (available || path is not null) m.OpenMedia(file, sender, onRight);
        }, $"{file.Name}, {status}");
        card.HorizontalAlignment = onRight ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        var menu = new ContextMenu();
        void Add(string label, Action run) { var item = new MenuItem { Header = label }; item.Click += (_, _) => run(); menu.Items.Add(item); }
        if (available) Add("Save as…", () => m.Download(file, sender, onRight, saveAs: true));
        if (state is { Busy: true }) Add("Cancel download", () => m.CancelDownload(file));
        if (path is not null) Add("Show in folder", () => m.ShowInFolder(file.Id, path));
        if (menu.Items.Count > 0) card.ContextMenu = menu;
        return card;
    }

    /// <summary>An attachment still on its way: sending, or refused with retry and remove.</summary>
    public static FrameworkElement Pending(TrayModel m, OutboxReply item, bool onRight)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(Ui.Tile(IconData(ChatFiles.IconKind(item.FileName)), 32, "Z.Fill", "Z.Ink3", 8, 16));
        var text = new StackPanel { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, MaxWidth = 190 };
        text.Children.Add(Ui.Text(item.FileName ?? "file", 13, FontWeights.SemiBold, trim: true));
        text.Children.Add(Ui.Text(item.Refused ? item.Error ?? "Couldn’t send" : "Sending…", 11.5,
            fg: item.Refused ? "Z.RedText" : "Z.Muted", trim: true));
        if (item.Refused)
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            actions.Children.Add(Ui.Button("Retry", "Z.TextAction", () => m.RetryFile(item)));
            actions.Children.Add(Ui.Button("Remove", "Z.TextAction", () => m.RemoveFile(item)));
            text.Children.Add(actions);
        }
        row.Children.Add(text);
        var card = Ui.Card(row, 12, new Thickness(8));
        card.Opacity = item.Refused ? 1 : 0.75;
        card.HorizontalAlignment = onRight ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        return card;
    }

    /// <summary>A picture from bytes or a file, or null when it will not decode.</summary>
    private static BitmapSource? Bitmap(object source)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            if (source is byte[] bytes) image.StreamSource = new MemoryStream(bytes);
            else image.UriSource = new Uri((string)source, UriKind.Absolute);
            image.DecodePixelWidth = 480;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or FileFormatException or NotSupportedException or UriFormatException or ArgumentException
            or InvalidOperationException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }
}

/// <summary>The chat's wallpaper: a faint repeated drawing per pattern, or the plain background.</summary>
internal static class ChatPatternBrush
{
    public static Brush For(string pattern, double? tile = null)
    {
        string? data = pattern switch
        {
            "calm" => "M2,30 Q12,20 22,30 T42,30 M30,8 q6,-6 10,2 q-6,4 -10,-2",
            "focus" => "M20,20 m-7,0 a7,7 0 1,0 14,0 a7,7 0 1,0 -14,0 M20,20 m-2,0 a2,2 0 1,0 4,0 a2,2 0 1,0 -4,0",
            "geek" => "M14,12 L8,20 L14,28 M26,12 L32,20 L26,28 M22,10 L18,30",
            "money" => "M20,20 m-8,0 a8,8 0 1,0 16,0 a8,8 0 1,0 -16,0 M17,16 H24 M17,20 H24 M19,16 Q26,18 18,25",
            _ => null,
        };
        if (data is null) return Ui.B("Z.Bg");
        double size = tile ?? 96;
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(Ui.B("Z.Bg"), null, new RectangleGeometry(new Rect(0, 0, 44, 44))));
        drawing.Children.Add(new GeometryDrawing(null, new Pen(Ui.B("Z.LineSoft"), 1.5), Geometry.Parse(data)));
        var brush = new DrawingBrush(drawing)
        {
            TileMode = TileMode.Tile,
            Viewbox = new Rect(0, 0, 44, 44),
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, size, size),
            ViewportUnits = BrushMappingMode.Absolute,
        };
        brush.Freeze();
        return brush;
    }
}
