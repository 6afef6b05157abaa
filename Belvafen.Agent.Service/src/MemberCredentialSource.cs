using System.Text.Json;
using Microsoft.Extensions.Options;
using Belvafen.Agent.Core;

namespace Belvafen.Agent.Service;

/// <summary>
/// The member credential the Service will try to bind with, whichever source it
/// was read from.
/// </summary>
internal sealed record MemberCredential(string Email, string MemberId);

/// <summary>
/// Resolves the member credential a binding attempt should use, and consumes one
/// once it has been tried.
/// </summary>
/// <remarks>
/// Resolution order: a credential submitted from the widget (<see cref="SubmitPending"/>,
/// kept in the pending file) over the registry values the installer wrote, over
/// configuration. None of these sources carry or imply a token.
/// </remarks>
internal sealed class MemberCredentialSource
{
    private readonly IOptionsMonitor<AgentOptions> _options;
    private readonly ILogger<MemberCredentialSource> _logger;
    private readonly string _dataDirectory;
    private readonly string _pendingPath;

    private readonly Lock _lock = new();
    /// <summary>
    /// Keyed by MemberId without regard to case, so a differently cased resubmission of a tried id
    /// is still treated as consumed unless SubmitPending clears it.
    /// </summary>
    private readonly HashSet<string> _consumed = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// How many credentials the widget has submitted since this process started.
    /// A monotonic counter, deliberately not a timestamp: two submissions can never
    /// compare as "not changed".
    /// </summary>
    public int Submissions => Volatile.Read(ref _submissions);

    private int _submissions;

    public MemberCredentialSource(IOptionsMonitor<AgentOptions> options, ILogger<MemberCredentialSource> logger, string dataDirectory)
    {
        _options = options;
        _logger = logger;
        _dataDirectory = dataDirectory;
        _pendingPath = Path.Combine(_dataDirectory, "pending-credential.json");
    }

    /// <summary>
    /// The credential to try right now, or null when there is none, or when the
    /// one present has already been tried this process (<see cref="Consume"/>) and
    /// no new submission has replaced it — e.g. an entry left behind that must not
    /// be re-submitted to the backend just to be refused again.
    /// </summary>
    public MemberCredential? Current()
    {
        // The first source with both fields present wins; a lower-priority source is never
        // consulted once a higher one yields a pair.
        var credential = FromPendingFile() ?? FromRegistry() ?? FromConfig();

        if (credential is null)
        {
            return null;
        }

        lock (_lock)
        {
            // A consumed id is hidden even if a lower-priority source holds a different, untried
            // credential; ConsumeAnyPresent relies on later sources only showing once higher ones
            // are deleted.
            return _consumed.Contains(credential.MemberId) ? null : credential;
        }
    }

    /// <summary>
    /// Records a credential the widget asked this machine to try binding with,
    /// clearing any earlier consumed-set entry for it (<see cref="Consume"/> is keyed
    /// by <c>MemberId</c>, so an already-tried id that is submitted again must not be
    /// permanently excluded by a stale earlier attempt).
    /// </summary>
    /// <remarks>
    /// Writes a same-directory temp file then moves it over the target, so a reader
    /// never sees a half-written file.
    /// </remarks>
    public void SubmitPending(string email, string memberId)
    {
        email = email.Trim();
        memberId = memberId.Trim();

        lock (_lock)
        {
            // Cleared before the write, so even if saving fails, the same id is no longer blocked
            // when it appears from another source.
            _consumed.Remove(memberId);
        }

        try
        {
            Directory.CreateDirectory(_dataDirectory);

            var tempPath = _pendingPath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(new MemberCredential(email, memberId)));
            // Move with overwrite replaces the target in one step on the same volume, so readers
            // see either the old file or the new one, never a partial one.
            File.Move(tempPath, _pendingPath, overwrite: true);

            // Only counted once the file is actually in place; a failed save leaves the counter
            // unchanged.
            Interlocked.Increment(ref _submissions);

            _logger.LogInformation("Member credential submitted from the widget; attempting to connect.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Could not save the submitted member credential.");
        }
    }

    /// <summary>
    /// Consumes every credential currently available, until <see cref="Current"/>
    /// has nothing left to return.
    /// </summary>
    public void ConsumeAnyPresent()
    {
        // Terminates because each Consume either hides the returned id or deletes its source; a
        // source that cannot be deleted still stops once its id is in the consumed set.
        while (true)
        {
            var credential = Current();
            if (credential is null)
            {
                break;
            }

            Consume(credential);
        }
    }

    /// <summary>
    /// Marks <paramref name="credential"/> as already tried: it will not be returned
    /// again this process, and the durable copies — the pending-credential file and
    /// the registry values — are removed.
    /// </summary>
    /// <remarks>
    /// Must be called on every outcome, success and rejection alike: a rejected
    /// credential left behind would be retried on every single bind round, hammering
    /// the backend with a pair it is already known to refuse.
    /// </remarks>
    public void Consume(MemberCredential credential)
    {
        lock (_lock)
        {
            _consumed.Add(credential.MemberId);
        }

        DeletePendingFile();

        // Deleting BOTH values, not just the one matching this credential, is deliberate:
        // a registry credential left behind would silently rebind this machine on the
        // next process start even though this attempt already settled.
        var removedRegistried = MachineSettings.TryDeleteValue(MachineSettings.MemberIdValue);
        // The email result is ignored; the id value alone decides whether the log reports a
        // registry removal.
        MachineSettings.TryDeleteValue(MachineSettings.MemberEmailValue);

        if (removedRegistried)
        {
            _logger.LogInformation("Removed the member credential from the registry.");
        }
    }

    private MemberCredential? FromPendingFile()
    {
        try
        {
            if (File.Exists(_pendingPath))
            {
                var json = File.ReadAllText(_pendingPath);
                var credential = JsonSerializer.Deserialize<MemberCredential>(json);
                // A file missing either field yields null, so the lookup falls through to the
                // registry.
                return Pair(credential?.Email, credential?.MemberId);
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Treat an unreadable or malformed file as absent — never crash binding
            // just because a half-written file from a prior crash is on disk.
        }

        return null;
    }

    private void DeletePendingFile()
    {
        try
        {
            if (File.Exists(_pendingPath))
            {
                File.Delete(_pendingPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best-effort cleanup — the in-process _consumed set is what actually
            // stops this credential being retried within this process lifetime;
            // a leftover file means only "may be retried once on the next process
            // start".
        }
    }

    private static MemberCredential? FromRegistry() =>
        Pair(MachineSettings.ReadString(MachineSettings.MemberEmailValue), MachineSettings.ReadString(MachineSettings.MemberIdValue));

    private MemberCredential? FromConfig() =>
        Pair(_options.CurrentValue.MemberEmail, _options.CurrentValue.MemberId);

    private static MemberCredential? Pair(string? email, string? memberId)
    {
        email = email?.Trim();
        memberId = memberId?.Trim();
        // Both fields must be non-empty after trimming; one without the other is no credential at
        // all.
        return !string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(memberId)
            ? new MemberCredential(email, memberId)
            : null;
    }
}
