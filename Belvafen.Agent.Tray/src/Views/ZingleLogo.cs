using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Tray.Widget;

namespace Belvafen.Agent.Tray.Views;

/// <summary>Which mascot picture belongs to the agent's state, and loading its still.</summary>
internal static class ZingleLogo
{
    /// <summary>The animated copy when motion is on and there is one, else the still; none without a zingle.</summary>
    public static ZingleChoice Choose(ZingleStatus? zingle, bool motion, bool lightBackground)
    {
        if (zingle is null) return ZingleChoice.None;
        bool animated = motion && zingle.AnimatedFile is { Length: > 0 };
        string file = animated ? zingle.AnimatedFile! : zingle.StillFile;
        return new ZingleChoice($"{zingle.Id}|{file}|{animated}|{lightBackground}", animated, file, zingle.Alt);
    }

    /// <summary>The still picture, or null when it cannot be read.</summary>
    public static ImageSource? LoadStill(string path)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path, UriKind.Absolute);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or FileFormatException or UnauthorizedAccessException or NotSupportedException or UriFormatException or ArgumentException)
        {
            return null;
        }
    }
}

/// <summary>One whole frame of an animation and how long it stays.</summary>
internal sealed record GifFrame(ImageSource Image, TimeSpan Delay);

/// <summary>Turns a GIF into whole frames, each drawn over the one before.</summary>
internal static class GifFrames
{
    public static IReadOnlyList<GifFrame> Decode(byte[] gif)
    {
        var frames = new List<GifFrame>();
        try
        {
            var decoder = new GifBitmapDecoder(new MemoryStream(gif), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            int width = decoder.Frames[0].PixelWidth, height = decoder.Frames[0].PixelHeight;
            BitmapSource? canvas = null;
            foreach (var frame in decoder.Frames)
            {
                var meta = frame.Metadata as BitmapMetadata;
                var visual = new DrawingVisual();
                using (var dc = visual.RenderOpen())
                {
                    if (canvas is not null) dc.DrawImage(canvas, new Rect(0, 0, width, height));
                    dc.DrawImage(frame, new Rect(Meta(meta, "/imgdesc/Left"), Meta(meta, "/imgdesc/Top"), frame.PixelWidth, frame.PixelHeight));
                }
                var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                bitmap.Freeze();
                // A delay under 20 ms is taken as the usual 100 ms, as browsers do.
                int delay = Meta(meta, "/grctlext/Delay") * 10;
                frames.Add(new GifFrame(bitmap, TimeSpan.FromMilliseconds(delay < 20 ? 100 : delay)));
                // Disposal 2 clears the frame back to nothing before the next one is drawn.
                canvas = Meta(meta, "/grctlext/Disposal") == 2 ? null : bitmap;
            }
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException or InvalidOperationException)
        {
            // An unreadable GIF gives no frames, and the caller shows the still.
        }
        return frames;
    }

    static int Meta(BitmapMetadata? meta, string query) =>
        meta?.ContainsQuery(query) == true && meta.GetQuery(query) is { } v ? Convert.ToInt32(v) : 0;
}
