using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Tray.Resources;
using Belvafen.Agent.Tray.Widget;
using WForms = System.Windows.Forms;

namespace Belvafen.Agent.Tray;

/// <summary>
/// The icon in the notification area: its menu, its tooltip and its toasts. It owns the model, the
/// notifications it watches and the widget window.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotificationStore _store = new();
    private readonly NotificationWatcher _watcher;
    private readonly TrayModel _model;
    private readonly WidgetWindow _window;
    private readonly WForms.NotifyIcon _icon;
    /// <summary>Where a click on the last toast goes.</summary>
    private Action? _toastGo;

    public TrayIcon()
    {
        _watcher = new NotificationWatcher(_store, TimeSpan.FromSeconds(5));
        _model = new TrayModel(_store, _watcher, StartUpdateAsync);
        _window = new WidgetWindow(_model);
        _icon = new WForms.NotifyIcon { Icon = DrawIcon(), Text = "Belvafen", ContextMenuStrip = Menu() };
        _icon.MouseClick += (_, e) => { if (e.Button == WForms.MouseButtons.Left) ShowStatus(); };
        _icon.BalloonTipClicked += (_, _) => _toastGo?.Invoke();
        _model.Toast += (entry, _) => Balloon(entry.Title, entry.Body, () => _model.OpenNotice(entry));
        _model.Changed += ShowTooltip;
        _watcher.NewItems += ToastNew;
    }

    public void Start()
    {
        _icon.Visible = true;
        _watcher.Start();
        _model.Start();
    }

    /// <summary>Brings the widget up.</summary>
    public void ShowStatus() => _window.ShowNear();

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
        _watcher.Dispose();
        _model.Dispose();
    }

    private WForms.ContextMenuStrip Menu()
    {
        var menu = new WForms.ContextMenuStrip();
        menu.Items.Add(Strings.TrayOpen, null, (_, _) => ShowStatus());
        menu.Items.Add(Strings.TrayOpenChat, null, (_, _) => _model.Route("chat"));
        menu.Items.Add(Strings.TrayRecords, null, (_, _) => { _model.Go(Tab.Me); _model.Open(Push.Privacy); ShowStatus(); });
        menu.Items.Add(new WForms.ToolStripSeparator());
        menu.Items.Add(Strings.TrayFeedback, null, (_, _) => { ShowStatus(); _model.OpenSheet(Sheet.Feedback); });
        menu.Items.Add(Strings.TrayIssue, null, (_, _) => { ShowStatus(); _model.OpenIssue(); });
        return menu;
    }

    /// <summary>The tooltip says how the agent is, in one line.</summary>
    private void ShowTooltip()
    {
        AgentStatus? s = _model.Status;
        string line = s is null ? Strings.StatusNotRunning
            : s.Removed ? Strings.StatusRemoved
            : s.State switch
            {
                AgentState.Connected => s.CompanyName is { Length: > 0 } c ? Strings.Format(Strings.StatusConnectedTo, c) : Strings.StatusConnected,
                AgentState.Offline => Strings.StatusOffline,
                AgentState.Enrolling => Strings.StatusConnecting,
                AgentState.NotEnrolled => Strings.StatusNotConnectedYet,
                AgentState.UpdateRequired => Strings.StatusUpdate,
                _ => Strings.StatusNotConnected,
            };
        string text = "Belvafen · " + line;
        // Windows refuses a tooltip over 127 characters.
        _icon.Text = text.Length > 127 ? text[..127] : text;
    }

    /// <summary>New posts and admin messages in the service's file, as toasts.</summary>
    private void ToastNew(IReadOnlyList<NotificationItem> items)
    {
        if (!_model.ToastsAllowed) return;
        var chat = items.Where(i => i.IsChat && i.IsFromAdmin).ToList();
        if (chat.Count > 0)
            Balloon(chat.Count == 1 ? Strings.Format(Strings.ToastNewMessage, _model.OwnerFirstStart) : Strings.Format(Strings.ToastNewMessages, chat.Count, _model.OwnerFirstStart),
                ChatFeed.Preview(chat[0], _model.OwnerFirst), () => _model.Route("chat"));
        foreach (var post in items.Where(i => !i.IsChat && i.IsFromAdmin).Take(1))
            Balloon(post.Title, post.Body ?? "", () => _model.Route("notifications"));
    }

    private void Balloon(string title, string body, Action go)
    {
        _toastGo = go;
        // A balloon with no text is not shown at all.
        _icon.ShowBalloonTip(5000, title, body.Length > 0 ? body : title, WForms.ToolTipIcon.None);
    }

    /// <summary>Asks the agent to update; the refusal's words, or null when it started.</summary>
    private static async Task<string> StartUpdateAsync() =>
        await AgentPipeClient.RequestUpdateAsync(TimeSpan.FromSeconds(5)) switch
        {
            null => "Belvafen isn’t running, so the update can’t start. Try again in a moment.",
            { Accepted: true } => null!,
            var refused => refused.Message ?? Strings.UpdateFailed,
        };

    /// <summary>A plain orange disc: the placeholder mark.</summary>
    private static System.Drawing.Icon DrawIcon()
    {
        using var bitmap = new System.Drawing.Bitmap(32, 32);
        using (var g = System.Drawing.Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0xF2, 0x6B, 0x1D));
            g.FillEllipse(brush, 2, 2, 28, 28);
        }
        return System.Drawing.Icon.FromHandle(bitmap.GetHicon());
    }
}
