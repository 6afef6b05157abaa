namespace Belvafen.Agent.Tray.Views;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Widget;

/// <summary>
/// Me: who you are, how this PC is set up, and the things you didn't say here today. Settings
/// and Policies moved in from the gear. CompanyName is only set once the agent has talked to the
/// server, so "Belvafen" is the honest fallback until then.
/// </summary>
public partial class MeView : UserControl
{
    public TrayModel? Model { get; set; }

    /// <summary>Whether the practices list shows a Desktop shortcut row. Static across renders, so set once at load.</summary>
    public bool ShortcutOn { get; set; } = true;

    /// <summary>
    /// The last picture stamp plus name drawn, so the avatar is rebuilt only when either changes.
    /// </summary>
    private string? _pictureStamp;

    private readonly UpdateCard Update = new() { Margin = new Thickness(0, 0, 0, 12) };

    public MeView()
    {
        InitializeComponent();
        UpdateHost.Content = Update;
    }

    public void Render()
    {
        if (Model is not { } m) return;

        var name = m.Profile.DisplayName;
        NameText.Text = name;

        // A separate poll, so it might land between /state and the employee's own edit reading it.
        // Reloading then would undo what they just changed back.
        var pic = m.MyPicture;
        // Including the name means a rename refreshes the initials even if the picture stamp is
        // unchanged.
        if (pic.Stamp + "|" + name is var stamp && stamp != _pictureStamp)
        {
            _pictureStamp = stamp;
            // The "You" placeholder name gets no initials.
            AvatarHost.Content = Ui.Avatar(pic, Widget.Avatars.Initials(name == "You" ? null : name), 46, "#F5F5F5");
        }

        bool editing = m.PictureOn;

        // The ring reads as a button only when there's something to press, and says so to a
        // screen reader either way, so "not allowed here" isn't announced as a button.
        AvatarButton.IsEnabled = editing;
        // A null cursor falls back to the default arrow.
        AvatarButton.Cursor = editing ? Cursors.Hand : null;
        AvatarButton.Focusable = editing;
        CameraBadge.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        ChangeLink.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        // The accessible name adds "Change picture" only when pressing does something.
        AutomationProperties.SetName(AvatarButton, editing ? "Change picture (" + pic.Describe() + ")" : pic.Describe());

        // An empty company name counts as missing, the same as null.
        CompanyRun.Text = m.Status?.CompanyName is { Length: > 0 } c ? c : "Belvafen";
        // Before any status arrives, the local machine name stands in for the hostname.
        PcRun.Text = m.Status?.Hostname ?? Environment.MachineName;

        Items.Children.Clear();

        int unread = m.Unread.All;
        // Unread wins over today's count; while paused, only the resume time shows.
        string updatesDetail = !m.Paused
            ? unread > 0 ? $"{unread} unread · pause for meetings"
              : m.NoticeList.Count > 0 ? $"{m.NoticeList.Count} today · pause for meetings"
              : "Nothing yet today · pause for meetings"
            : $"Paused until {m.Settings.PausedUntil!.Value.ToLocalTime():h:mm tt}";

        var rows = new List<(string Glyph, string Title, string Detail, Action Go)>();
        // My time is listed only while work hours are on, so the rows after it move up when it is
        // off.
        if (m.WorkHoursOn) rows.Add(("M12 7v5l3 2M12 3a9 9 0 1 0 0 18 9 9 0 0 0 0-18z", "My time", "Worked today: " + DayLog.HoursMinutes(m.Worked), () => m.Open(Push.Time)));
        rows.Add(("M6 8a6 6 0 0 1 12 0c0 7 3 9 3 9H3s3-2 3-9M10.3 21a1.9 1.9 0 0 0 3.4 0", "Notifications", updatesDetail, () => m.Open(Push.Notifications)));

        // The gear page retires here: Settings is a listed row now, and Appearance is a
        // section inside Settings rather than a row of its own.
        rows.Add(("M12 15a3 3 0 1 0 0-6 3 3 0 0 0 0 6zM19.4 15a1.7 1.7 0 0 0 .3 1.8l.1.1a2 2 0 1 1-2.8 2.8l-.1-.1a1.7 1.7 0 0 0-2.9 1.2V21a2 2 0 1 1-4 0v-.1a1.7 1.7 0 0 0-2.9-1.2l-.1.1a2 2 0 1 1-2.8-2.8l.1-.1a1.7 1.7 0 0 0-1.2-2.9H3a2 2 0 1 1 0-4h.1a1.7 1.7 0 0 0 1.2-2.9l-.1-.1a2 2 0 1 1 2.8-2.8l.1.1a1.7 1.7 0 0 0 2.9-1.2V3a2 2 0 1 1 4 0v.1a1.7 1.7 0 0 0 2.9 1.2l.1-.1a2 2 0 1 1 2.8 2.8l-.1.1a1.7 1.7 0 0 0 1.2 2.9H21a2 2 0 1 1 0 4h-.1a1.7 1.7 0 0 0-1.5 1z", "Settings", "Notifications, dark mode, text size", () => m.Open(Push.Settings)));
        rows.Add(("M12 3 4 6v6c0 5 3.5 8 8 9 4.5-1 8-4 8-9V6z", "Policies & terms",
            m.Consent == Belvafen.Agent.Core.Work.ConsentState.Given ? "What’s recorded · your rights · fair use · terms"
            : "Monitoring is off on this PC · terms", () => m.Open(Push.Privacy)));
        rows.Add(("M12 21a9 9 0 1 0 0-18 9 9 0 0 0 0 18zM9.1 9a3 3 0 0 1 5.8 1c0 2-3 3-3 3M12 17h.01", "Help", "Ask " + m.OwnerFirst + ", guides, or the Belvafen team", () => m.Open(Push.Help)));
        rows.Add(("M4 4h16v12H8l-4 4z", "Send feedback", "Goes to the Belvafen team, not your employer", () => m.OpenSheet(Sheet.Feedback)));
        // Passes the method group directly, since OpenIssue already has the row's action shape.
        rows.Add(("M12 3 2 20h20zM12 10v4M12 17h.01", "Report an issue", "Something not working? Tell the Belvafen team", m.OpenIssue));

        foreach (var (glyph, title, detail, go) in rows)
            Items.Children.Add(Ui.ListRow(
                Ui.Tile(glyph, 32, "Z.Bg", "Z.Ink3", radius: 9, iconSize: 16), title, detail, go, "›"));
        Ui.EndList(Items);

        Update.Model = m;
        Update.Render();
        ShortcutLine.Visibility = ShortcutOn ? Visibility.Visible : Visibility.Collapsed;

        // The PC's own version, or "can't check right now" when there's no status.
        string version = m.Status?.AgentVersion ?? Belvafen.Agent.Core.AgentInfo.Version;
        string? needs = m.Status?.UpdateVersion;
        // A pending UpdateVersion reads "required" only in the UpdateRequired state and otherwise
        // "ready"; without status it falls back to the built-in version, e.g. "Belvafen 1.2 ·
        // can't check right now".
        string updateLine = needs is { } v
            ? m.Status!.State == Belvafen.Agent.Core.Ipc.AgentState.UpdateRequired ? v + " is required" : v + " is ready"
            : m.Status == null ? "can't check right now" : "up to date";
        VersionLine.Text = "Belvafen " + version + " · " + updateLine;
    }

    private void OnPhoto(object sender, RoutedEventArgs e) => Model?.OpenSheet(Sheet.Photo);
}
