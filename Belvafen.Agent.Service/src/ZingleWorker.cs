using Belvafen.Agent.Core.Zingles;

namespace Belvafen.Agent.Service;

/// <summary>
/// Keeps the "new messages" badge up to date. It checks the Zingle once an hour and
/// refreshes the widget in between.
///
/// Errors are logged and swallowed, and the check is retried with a backoff.
/// </summary>
internal sealed partial class ZingleWorker: BackgroundService
{
    /// <summary>Normal time between checks.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// The startup delay honours the stopping token, so a stop during these three seconds ends the
    /// service before the first check.
    /// </summary>
    private static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(30);        // how often the schedule is re-evaluated
    private static readonly TimeSpan WakeGap = TimeSpan.FromMinutes(3);      // a bigger clock jump than this = the PC woke up

    private readonly ZingleSync _zingles;
    private readonly ILogger<ZingleWorker> _logger;

    public ZingleWorker(ZingleSync zingles, ILogger<ZingleWorker> logger)
    {
        _zingles = zingles;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(StartDelay, stoppingToken);

        // MinValue makes the first pass check at once, and the wake and tray paths reuse it to
        // force a check.
        DateTimeOffset next = DateTimeOffset.MinValue;   // the earliest time to check again, on the UTC clock
        DateTimeOffset last = DateTimeOffset.UtcNow;     // when we last looked, on the UTC clock
        int failures = 0;                               // consecutive failed checks — runs the backoff schedule

        while (!stoppingToken.IsCancellationRequested)
        {
            // How long to wait this time: a tick, or less when the next check is due sooner.
            TimeSpan wait = Tick;

            try
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                // A normal pass advances the clock by about one tick (30 s). More than 3.5
                // minutes, or any backwards step, counts as a jump.
                if (now - last > Tick + WakeGap || now < last)
                {
                    // The clock jumped: the PC slept or the clock moved, so check now.
                    LogWoke();
                    next = DateTimeOffset.MinValue;
                }
                last = now;

                if (now >= next)
                {
                    bool done = await _zingles.CheckAsync(stoppingToken);
                    if (done)
                    {
                        failures = 0;
                        next = now + CheckInterval;
                    }
                    else
                    {
                        // Back off instead of retrying every tick — see RetryAfter.
                        // The counter is incremented before it is passed, so the first failure
                        // asks RetryAfter for attempt 1, not 0.
                        next = now + ZingleSync.RetryAfter(++failures);
                    }
                }
                else
                {
                    // The widget is refreshed only on passes that don't check.
                    _zingles.RefreshWidget();
                }

                // This is measured after the check has run, so a slow check shortens the wait it
                // leaves behind.
                TimeSpan remaining = next - DateTimeOffset.UtcNow;
                if (remaining < wait)
                {
                    // The floor is a second: a check that just ran leaves `next` a
                    // moment ahead, and a zero wait here would spin until it arrives.
                    wait = remaining < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : remaining;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The next cycle tries again, with a backoff.
                LogFailed(ex.Message);
                // A thrown failure shares the counter with a false result, so both advance one
                // backoff schedule. The wait stays a full tick here.
                next = DateTimeOffset.UtcNow + ZingleSync.RetryAfter(++failures);
            }

            bool trayAsked = await _zingles.WaitAsync(wait, stoppingToken);

            if (trayAsked)
            {
                // A tray just started and wants the answer now, not at the next check.
                LogTrayStarted();
                next = DateTimeOffset.MinValue;
                // Resetting last stops a long wait that ended early from being read as a wake on
                // the next pass.
                last = DateTimeOffset.UtcNow;
            }
        }
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "The PC woke up (or the clock moved): checking the Zingle now")]
    private partial void LogWoke();

    [LoggerMessage(Level = LogLevel.Debug, Message = "A tray started: checking the Zingle now")]
    private partial void LogTrayStarted();

    [LoggerMessage(Level = LogLevel.Warning, Message = "Zingle check failed; retrying soon: {Error}")]
    private partial void LogFailed(string error);
}
