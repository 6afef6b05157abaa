/*
 * Opens a photo in a separate window sized to at most 1100 by 800, or 80 percent of the work
 * area's width and 85 percent of its height if smaller. The image sits above a bar holding the
 * name and the Open and Close buttons. Open runs the supplied callback and then closes the window;
 * Escape or a click on the image also closes it. Load returns null when decoding fails, so the
 * image draws nothing but still carries the name for automation.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Belvafen.Agent.Tray.Views;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>
/// A photo enlarged in its own window. A photo that will not decode draws nothing visible but
/// keeps its name, so a screen reader is not left with an empty window.
/// </summary>
internal sealed class PhotoViewer : Window
{
    public PhotoViewer(string path, string name, Action open)
    {
        Title = name;
        // For example, a 1280 by 720 work area gives a 1024 by 612 window.
        Width = Math.Min(1100, SystemParameters.WorkArea.Width * 0.8);
        Height = Math.Min(800, SystemParameters.WorkArea.Height * 0.85);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(20, 18, 16));
        ShowInTaskbar = true;

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var image = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(16), Source = Load(path) };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        AutomationProperties.SetName(image, name);
        grid.Children.Add(image);

        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 14) };
        bar.Children.Add(new TextBlock { Text = name, Foreground = Brushes.White, Opacity = 0.85, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 420 });
        bar.Children.Add(Tv.Btn("Open", true, () => { open(); Close(); }, "Open " + name + " in its app"));
        var closeButton = Tv.Btn("Close", false, Close, "Close the photo");
        closeButton.Margin = new Thickness(6, 0, 0, 0);
        bar.Children.Add(closeButton);
        Grid.SetRow(bar, 1);
        grid.Children.Add(bar);

        Content = grid;
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        image.MouseLeftButtonUp += (_, _) => Close();
    }

    /// <summary>Bounded decode: a phone photo is a lot of memory to hold for a picture that is
    /// about to be letterboxed into a smaller window.</summary>
    private static ImageSource? Load(string path)
    {
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open after this
            // method returns.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            img.UriSource = new Uri(path, UriKind.Absolute);
            // Only the width is bounded, so the height follows the aspect ratio. A 1920-pixel
            // screen gives 2880, which is capped at 2400, while a 1280-pixel screen gives 1920.
            img.DecodePixelWidth = (int)Math.Min(2400, SystemParameters.PrimaryScreenWidth * 1.5);
            img.EndInit();
            // Freezing makes the bitmap read-only and usable from any thread.
            img.Freeze();
            return img;
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.IO.FileFormatException or NotSupportedException or UriFormatException or ArgumentException or InvalidOperationException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }
}
