namespace Belvafen.Agent.Core.Work;

/// <summary>
/// The one thing every place that sends or stores anything about a member's work can ask: has this
/// machine's member agreed to Belvafen and the backend recording how their working day went, on this
/// notice?
/// </summary>
/// <remarks>
/// Read off disk, but no more than once a <see cref="RecheckInterval"/>.
/// </remarks>
public sealed class ConsentGate(ConsentReader reader, TimeProvider? clock = null, Func<string>? noticeVersion = null) {
	public static readonly TimeSpan RecheckInterval = TimeSpan.FromSeconds(5);

	private readonly TimeProvider _clock = clock ?? TimeProvider.System;

	// The version of the notice this build ships with
	private readonly Func<string> _noticeVersion = noticeVersion ?? (() => "2026-10-22.atdrw");

	// Asked from more than one thread, so read under a lock
	private readonly Lock _lock = new();
	private ConsentRecord? _record;
	private DateTimeOffset _readAt = DateTimeOffset.MinValue;

	/// <summary>The notice version this process uses</summary>
	public string NoticeVersion => _noticeVersion();

	/// <summary>The agreement recorded on disk, as last read</summary>
	public ConsentRecord? Current() {
		DateTimeOffset now = _clock.GetUtcNow();
		lock (_lock) {
			// Read again when five seconds have passed, or when the clock went back behind the
			// last read.
			if (now - _readAt >= RecheckInterval || now < _readAt) {
				_record = reader.Read();
				_readAt = now;
			}
			return _record;
		}
	}

	/// <summary>Whether work data may be sent and stored</summary>
	public bool IsGranted() => State() == ConsentState.Given;

	/// <summary>Whether this member has answered this version of the notice, and with what</summary>
	public ConsentState State() => ConsentNotice.StateOf(Current(), NoticeVersion);

	/// <summary>
	/// What to say about this machine's agreement in its next heartbeat, or null when there is no
	/// answer to report.
	/// </summary>
	public ConsentReport? ForHeartbeat() {
		ConsentRecord? record = Current();
		// The state is worked out from this same reading, so record and state always agree.
		return ConsentNotice.StateOf(record, NoticeVersion) switch {
			ConsentState.Given => new ConsentReport("given", record!.Version, record.AcceptedAt),
			ConsentState.Declined => new ConsentReport("declined", record!.Version, record.AcceptedAt),
			_ => null
		};
	}

	/// <summary>A string that changes when there is something new to say about this machine's agreement, so the caller knows to send a heartbeat now</summary>
	public string Fingerprint() => $"{State()}|{Current()?.Version}|{NoticeVersion}";

	/// <summary>Forgets the cached reading, so the next ask reads what is on disk</summary>
	public void Refresh() {
		lock (_lock) {
			// MinValue makes the next Current read from disk whatever the clock says.
			_readAt = DateTimeOffset.MinValue;
		}
	}
}
