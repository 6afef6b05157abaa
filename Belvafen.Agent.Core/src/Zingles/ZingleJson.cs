using System.Text.Json;

namespace Belvafen.Agent.Core.Zingles;

/// <summary>GET /v1/zingle, read off cached bytes as well as off the wire</summary>
public static class ZingleJson {
	/// <summary>Null when the response says there is none, and for a Zingle not meant for the app</summary>
	public static Zingle? Parse(string body) {
		using JsonDocument document = JsonDocument.Parse(body);
		JsonElement root = document.RootElement;
		if (root.ValueKind == JsonValueKind.Null) {
			return null;
		}
		if (root.ValueKind != JsonValueKind.Object) {
			throw new JsonException("A Zingle must be an object or null.");
		}
		// Ids of zero or below are rejected here, so every cached file name carries a positive id.
		if (!root.TryGetProperty("id", out JsonElement id) || !id.TryGetInt64(out long zingleId) || zingleId <= 0) {
			throw new JsonException("A Zingle needs a positive id.");
		}
		// A Zingle marked as not for the app is treated as none
		if (root.TryGetProperty("app", out JsonElement app) && app.ValueKind == JsonValueKind.False) {
			return null;
		}
		string? still = Text(root, "still_url");
		if (!IsUsableUrl(still)) {
			throw new JsonException("A Zingle needs a still_url.");
		}
		string? animated = Text(root, "animated_url");
		string? alt = Text(root, "alt")?.Trim();
		return new Zingle(
			zingleId,
			IsUsableUrl(animated) ? animated : null,
			still!,
			string.IsNullOrEmpty(alt) ? Zingle.DefaultAlt : alt[..Math.Min(alt.Length, 200)],
			Text(root, "places"),
			Text(root, "updated_at") is { } updated && DateTimeOffset.TryParse(updated, out DateTimeOffset when) ? when : null);
	}

	private static string? Text(JsonElement root, string name) =>
		root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

	/// <summary>
	/// A relative path, or https, or a loopback address for running locally against a local API.
	/// </summary>
	internal static bool IsUsableUrl(string? url) {
		if (string.IsNullOrWhiteSpace(url)) {
			return false;
		}
		// A leading "//" is protocol-relative and would reach another host, so only a single slash
		// counts as relative.
		if (url.StartsWith('/')) {
			return !url.StartsWith("//", StringComparison.Ordinal);
		}
		return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
			&& (uri.Scheme == Uri.UriSchemeHttps || uri.IsLoopback);
	}
}
