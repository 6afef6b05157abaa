namespace Belvafen.Agent.Core.Zingles;

/// <summary>
/// Today's Zingle: a picture the backend sends for the widget on the desktop.
/// </summary>
/// <param name="Id">The backend's id of the picture</param>
/// <param name="AnimatedUrl">The moving picture, or null when there is none</param>
/// <param name="StillUrl">The still picture the widget shows</param>
/// <param name="Alt">The text describing the picture, also used as its tooltip</param>
/// <param name="Places">The places it came from, or null for none</param>
/// <param name="UpdatedAt">When the picture last changed, or null when unknown</param>
public sealed record Zingle(long Id, string? AnimatedUrl, string StillUrl, string Alt, string? Places = null, DateTimeOffset? UpdatedAt = null) {
	/// <summary>
	/// Stands in for the alt text when the backend sends none or only whitespace.
	/// </summary>
	public const string DefaultAlt = "Belvafen";

	/// <summary>The still's file name without its extension</summary>
	public string StillFileStem => ZingleFiles.FileName(Id, StillUrl, "still", "");

	/// <summary>The animated picture's file name without its extension, or null when there is none</summary>
	public string? AnimatedFileStem => AnimatedUrl is null ? null : ZingleFiles.FileName(Id, AnimatedUrl, "animated", "");
}
