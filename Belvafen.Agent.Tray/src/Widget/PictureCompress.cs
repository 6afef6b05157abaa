using System.Windows.Media.Imaging;

namespace Belvafen.Agent.Tray.Widget;

/// One profile picture, already shaped for the card avatar’s long side.
public sealed record CompressedPhoto(byte[] Jpeg, int Quality, long SourceBytes, int Width, int Height);

/// Photos that can't be used are rejected with a sentence, never a dialog.
public sealed class PhotoRejectedException(string message, Exception? inner = null)
    : Exception(message, inner);

/// <summary>
/// Turns any picture into the one shape the account row is willing to
/// carry: a 256x256 JPEG, EXIF-rotated and centre-cropped square, under
/// about 60 KB, canvas transparency flattened onto white and animation
/// collapsed to its first frame.
/// </summary>
public static class PictureCompress
{
    public const int Size = 256;
    public const long MaxSourceBytes = 10L * 1024 * 1024;
    public const int TargetBytes = 60 * 1024;

    public static readonly int[] Qualities = [82, 70, 55];
    public static readonly string[] Extensions =
        [".jpg", ".jpeg", ".png", ".bmp", ".gif"];

    public const string DialogFilter =
        "Photos (*.jpg;*.jpeg;*.png;*.bmp;*.gif)|*.jpg;*.jpeg;*.png;*.bmp;*.gif";

    // Anything whose short side exceeds this is decoded already scaled down.
    private const int DecodeAbove = 768;
    // Side decoded at when prescaling: still above the 256 target, so the
    // final scale-down keeps real work to do.
    private const int DecodeTo = 512;
    // No usable photo is this large; rejecting bounds the decode and the
    // pixel buffers.
    private const int MaxSide = 20_000;

    public static CompressedPhoto FromFile(string path)
    {
        // The extension check is case-insensitive and happens before any disk access, so a wrong
        // type is reported even for a missing file.
        if (!Extensions.Contains(System
                .IO.Path.GetExtension(path).ToLowerInvariant()))
        {
            throw new PhotoRejectedException(
                "That file isn’t a JPG, PNG, BMP or GIF photo. Try another one.");
        }

        var info = new System.IO.FileInfo(path);
        if (!info.Exists || info.Length == 0)
        {
            throw new PhotoRejectedException(
                "That photo couldn’t be opened. Try another one.");
        }

        // The stat guard is cheap. The reported size can lie (broken
        // network shares), so the real bound is checked again on the bytes
        // actually read below.
        if (info.Length > MaxSourceBytes)
        {
            throw new PhotoRejectedException(
                "That photo is over 10 MB. Pick a smaller one.");
        }

        return FromBytes(System.IO.File.ReadAllBytes(path));
    }

    /// <summary>
    /// targetBytes only picks the quality; the 10 MB source limit and the 150 KB output ceiling
    /// stay fixed.
    /// </summary>
    public static CompressedPhoto FromBytes(byte[] source, int targetBytes = TargetBytes)
    {
        if (source.Length > MaxSourceBytes)
        {
            throw new PhotoRejectedException(
                "That photo is over 10 MB. Pick a smaller one.");
        }

        try
        {
            // Header and decode failures thrown here are mapped to the generic "couldn't be
            // opened" sentence by the filter below.
            var square = Square256(source);
            byte[]? jpeg = null;
            var quality = 0;
            // Qualities run from highest to lowest and stop at the first encoding that fits the
            // target; if none fits, the quality-55 output is kept.
            foreach (var candidate in Qualities)
            {
                jpeg = Encode(square, candidate);
                quality = candidate;
                if (jpeg.Length <= targetBytes)
                {
                    break;
                }
            }

            // The 150 KB ceiling applies to whatever the last quality produced, so a result
            // between the 60 KB target and 150 KB is still accepted.
            if (jpeg!.Length > 150 * 1024)
            {
                // 60 KB is reachable; only a degenerate codec output gets
                // here, and crossing the 150 KB hard limit is not okay.
                throw new PhotoRejectedException(
                    "That photo couldn’t be made small enough. Try another one.");
            }

            return new CompressedPhoto(
                jpeg, quality, source.LongLength, square.PixelWidth, square.PixelHeight);
        }
        catch (Exception e) when (e is NotSupportedException or System.IO.FileFormatException
                                     or ArgumentException or InvalidOperationException
                                     or OverflowException or System.IO.IOException
                                     or System.Runtime.InteropServices.COMException)
        {
            // An unrecognised or truncated header reads here, not as a
            // stat failure; say the same sentence either way.
            throw new PhotoRejectedException(
                "That photo couldn’t be opened. Try another one.", e);
        }
    }

    // ————— the pipeline: header read, optional scaled decode, crop, flatten.

