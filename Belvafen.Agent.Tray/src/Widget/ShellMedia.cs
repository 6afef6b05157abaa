using System.Windows.Media.Imaging;
using Belvafen.Agent.Core.Chat;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>
/// Describes a picked file with WIC: a picture's pixel size and a small JPEG thumbnail. Other files,
/// and pictures that will not decode, are described as nothing. Runs on an STA thread.
/// </summary>
public sealed class ShellMedia : IShellMedia
{
    private const int ThumbWidth = 320;

    public MediaInfo Describe(string path)
    {
        if (ChatFiles.KindOf(path) != "image") return new MediaInfo();
        try
        {
            var frame = BitmapDecoder.Create(new Uri(path, UriKind.Absolute), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            var thumb = new BitmapImage();
            thumb.BeginInit();
            thumb.CacheOption = BitmapCacheOption.OnLoad;
            thumb.UriSource = new Uri(path, UriKind.Absolute);
            thumb.DecodePixelWidth = Math.Min(ThumbWidth, frame.PixelWidth);
            thumb.EndInit();
            var jpeg = new JpegBitmapEncoder { QualityLevel = 75, Frames = { BitmapFrame.Create(thumb) } };
            using var stream = new MemoryStream();
            jpeg.Save(stream);
            return new MediaInfo(stream.ToArray(), frame.PixelWidth, frame.PixelHeight);
        }
        catch (Exception ex) when (ex is IOException or FileFormatException or NotSupportedException or UriFormatException or ArgumentException
            or InvalidOperationException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            return new MediaInfo();
        }
    }
}
