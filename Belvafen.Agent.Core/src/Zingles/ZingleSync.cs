using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Core.Messages;

namespace Belvafen.Agent.Core.Zingles;

/// <summary>
/// Keeps today's Zingle in step with the backend and hands it to the widget process.
/// </summary>
/// <remarks>
/// Everything it does can fail: the pictures live on disk so the last one shows when the network
/// is not there, and a Zingle that cannot be put up leaves the normal logo showing rather than a
/// broken picture.
/// </remarks>
public sealed class ZingleSync {
	/// <summary>How far apart two asks from a tray must be for the second to count as a new one</summary>
	public static readonly TimeSpan TrayGap = TimeSpan.FromSeconds(20);

	/// <summary>The least time between two asks that wake the refresh loop</summary>
	public static readonly TimeSpan NudgeEvery = TimeSpan.FromSeconds(30);

	private const string StateFileName = "zingle.json";
	private const string CacheFolderName = "zingles";

	private readonly BackendClient _backend;
	private readonly IWidgetFolder _widget;
	private readonly ILogger _logger;
	private readonly string? _dataDirectory;
	private readonly Lock _lock = new();

	// One refresh of the widget folder at a time
	private readonly Lock _refreshLock = new();

	// Behind _lock: the backend's picture, the cached files it lives under, and what the widget is showing
	private Zingle? _zingle;
	/// <summary>
	/// Full paths in the cache folder, not the widget folder.
	/// </summary>
	private string? _stillCache;
	private string? _animatedCache;
	private ZingleStatus? _status;

	// When a tray last asked for the status, and when that last woke the refresh loop
	private DateTimeOffset _lastStatusAsk = DateTimeOffset.MinValue;
	private DateTimeOffset _lastNudge = DateTimeOffset.MinValue;
	private string? _lastWarning;
	/// <summary>
	/// A maximum count of one, so many tray asks in a row wake the loop only once.
	/// </summary>
	private readonly SemaphoreSlim _wake = new(0, 1);

	public ZingleSync(BackendClient backend, IWidgetFolder widget, ILogger<ZingleSync> logger, string? dataDirectory = null) {
		_backend = backend;
		_widget = widget;
		_logger = logger;
		_dataDirectory = dataDirectory;
		// What the last run left on disk, so the widget has something to show the instant it opens
		if (LoadState() is { } saved && CacheFolder is { } folder && Find(folder, saved.StillFileStem) is { } cachedStill && IsPng(cachedStill)) {
			_zingle = saved;
			_stillCache = cachedStill;
			_animatedCache = saved.AnimatedFileStem is { } stem ? Find(folder, stem) : null;
		}
		RefreshWidget();
	}

	/// <summary>What the widget should show, or null when there is nothing to show</summary>
	public ZingleStatus? Status => Volatile.Read(ref _status);

	/// <summary>Today's picture, whether or not its files are in the widget folder: null when there is none</summary>
	public Zingle? Current { get { lock (_lock) { return _zingle; } } }

	/// <summary>
	/// Asks the backend and, when it sent a Zingle, makes sure its files are here. False when the
	/// check should be tried again later.
	/// </summary>
	public async Task<bool> CheckAsync(CancellationToken ct) {
		try {
			Zingle? live = await _backend.GetZingleAsync(ct);
			if (live is null) {
				if (Current is not null) {
					_logger.LogInformation("No Zingle today: the normal logo shows again");
				}
				Apply(null, null, null);
				return true;
			}
			// Without a data directory there is nowhere to cache, so the check counts as done and
			// is not retried.
			if (CacheFolder is not { } folder) {
				return true;
			}
			string? still = await EnsureAsync(folder, live.StillFileStem, live.StillUrl, ct);
			// The widget needs a still PNG; a GIF or WebP still would leave it with nothing it can
			// show.
			if (still is null || !IsPng(still)) {
				// Without a still PNG the Zingle is not shown
				_logger.LogInformation("Zingle {Id}: the still is gone or not a PNG; showing the normal logo", live.Id);
				Apply(null, null, null);
				return true;
			}
			// A failed animated download still shows the still alone.
			string? animated = live.AnimatedUrl is null ? null : await EnsureAsync(folder, live.AnimatedFileStem!, live.AnimatedUrl, ct);
			if (live != Current) {
				_logger.LogInformation("Zingle {Id} is live ({Alt})", live.Id, live.Alt);
			}
			Apply(live, still, animated);
			return true;
		} catch (Exception exception) when ((exception is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested) {
			_logger.LogDebug("Zingle check deferred: {Error}", exception.Message);
			return false;
		} catch (InvalidOperationException exception) {
			// A server that does not answer as expected
			_logger.LogWarning("Zingle not used: {Error}", exception.Message);
			Apply(null, null, null);
			return true;
		} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
			_logger.LogWarning("Could not keep the Zingle on disk: {Error}", exception.Message);
			return false;
		}
	}

