using System.Security.Cryptography;

namespace Belvafen.Agent.Core.Zingles;

/// <summary>
/// What the cached pictures are called and which ones are theirs.
/// </summary>
public static class ZingleFiles {
	/// <summary>Every name the agent puts into the widget folder or its cache begins with this</summary>
	public const string Prefix = "zingle-";

	/// <summary>The most one file may be</summary>
	public const int MaxBytes = 2 * 1024 * 1024;

	/// <summary>
	/// Always the same from the one URL, built only from the id, the checked version and the role.
	/// </summary>
	public static string FileName(long id, string url, string role, string extension) =>
		$"{Prefix}{id}-{Version(url)}-{role}{extension}";

	/// <summary>The URL's own version when there is a usable one, or a short hash of the URL</summary>
	public static string Version(string url) {
		int cut = url.IndexOf('?');
		string query = cut < 0 ? "" : url[(cut + 1)..];
		// The first v= pair that passes the check wins; pairs that fail it are skipped and later
		// ones still tried.
		foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries)) {
			if (!pair.StartsWith("v=", StringComparison.Ordinal)) {
				continue;
			}
			string value = Uri.UnescapeDataString(pair[2..]);
			int length = value.Length;
			// Up to 32 ASCII letters, digits, '-' or '_', so the version cannot put path
			// separators or dots into a file name.
			if (length > 0 && length <= 32 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) {
				return value;
			}
		}
		// Twelve hex characters of SHA-256 over the whole URL, so a changed URL without a version
		// gets a new name.
		return "h" + Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(url)))[..12];
	}

	/// <summary>The type a picture's own bytes are, or null when they are not one</summary>
	public static string? Sniff(ReadOnlySpan<byte> bytes) {
		// The eight-byte PNG signature.
		if (bytes.Length >= 8 && bytes[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) {
			return ".png";
		}
		if (bytes.Length >= 6 && (bytes[..6].SequenceEqual("GIF89a"u8) || bytes[..6].SequenceEqual("GIF87a"u8))) {
			return ".gif";
		}
		// WebP files are a RIFF container with "WEBP" at bytes 8 to 11; bytes 4 to 7 hold the size
		// and are not checked.
		if (bytes.Length >= 12 && bytes[..4].SequenceEqual("RIFF"u8) && bytes[8..12].SequenceEqual("WEBP"u8)) {
			return ".webp";
		}
		return null;
	}

	/// <summary>Deletes every cached picture in the folder whose name is not among those to keep</summary>
	public static void DeleteExcept(string folder, IReadOnlyCollection<string> keep) {
		try {
			if (!Directory.Exists(folder)) {
				return;
			}
			// Only names with the prefix are touched, so other files in a shared folder survive.
			foreach (string path in Directory.EnumerateFiles(folder, Prefix + "*")) {
				if (!keep.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)) {
					// One file that cannot be deleted does not stop the rest; it is tried again on
					// the next call.
					try { File.Delete(path); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
				}
			}
		} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
	}
}
