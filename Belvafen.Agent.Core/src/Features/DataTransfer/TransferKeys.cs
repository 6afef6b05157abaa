using System.Text.RegularExpressions;

namespace Belvafen.Agent.Core.Features.DataTransfer;

/// <summary>
/// Builds the stable, human-readable destination keys the data-transfer feature groups by:
/// drive-letter device strings (<c>"E: (AGENT USB)"</c>) for removables and server
/// strings (<c>"server\share"</c>) for LAN shares/redirected folders. The key is what the
/// server renders in the traffic screen, so it is stable as long as the device picture is.
/// </summary>
public static partial class TransferKeys
{
    /// <summary>Device-key length cap.</summary>
    public const int MaxKeyLength = 120;

    /// <summary>
    /// Key for a removable volume: <c>"E: (AGENT USB)"</c>, or just <c>"E:"</c> when the label is
    /// blank.
    /// </summary>
    public static string RemovableKey(string? root, string? volumeLabel)
    {
        var letter = DriveLetter(root);
        var label = (volumeLabel ?? "").Trim();
        // Keys are cut to MaxKeyLength, so two long labels sharing the first 120 characters end up
        // in the same group.
        return Clip(label.Length == 0 ? letter : $"{letter} ({label})");
    }

    /// <summary>
    /// Key for a network target. A UNC path is the canonical destination (<c>\\SERVER\SHARE</c>
    /// → <c>"SERVER\SHARE"</c>, a bare host → <c>"SERVER"</c>) and needs no probing; a mapped
    /// local drive falls back to its letter, labelled when one exists (<c>"Z: (HR Share)"</c>).
    /// </summary>
    public static string NetworkKey(string? root, string? uncTarget, string? volumeLabel)
    {
        // A UNC target takes priority over the drive letter, so two letters mapped to one share
        // group as one key.
        var share = ShareFromUnc(uncTarget);
        if (share is not null)
        {
            return Clip(share);
        }
        var letter = DriveLetter(root);
        var label = (volumeLabel ?? "").Trim();
        return Clip(label.Length == 0 ? letter : $"{letter} ({label})");
    }

    /// <summary>
    /// <c>"SERVER\SHARE"</c> from a UNC path, <c>"SERVER"</c> from a bare <c>\\host</c>, or
    /// <c>null</c> when the input isn't a parseable UNC path. Case is preserved: Windows shows
    /// the host as typed (it only treats it case-insensitively).
    /// </summary>
    public static string? ShareFromUnc(string? unc)
    {
        if (string.IsNullOrWhiteSpace(unc))
        {
            return null;
        }
        // The pattern is anchored only at the start, so "\\SRV\SHARE\dir\x" yields "SRV\SHARE",
        // and any deeper folders are ignored.
        var match = UncPattern().Match(unc.Trim());
        if (!match.Success)
        {
            return null;
        }
        var host = match.Groups["host"].Value;
        var share = match.Groups["share"].Value;
        return share.Length == 0 ? host : host + "\\" + share;
    }

    /// <summary>
    /// The <c>"E:"</c> prefix of a root path, uppercased so the Windows bare-letter root
    /// (<c>"e:"</c>) and a trailing-backslash root (<c>"E:\"</c>) group together. Roots that
    /// don't look like <c>"X:..."</c> fall back to the raw value.
    /// </summary>
    public static string DriveLetter(string? root)
    {
        var value = (root ?? "").Trim();
        // Roots such as "/mnt/x" or "" come back trimmed but otherwise unchanged; an empty root
        // gives an empty key.
        if (value.Length < 2 || !char.IsLetter(value[0]) || value[1] != ':')
        {
            return value;
        }
        // Only the first two characters are kept, so "e:\" and "E:" both give "E:".
        return value[..2].ToUpperInvariant();
    }

    private static string Clip(string value) =>
        value.Length <= MaxKeyLength ? value : value[..MaxKeyLength];

    [GeneratedRegex(@"^\\\\(?<host>[^\\]+)(\\(?<share>[^\\]+))?", RegexOptions.CultureInvariant)]
    private static partial Regex UncPattern();
}