    private static BitmapSource Square256(byte[] source)
    {
        // The first frame gives the size and the orientation tag.
        var first = BitmapDecoder.Create(
            new System.IO.MemoryStream(source),
            BitmapCreateOptions.IgnoreColorProfile,
            BitmapCacheOption.None).Frames[0];

        var width = first.PixelWidth;
        var height = first.PixelHeight;
        if (width < 1 || height < 1 || width > MaxSide || height > MaxSide)
        {
            throw new PhotoRejectedException(
                "That photo’s size can’t be used. Try another one.");
        }

        var orientation = Orientation(first);

        BitmapSource image = first;
        // The decision uses the pre-orientation size, which is safe because rotation only swaps
        // axes and the minimum side is unchanged.
        if (Math.Min(width, height) > DecodeAbove)
        {
            // Decode scaled down; EXIF orientation is applied after, exactly
            // like the direct path, so tag and axes always agree.
            var scaled = new BitmapImage();
            scaled.BeginInit();
            scaled.StreamSource = new System.IO.MemoryStream(source);
            scaled.CacheOption = BitmapCacheOption.OnLoad;
            scaled.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            // Only the short side is fixed at 512 so the aspect ratio holds; a 4000x3000 photo
            // decodes at 683x512 before the crop.
            if (width <= height)
            {
                scaled.DecodePixelWidth = DecodeTo;
            }
            else
            {
                scaled.DecodePixelHeight = DecodeTo;
            }
            scaled.EndInit();
            image = scaled;
        }

        // Orientation must come before the crop so the centre square is taken from the upright
        // picture.
        image = Orient(image, orientation);
        var side = Math.Min(image.PixelWidth, image.PixelHeight);
        // Odd leftovers are split with integer division, so a 301-pixel excess puts 150 on the
        // left and 151 on the right.
        var cropped = new CroppedBitmap(image, new System.Windows.Int32Rect(
            (image.PixelWidth - side) / 2, (image.PixelHeight - side) / 2, side, side));

        BitmapSource fixedSize = cropped;
        // A source whose short side is exactly 256 skips the scale step; smaller sources are
        // scaled up.
        if (side != Size)
        {
            fixedSize = new TransformedBitmap(cropped, new System.Windows.Media.ScaleTransform(
                (double)Size / side, (double)Size / side));
        }

        // Flatten transparency onto white before the JPEG: JPEG has no
        // alpha channel to carry it.
        var bgra = new FormatConvertedBitmap(
            fixedSize, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var w = bgra.PixelWidth;
        var h = bgra.PixelHeight;
        var stride = w * 4;
        var pixels = new byte[stride * h];
        bgra.CopyPixels(pixels, stride, 0);

        var bgr = new byte[Size * Size * 3];
        for (var row = 0; row < Size; row++)
        {
            // With a square crop scaled to Size, w and h are 256, so the clamps only matter if the
            // scaled bitmap rounds a pixel short.
            var sRow = Math.Min(row, h - 1); // defensive: side*side within bounds
            for (var col = 0; col < Size; col++)
            {
                var sCol = Math.Min(col, w - 1);
                var i = (sRow * stride) + (sCol * 4);
                var alpha = pixels[i + 3];
                var o = ((row * Size) + col) * 3;
                for (var k = 0; k < 3; k++)
                {
                    // (c*a + 255*(255-a) + 127) / 255: 0..255.
                    bgr[o + k] = (byte)(
                        ((pixels[i + k] * alpha) + (255 * (255 - alpha)) + 127) / 255);
                }
            }
        }

        // Bgr24 carries no alpha, so the flattened buffer is the only colour data left; Freeze
        // allows the bitmap to be used from other threads.
        var result = BitmapSource.Create(
            Size, Size, 96, 96,
            System.Windows.Media.PixelFormats.Bgr24, null, bgr, Size * 3);
        result.Freeze();
        return result;
    }

    private static byte[] Encode(BitmapSource square, int quality)
    {
        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(square));
        using var stream = new System.IO.MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    // TIFF-style orientation 1-8; anything else is treated as "no transform".
    private static int Orientation(BitmapFrame frame)
    {
        try
        {
            if (frame.Metadata is BitmapMetadata metadata
                && metadata.ContainsQuery("System.Photo.Orientation"))
            {
                // The tag decodes to ushort; anything else keeps the default.
                if (metadata.GetQuery("System.Photo.Orientation") is ushort orientation
                    && orientation is >= 1 and <= 8)
                {
                    return orientation;
                }
            }
        }
        catch (Exception e) when (e is NotSupportedException or InvalidOperationException
                                     or ArgumentException
                                     or System.Runtime.InteropServices.COMException)
        {
            // Unreadable metadata is not fatal; the photo is simply used without rotation.
            return 1;
        }

        return 1;
    }

    // Applies the EXIF orientation as one TransformedBitmap.
    private static BitmapSource Orient(BitmapSource image, int orientation)
    {
        var (angle, mirror) = orientation switch
        {
            2 => (0, true),
            3 => (180, false),
            4 => (180, true),
            5 => (270, true),
            6 => (90, false),
            7 => (90, true),
            8 => (270, false),
            _ => (0, false),
        };

        if (angle == 0 && !mirror)
        {
            return image;
        }

        var group = new System.Windows.Media.TransformGroup();
        // The mirror is added first, so in the group it runs before the rotation; reordering the
        // two would give the wrong result for orientations 4, 5 and 7.
        if (mirror)
        {
            group.Children.Add(new System.Windows.Media.ScaleTransform(-1, 1));
        }

        if (angle != 0)
        {
            group.Children.Add(new System.Windows.Media.RotateTransform(angle));
        }

        return new TransformedBitmap(image, group);
    }

    /// "134 KB" / "2.4 MB" — the confirmation line wording; whole KB
    /// below 1 MB.
    public static string Bytes(long b) => b < 1024 * 1024
        ? $"{Math.Max(1, (b + 512) / 1024)} KB"
        : $"{b / 1_048_576.0:0.0} MB";
}
