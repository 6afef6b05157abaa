using System.Windows.Threading;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>
/// Polls notifications.json and reports items it has not shown yet.
/// The first poll primes the seen-set silently so launching the widget does
/// not replay the whole backlog.
/// </summary>
public sealed class NotificationWatcher : IDisposable
{
    private readonly NotificationStore _store;
    private readonly DispatcherTimer _timer;
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private bool _primed;

    /// <summary>Notifications not reported before, newest first.</summary>
    public event Action<IReadOnlyList<NotificationItem>>? NewItems;

    /// <summary>Every poll's current contents. Fires each tick.</summary>
    public event Action<NotificationFile>? Refreshed;

    public NotificationWatcher(NotificationStore store, TimeSpan interval)
    {
        _store = store;
        _timer = new DispatcherTimer { Interval = interval };
        _timer.Tick += (_, _) => Poll();
    }

    public void Start()
    {
        // Polls at once so the seen-set is primed before the first tick.
        Poll();
        _timer.Start();
    }

    public NotificationFile Poll()
    {
        var file = _store.Load();
        if (!_primed)
        {
            // Seen ids only grow and are never pruned, so an id that is removed and later
            // reappears is not reported again.
            foreach (var item in file.Items) _seen.Add(item.Id);
            _primed = true;
            Refreshed?.Invoke(file);
            return file;
        }

        var fresh = new List<NotificationItem>();
        foreach (var item in file.Items)
        {
            // Add returns false for known ids, so one lookup both filters the items and records
            // them as seen.
            if (_seen.Add(item.Id))
            {
                fresh.Add(item);
            }
        }

        Refreshed?.Invoke(file);
        if (fresh.Count > 0)
        {
            // Sorted again because the events and the seen-set must not depend on the order Load
            // happens to return.
            fresh.Sort((a, b) => b.CreatedAtUtc.CompareTo(a.CreatedAtUtc));
            NewItems?.Invoke(fresh);
        }
        return file;
    }

    public void Dispose()
    {
        _timer.Stop();
    }
}
