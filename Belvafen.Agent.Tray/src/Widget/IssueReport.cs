using System.Globalization;
using System.Runtime.InteropServices;
using Belvafen.Agent.Core;
using Belvafen.Agent.Core.Backend;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>The pure, testable core of the “there is a problem” screen: the request it sends and the picture it can carry.</summary>
public static class IssueReport
{
    /// <summary>A picked image over this size is refused.</summary>
    public const int MaxPickedBytes = 2 * 1024 * 1024;

    /// <summary>What the file picker offers; an upload is a screenshot, never a document.</summary>
    public const string PickFilter = "Screenshots (PNG or JPG)|*.png;*.jpg;*.jpeg";

    /// <summary>The largest picture a report carries.</summary>
    private const int MaxShotBytes = MemberIssueRequest.MaxScreenshotBytes;

    /// <summary>The scales a screenshot is tried at, largest first, until it fits.</summary>
    public static IReadOnlyList<double> ShotScales { get; } = [1d, 0.75, 0.5, 0.35, 0.25];

    /// <summary>Where the member was when they reported: the tab, and the page pushed on top of it.</summary>
    public static string Screen(Tab tab, Push push)
    {
        string name = tab.ToString();
        return push switch
        {
            Push.None => name,
            Push.Time => name + " › My time",
            Push.Privacy => name + " › Policies & terms",
            Push.SharedFiles => name + " › My shared files",
            _ => name + " › " + push,
        };
    }

    /// <summary>The first encoding, largest scale first, that is not empty and fits the limit; else null.</summary>
    public static byte[]? Fit(Func<double, byte[]> encode)
    {
        // Scales run largest first, so the first fit is the sharpest picture under 5 MB.
        foreach (double scale in ShotScales)
        {
            byte[] bytes = encode(scale);
            // An empty encoding is treated as a failure at that scale and the next scale is tried.
            if (bytes is { Length: > 0 } && bytes.Length <= MaxShotBytes)
            {
                return bytes;
            }
        }

        return null;
    }

    /// <summary>Why a picked file can’t be used, or null when it is a PNG or JPG within the size.</summary>
    public static string? CheckPicked(byte[] bytes, string name)
    {
        // Size is checked before content, so an oversized file gets the size message even if it is
        // also not an image.
        if (bytes.Length > MaxPickedBytes)
        {
            return TooBig(name);
        }

        // The file's leading bytes are checked against the PNG and JPG signatures, so a renamed
        // document is refused whatever its extension.
        bool png = bytes.Length >= 8
            && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        bool jpg = bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
        return png || jpg ? null : "That file isn’t a PNG or JPG image. Try another one.";
    }

    public static string TooBig(string name) => "“" + name + "” is over 2 MB. Pick a smaller image.";

    /// <summary>"340 KB", or "1.4 MB" above a megabyte.</summary>
    public static string Size(long bytes)
    {
        // Exactly 1 MB still shows in KB ("1024 KB"); above it, for example 1468006 bytes, gives
        // "1.4 MB". Any non-zero size under 1 KB shows as "1 KB".
        return bytes <= 1024 * 1024
            ? Math.Max(1, (int)Math.Round(bytes / 1024d)) + " KB"
            : (bytes / 1048576d).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
    }

    /// <summary>The request: the description cut to 2000 characters, and the picture only when it fits.</summary>
    public static MemberIssueRequest Build(string description, string screen, byte[]? png, string? appVersion = null, string? os = null)
    {
        string text = description.Trim();
        // The text is trimmed first, so the 2000-character limit counts only real content.
        if (text.Length > MemberIssueRequest.MaxDescriptionLength)
        {
            text = text[..MemberIssueRequest.MaxDescriptionLength];
        }

        // A picture over 5 MB is left out, not cut, so the report still goes through without it.
        string? shot = png is { Length: > 0 } && png.Length <= MaxShotBytes ? Convert.ToBase64String(png) : null;
        return new MemberIssueRequest(
            text,
            "Belvafen window",
            new MemberIssueContext(appVersion ?? AgentInfo.Version, os ?? RuntimeInformation.OSDescription, screen),
            shot);
    }
}