	/// <summary>
	/// Brings the widget folder in step with what is cached on disk right now. Quick: it never
	/// touches the network.
	/// </summary>
	public void RefreshWidget() {
		using (_refreshLock.EnterScope()) {
			RefreshWidgetLocked();
		}
	}

	private void RefreshWidgetLocked() {
		Zingle? zingle;
		string? still;
		string? animated;
		lock (_lock) {
			(zingle, still, animated) = (_zingle, _stillCache, _animatedCache);
		}
		ZingleStatus? status = null;
		List<string> copies = [];
		// Status is set only when the still reaches the widget folder, so a widget never points at
		// a missing still.
		if (zingle is not null && still is not null && CopyToWidget(still) is { } widgetStill) {
			copies.Add(Path.GetFileName(widgetStill));
			string? widgetAnimated = animated is null ? null : CopyToWidget(animated);
			if (widgetAnimated is not null) {
				copies.Add(Path.GetFileName(widgetAnimated));
			}
			status = new ZingleStatus(zingle.Id, zingle.Alt, widgetStill, widgetAnimated);
		}
		// Every other picture in the widget folder goes
		_widget.Use(dir => { ZingleFiles.DeleteExcept(dir, copies); return true; }, false);
		// Published last, after the files it names are in place.
		Volatile.Write(ref _status, status);
	}

	/// <summary>Remembers what was agreed with the backend, then puts it out on the widget folder</summary>
	private void Apply(Zingle? zingle, string? still, string? animated) {
		lock (_lock) {
			(_zingle, _stillCache, _animatedCache) = (zingle, still, animated);
		}
		// Only the current picture's files stay in the cache
		if (CacheFolder is { } folder) {
			// Cache and state are updated outside _lock; concurrent Apply calls are not ordered
			// against each other here.
			ZingleFiles.DeleteExcept(folder, [.. new[] { still, animated }.OfType<string>().Select(file => Path.GetFileName(file))]);
		}
		SaveState(zingle);
		RefreshWidget();
	}

	/// <summary>The file already cached, or downloads it once</summary>
	private async Task<string?> EnsureAsync(string folder, string stem, string url, CancellationToken ct) {
		if (Find(folder, stem) is { } cached) {
			return cached;
		}
		// A null result means nothing usable came back; the check still reports success and shows
		// the normal logo.
		if (await _backend.DownloadZingleFileAsync(url, ct) is not var (bytes, extension)) {
			return null;
		}
		string path = Path.Combine(folder, stem + extension);
		Directory.CreateDirectory(folder);
		string temporary = path + ".tmp";
		// Written under a temporary name and moved over, so a crash never leaves a half-written
		// picture under the real name.
		await File.WriteAllBytesAsync(temporary, bytes, ct);
		File.Move(temporary, path, true);
		return path;
	}

	private static string? Find(string folder, string stem) {
		// Same order as Sniff's results; the first extension found wins if several exist.
		foreach (string extension in new[] { ".png", ".gif", ".webp" }) {
			string path = Path.Combine(folder, stem + extension);
			if (File.Exists(path)) {
				return path;
			}
		}
		return null;
	}

