using Belvafen.Agent.Core.Backend;

namespace Belvafen.Agent.Core.Work;

/// <summary>
/// How far today's breaks have run against the allowed break time, for a member's tray to read.
/// </summary>
public static class BreakLimit {
	public enum Level { None, Near, Over }

	/// <summary>
	/// Near means at most this many minutes of the allowance are left, or four fifths of it are used.
	/// </summary>
	public const int NearMinutes = 15;

	public static Level LevelOf(WorkRules? rules, TimeSpan used) {
		// No level unless the rules ask to tell the member and give a positive allowance.
		if (rules is not { TellMemberOver: true, BreakAllowedMin: > 0 }) {
			return Level.None;
		}
		TimeSpan allowed = TimeSpan.FromMinutes(rules.BreakAllowedMin);
		if (used > allowed) {
			return Level.Over;
		}
		// Near from whichever comes first: 60 min allowed gives near at 45 min used, and 20 min
		// allowed gives near at 16 min, four fifths.
		return used >= allowed - TimeSpan.FromMinutes(NearMinutes) || used.TotalMinutes >= rules.BreakAllowedMin * 0.8
			? Level.Near
			: Level.None;
	}

	/// <summary>The sentence for the tray, or null while today is inside the allowance</summary>
	public static string? Note(WorkRules? rules, TimeSpan used) {
		Level level = LevelOf(rules, used);
		if (level == Level.None) {
			return null;
		}
		// Not null here, because LevelOf returns None for null rules.
		TimeSpan allowed = TimeSpan.FromMinutes(rules!.BreakAllowedMin);
		string line = $"You’ve used {Span(used)} of your {Span(allowed)} break time today.";
		return level == Level.Over ? line + " That’s " + Span(used - allowed) + " over." : line;
	}

	public static string Span(TimeSpan t) {
		// Rounds down to whole minutes and shows negatives as 0, so 125.9 min reads "2 h 5 min".
		int minutes = Math.Max(0, (int)Math.Floor(t.TotalMinutes));
		if (minutes < 60) {
			return $"{minutes} min";
		}
		return minutes % 60 == 0 ? $"{minutes / 60} h" : $"{minutes / 60} h {minutes % 60} min";
	}
}