	private static bool IsPng(string path) => path.EndsWith(".png", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// The same bytes under the same name in the widget folder, copied there when they are not
	/// there yet. Null when they cannot be put there.
	/// </summary>
	private string? CopyToWidget(string cached) {
		string name = Path.GetFileName(cached);
		// Already there from an earlier refresh
		if (_widget.Use(dir => File.Exists(Path.Combine(dir, name)) ? Path.Combine(dir, name) : null, null) is { } already) {
			return already;
		}
		byte[] bytes;
		try {
			bytes = File.ReadAllBytes(cached);
		} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
			WarnOnce("Could not read the cached Zingle: " + exception.Message);
			return null;
		}
		return _widget.Use(dir => {
			try {
				Directory.CreateDirectory(dir);
				string path = Path.Combine(dir, name);
				string temporary = path + ".tmp";
				File.WriteAllBytes(temporary, bytes);
				File.Move(temporary, path, true);
				return path;
			} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
				WarnOnce("Could not copy the Zingle to the widget folder: " + exception.Message);
				return null;
			}
		}, null);
	}

	/// <summary>Reports a failing copy once, however many refreshes repeat it</summary>
	private void WarnOnce(string message) {
		// Only a change of message is logged; the same failure repeating stays quiet until a
		// different one comes in between.
		if (Interlocked.Exchange(ref _lastWarning, message) != message) {
			_logger.LogWarning("{Message}", message);
		}
	}

	/// <summary>
	/// Called when a tray asks for the status. True when this ask woke the refresh loop.
	/// </summary>
	public bool OnStatusAsked(DateTimeOffset now) {
		bool act;
		lock (_lock) {
			// A clock that went backwards counts as a new ask and a due nudge, so a clock change
			// cannot block waking.
			bool own = now - _lastStatusAsk > TrayGap || now < _lastStatusAsk;
			_lastStatusAsk = now;
			// An ask wakes the loop only when it is more than 20 s after the previous ask and at
			// least 30 s after the last wake.
			act = own && (now - _lastNudge >= NudgeEvery || now < _lastNudge);
			if (act) {
				_lastNudge = now;
			}
		}
		if (!act) {
			return false;
		}
		// Nothing shown yet: try what is on disk first
		if (Status is null) {
			RefreshWidget();
		}
		try {
			_wake.Release();
		} catch (SemaphoreFullException) {
			// Already woken
		}
		return true;
	}

	/// <summary>How long a reading that did not get through waits before the next</summary>
	public static TimeSpan RetryAfter(int failuresInARow) => failuresInARow switch {
		<= 1 => TimeSpan.FromSeconds(10),
		2 => TimeSpan.FromSeconds(20),
		3 => TimeSpan.FromSeconds(40),
		4 => TimeSpan.FromSeconds(80),
		_ => TimeSpan.FromMinutes(5)
	};

	/// <summary>True when a tray's ask woke the wait before the delay ran out</summary>
	public Task<bool> WaitAsync(TimeSpan delay, CancellationToken ct) => _wake.WaitAsync(delay, ct);

	private string? CacheFolder => _dataDirectory is null ? null : Path.Combine(_dataDirectory, CacheFolderName);

	private string? StatePath => _dataDirectory is null ? null : Path.Combine(_dataDirectory, StateFileName);

	private Zingle? LoadState() {
		try {
			return StatePath is { } path && File.Exists(path) ? ZingleJson.Parse(File.ReadAllText(path)) : null;
		} catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException) {
			// An unreadable remembered Zingle is nothing worse than no remembered Zingle
			return null;
		}
	}

	/// <summary>Saves the Zingle in the backend's own format, or deletes the saved one when there is none</summary>
	private void SaveState(Zingle? zingle) {
		if (StatePath is not { } path) {
			return;
		}
		try {
			if (zingle is null) {
				if (File.Exists(path)) {
					File.Delete(path);
				}
				return;
			}
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			string temporary = path + ".tmp";
			File.WriteAllText(temporary, Serialize(zingle));
			File.Move(temporary, path, true);
		} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
			_logger.LogDebug("Could not keep the Zingle state on disk: {Error}", exception.Message);
		}
	}

	/// <summary>The Zingle as JSON in the backend's format, as ZingleJson.Parse reads it</summary>
	internal static string Serialize(Zingle zingle) {
		using MemoryStream memory = new();
		using (Utf8JsonWriter writer = new(memory)) {
			writer.WriteStartObject();
			writer.WriteNumber("id", zingle.Id);
			// Null URLs and places are written as JSON null, which Parse reads back as absent.
			writer.WriteString("animated_url", zingle.AnimatedUrl);
			writer.WriteString("still_url", zingle.StillUrl);
			writer.WriteString("alt", zingle.Alt);
			writer.WriteString("places", zingle.Places);
			// Written as true so that Parse does not read the saved Zingle back as none.
			writer.WriteBoolean("app", true);
			if (zingle.UpdatedAt is { } updated) {
				writer.WriteString("updated_at", updated);
			}
			writer.WriteEndObject();
		}
		return Encoding.UTF8.GetString(memory.ToArray());
	}
}
