/*
 * Draws the tray's secondary screens (hours, settings, notifications, help, privacy and shared
 * files) from a TrayModel, and sends the user's choices back to that model. Render is the entry
 * point. It shows the one panel that matches Model.Push, collapses the rest, and rebuilds only
 * that panel's generated children. While it runs, the _syncing flag is true, so the IsChecked
 * values it sets on toggles and radio buttons are not saved back as user choices. The click and
 * toggle handlers call model methods such as SaveSettings, TogglePause or SetPrivacyTab and do not
 * redraw the panels themselves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Work;
using Belvafen.Agent.Tray.Widget;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Control = System.Windows.Controls.Control;
using FontFamily = System.Windows.Media.FontFamily;
using Orientation = System.Windows.Controls.Orientation;
using UserControl = System.Windows.Controls.UserControl;

namespace Belvafen.Agent.Tray.Views;

/// <summary>Settings, notifications and info.</summary>
public partial class PushView : UserControl
{
    /// <summary>
    /// True only while Render is running. OnToggle, OnSize, OnPrivacyTab and the ask-where switch
    /// handlers return early when it is set, so state applied by code is not mistaken for a user
    /// change.
    /// </summary>
    bool _syncing;

    /// <summary>
    /// While this is null, Render draws nothing and every handler does nothing.
    /// </summary>
    public TrayModel? Model { get; set; }

    public PushView() => InitializeComponent();

    // ---- Shared -------------------------------------------------------------

    public void Render()
    {
        var m = Model;
        // With no model the panels keep whatever they last showed.
        if (m is null) return;

        // The finally block clears the flag even if a screen throws while rendering. Without it,
        // every later toggle by the user would be ignored.
        _syncing = true;
        try
        {
            RenderScreens(m);
        }
        finally
        {
            _syncing = false;
        }
    }

    void RenderScreens(TrayModel m)
    {
        // At most one panel becomes visible. A Push value outside these six collapses all of them,
        // and the switch below then draws nothing.
        TimePanel.Visibility = Show(m.Push == Push.Time);
        SettingsPanel.Visibility = Show(m.Push == Push.Settings);
        NotifPanel.Visibility = Show(m.Push == Push.Notifications);
        HelpPanel.Visibility = Show(m.Push == Push.Help);
        PrivacyPanel.Visibility = Show(m.Push == Push.Privacy);
        SharedPanel.Visibility = Show(m.Push == Push.SharedFiles);

        // Only the visible screen is rebuilt, so a hidden screen's generated content stays as it
        // was until that screen is shown and rendered again.
        switch (m.Push)
        {
            case Push.Time: RenderTime(m); break;
            case Push.Settings: RenderSettings(m); break;
            case Push.Notifications: RenderNotifications(m); break;
            case Push.Help: RenderHelp(m); break;
            case Push.Privacy: RenderPrivacy(m); break;
            case Push.SharedFiles: RenderShared(m); break;
        }
    }

    /// <summary>
    /// Collapsed rather than Hidden, so hidden panels take no layout space.
    /// </summary>
    static Visibility Show(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    // ---- Your hours ---------------------------------------------------------

    void RenderTime(TrayModel m)
    {
        var week = m.Week;

        // Each tuple becomes one card. When DayStarted is null the start time shows a dash. The
        // last value sums the week's Hours, for example 8 + 7.5 + 6 = 21.5, and formats it through
        // TimeSpan.FromHours and DayLog.HoursMinutes.
        var tiles = new (string Label, string Value)[]
        {
            ("Worked today", DayLog.HoursMinutes(m.Worked)),
            ("Breaks today", m.BreaksToday.ToString()),
            ("Started at", m.DayStarted?.ToLocalTime().ToString("h:mm tt") ?? "—"),
            ("Last 5 tiles", DayLog.HoursMinutes(TimeSpan.FromHours(week.Sum(d => d.Hours)))),
        };

        // Clearing first stops a repeated Render from adding the cards a second time.
        TimeTiles.Children.Clear();
        foreach (var (label, value) in tiles)
        {
            var stack = new StackPanel();
            stack.Children.Add(Ui.Text(label, 12, null, "Z.Ink3"));
            var big = Ui.Text(value, 17, FontWeights.Bold, "Z.Ink");
            // FindResource throws if the key isn't in any resource dictionary in scope, so the
            // Z.Mono font must be defined.
            big.FontFamily = (FontFamily)FindResource("Z.Mono");
            stack.Children.Add(big);

            var tile = Ui.Card(stack, 14, new Thickness(12));
            tile.Margin = new Thickness(4);
            TimeTiles.Children.Add(tile);
        }

        // The timeline uses HomeView's drawing helper. The empty message appears only when there
        // are no timeline entries.
        HomeView.RenderTimeline(TimeTimeline, m.Timeline);
        TimeEmpty.Visibility = Show(m.Timeline.Count == 0);

        // Bars and day labels are two parallel panels filled in the same loop, so the nth bar
        // stays matched with the nth day name.
        WeekBars.Children.Clear();
        WeekDays.Children.Clear();
        foreach (var d in week)
        {
            var column = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Bottom, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };

            var h = Ui.Text(d.Hours.ToString("0.0"), 12, null, "Z.Ink3");
            h.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            h.FontFamily = (FontFamily)FindResource("Z.Mono");
            column.Children.Add(h);

            // The height scales 9 hours to 84 pixels. For example, 4.5 h gives round(0.5 × 84) =
            // 42, and 10.8 h gives 101, taller than 84. Zero or tiny values are held at 2 so every
            // day still shows a sliver.
            var bar = new Border
            {
                Width = 30,
                Height = Math.Max(2, Math.Round(d.Hours / 9 * 84)),
                CornerRadius = new CornerRadius(6, 6, 0, 0),
                Margin = new Thickness(0, 4, 0, 0),
            };
            // A resource reference rather than a fixed brush, so the bar recolours when the theme
            // dictionary changes without another render. Only today's bar uses the orange key.
            bar.SetResourceReference(Border.BackgroundProperty, d.IsToday ? "Z.Orange" : "Z.Inv");
            column.Children.Add(bar);
            WeekBars.Children.Add(column);

            var day = Ui.Text(d.Day, 12, null, "Z.Muted");
            day.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            WeekDays.Children.Add(day);
        }
        // Screen readers get the whole chart as one sentence, such as "Mon 8.0, Tue 7.5". The
        // "0.0" format follows the current culture's decimal separator.
        AutomationProperties.SetName(WeekBars, "Hours worked: " + string.Join(", ", week.Select(d => $"{d.Day} {d.Hours:0.0}")));

        TimeNote.Text =
            "Worked time comes only from your Start day, Take a break and End day buttons. " +
            $"{m.OwnerFirstStart} also sees \"Active on PC\": time the PC was in use (keyboard or mouse), not what was done.";
    }

    // ---- Settings -----------------------------------------------------------

    void RenderSettings(TrayModel m)
    {
        // These IsChecked writes raise Checked and Unchecked events. OnToggle and OnSize ignore
        // those events because Render holds _syncing true.
        var s = m.Settings;
        NotifyOn.IsChecked = s.NotifyOn;
        NotifySub.Text = "New tasks, messages and answers from " + m.OwnerFirst;
        DueRemind.IsChecked = s.DueRemind;
        DayRemind.IsChecked = s.DayRemind;
        DarkMode.IsChecked = s.Dark;
        // Under a high-contrast theme the dark switch still shows the saved value but can't be
        // changed.
        DarkMode.IsEnabled = !HighContrastTheme.IsHighContrast;
        // The two size buttons are always set to opposite states from the single TextLarge flag.
        SizeStandard.IsChecked = !s.TextLarge;
        SizeLarge.IsChecked = s.TextLarge;

        RenderFilesSettings(m);
        RunsWithWindows.Text =
            "Belvafen starts when you sign in to this PC and stays in the taskbar, bottom right. " +
            $"{m.CompanyStart} manages this, so it can't be switched off here.";
    }

    /// <summary>
    /// One handler is shared by several switches and tells them apart by control Name. Any name
    /// other than the three listed writes the Dark setting.
    /// </summary>
    void OnToggle(object sender, RoutedEventArgs e)
    {
        if (_syncing || Model is not { } m || sender is not ToggleButton toggle) return;

        var on = toggle.IsChecked == true;
        // Each branch builds a copy of the current settings with one property changed, and the
        // whole value is then passed to SaveSettings.
        var s = toggle.Name switch
        {
            "NotifyOn" => m.Settings with { NotifyOn = on },
            "DueRemind" => m.Settings with { DueRemind = on },
            "DayRemind" => m.Settings with { DayRemind = on },
            _ => m.Settings with { Dark = on },
        };
        m.SaveSettings(s);
    }

    /// <summary>
    /// The handler reads SizeLarge's state rather than the sender's. Either size button firing
    /// gives the same result: TextLarge is true exactly when SizeLarge is checked.
    /// </summary>
    void OnSize(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        // The null-conditional call skips saving when there is no model.
        Model?.SaveSettings(Model.Settings with { TextLarge = SizeLarge.IsChecked == true });
    }

    // ---- Files Belvafen has shared --------------------------------------------

    string _filesShown = "";

    void RenderFilesSettings(TrayModel m)
    {
        // On PCs where files are unsupported, the whole section is hidden and nothing below is
        // built.
        FilesSection.Visibility = Show(m.FilesSupported);

        // The saved choices and the count of files you share; the rows only redraw when one changes.
        var shown = $"{m.SaveFolder}|{m.Settings.AskWhere}|{m.SharedFiles.Count}|{HighContrastTheme.IsDark}";
        // The key joins the save folder, the ask-where flag, the shared count and the dark-theme
        // state with "|". _filesShown starts empty, so the first supported render always builds
        // the rows. Later renders rebuild them only when one of these four parts differs.
        if (!m.FilesSupported || shown == _filesShown) return;
        _filesShown = shown;

        // The rows are built in code, so clearing first avoids duplicates on each rebuild.
        FilesSettings.Children.Clear();

        // Two columns: the label stack takes the remaining width and the button keeps its natural
        // size.
        var folder = new Grid { Margin = new Thickness(14, 12, 14, 12) };
        folder.ColumnDefinitions.Add(new ColumnDefinition());
        folder.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        text.Children.Add(Ui.Text("Save files to", 13.5, FontWeights.SemiBold, "Z.Ink"));
        // A shortened label from FolderLabel is shown and trimmed if it is still too long. The
        // full path stays available in the tooltip and the automation name.
        var path = Ui.Text(TrayModel.FolderLabel(m.SaveFolder), 12, null, "Z.Muted", trim: true);
        path.ToolTip = m.SaveFolder;
        text.Children.Add(path);
        folder.Children.Add(text);

        // The lambda captures the model passed in, so the dialog updates the model that was
        // current when the row was built.
        var change = Tv.Btn("Change…", false, () => ChooseFolder(m), "Change where files are saved");
        change.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        Grid.SetColumn(change, 1);
        folder.Children.Add(change);

        AutomationProperties.SetName(folder, "Save files to: " + m.SaveFolder);
        FilesSettings.Children.Add(folder);

        // IsChecked is set in the initializer, before any handler is attached, so building the
        // switch never calls SetAskWhere.
        var ask = new ToggleButton { Style = (Style)FindResource("Z.SwitchRow"), IsChecked = m.Settings.AskWhere };
        var askText = new StackPanel();
        askText.Children.Add(new TextBlock { Text = "Ask where to save each file", FontWeight = FontWeights.SemiBold });
        askText.Children.Add(Ui.Text("Download asks for a folder and a name each time", 12, null, "Z.Muted", wrap: true));
        ask.Content = askText;
        AutomationProperties.SetName(ask, "Ask where to save each file");
        // Both handlers still check _syncing. The switch is built during Render, and any state
        // change raised then must not be saved.
        ask.Checked += (_, _) => { if (!_syncing) m.SetAskWhere(true); };
        ask.Unchecked += (_, _) => { if (!_syncing) m.SetAskWhere(false); };
        FilesSettings.Children.Add(ask);

        var shared = new Grid { Margin = new Thickness(14, 12, 14, 12) };
        shared.ColumnDefinitions.Add(new ColumnDefinition());
        shared.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var sharedText = new StackPanel();
        sharedText.Children.Add(Ui.Text("My shared files", 13.5, FontWeights.SemiBold, "Z.Ink"));
        // Plural for example: 1 gives "1 file others can…" and 3 gives "3 files others can…". 0
        // uses the separate "None right now" text.
        sharedText.Children.Add(Ui.Text(
            m.SharedFiles.Count == 0
                ? "None right now"
                : $"{m.SharedFiles.Count} file{(m.SharedFiles.Count == 1 ? "" : "s")} others can download from this PC", 12, null, "Z.Muted", wrap: true));
        shared.Children.Add(sharedText);

        // A right-pointing chevron drawn from path data at size 14 and stroke 2, signalling that
        // the row opens another screen.
        var arrow = Ui.Glyph("M9 6l6 6-6 6", 14, "Z.Muted", 2);
        arrow.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        Grid.SetColumn(arrow, 1);
        shared.Children.Add(arrow);

        // The whole grid becomes one bare button that switches the view to the shared-files
        // screen. Stretch lets the chevron sit at the right edge.
        var row = Tv.Bare(shared, () => m.Open(Push.SharedFiles), "My shared files");
        row.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        FilesSettings.Children.Add(row);
    }

    void ChooseFolder(TrayModel m)
    {
        // OpenFolderDialog is the WPF folder picker. Multiselect is off, so FolderName holds the
        // single chosen folder.
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Save files to",
            Multiselect = false,
        };
        // The dialog starts in the current save folder only if it still exists. Otherwise it falls
        // back to its own default location.
        if (System.IO.Directory.Exists(m.SaveFolder)) dialog.InitialDirectory = m.SaveFolder;
        // ShowDialog returns true only when a folder is confirmed. Cancelling leaves the saved
        // folder unchanged.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            m.SetSaveFolder(dialog.FolderName);
    }

    // The files this PC shares, each with a working Stop sharing.
    void RenderShared(TrayModel m)
    {
        // Unlike the files settings, this list has no change key and is rebuilt on every render of
        // this screen.
        SharedList.Children.Clear();

        var hint = Ui.Text("Kept on your PC. Others download it from here while your PC is on.", 12.5, null, "Z.Ink2", wrap: true);
        hint.Margin = new Thickness(4, 0, 4, 12);
        SharedList.Children.Add(hint);

        var files = m.SharedFiles;
        // With nothing shared, the screen shows the hint and a message but no card.
        if (files.Count == 0)
        {
            var empty = Ui.Text("You aren’t sharing any files right now.", 13, null, "Z.Muted", wrap: true);
            empty.Margin = new Thickness(4, 8, 4, 0);
            SharedList.Children.Add(empty);
            return;
        }

        var card = new StackPanel();
        // All rows share one card, and each row's bottom border separates it from the next.
        foreach (var file in files) card.Children.Add(SharedRow(m, file));
        SharedList.Children.Add(Ui.Card(card));
    }

    /// <summary>One shared file: its type, the room it went to, and a working Stop sharing.</summary>
    internal static FrameworkElement SharedRow(TrayModel m, SharedFile f)
    {
        // Three columns: icon (auto), name and detail (fills), and the action (auto).
        var row = new Grid { Margin = new Thickness(14, 10, 10, 10) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The icon kind comes from the file name alone, through ChatFiles.IconKind.
        var icon = Ui.Tile(FileCard.IconData(ChatFiles.IconKind(f.Name)), 32, "Z.OrangeTint", "Z.OrangeInk", 8, 16);
        icon.Margin = new Thickness(0, 0, 10, 0);
        icon.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        row.Children.Add(icon);

        var text = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var name = Ui.Text(f.Name, 13.5, FontWeights.SemiBold, "Z.Ink", trim: true);
        name.ToolTip = f.Name;
        text.Children.Add(name);

        // The room is the stored ChatName, or a lookup by ChatKey when that is null. The date uses
        // the invariant culture, so the month is always an English abbreviation, such as "3 Mar",
        // whatever the PC's locale.
        var detail = $"{f.ChatName ?? m.ChatName(f.ChatKey)} · {f.CreatedAt.ToLocalTime().ToString("d MMM", CultureInfo.InvariantCulture)} · {ChatFiles.FormatSize(f.Size)}";
        text.Children.Add(Ui.Text(detail, 12, null, "Z.Muted", trim: true));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        // A file in the "stopped" state shows a plain "Stopping…" label instead of the button, so
        // Stop sharing can't be pressed for it again. Every other state gets the button.
        FrameworkElement action = f.State == "stopped"
            ? Ui.Text("Stopping…", 12, null, "Z.Muted")
            : Tv.Btn("Stop sharing", false, () => m.StopSharing(f.Id), "Stop sharing: " + f.Name);
        action.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        action.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(action, 2);
        row.Children.Add(action);

        // The automation name joins the file name and the same detail line shown on screen.
        AutomationProperties.SetName(row, f.Name + ", " + detail);

        // A one-pixel bottom border acts as the row divider. Its brush is a resource reference, so
        // it follows theme changes.
        var border = new Border { Child = row, BorderThickness = new Thickness(0, 0, 0, 1) };
        return Ui.Res(border, Border.BorderBrushProperty, "Z.Line");
    }

    // ---- Notifications ------------------------------------------------------

    void RenderNotifications(TrayModel m)
    {
        // When Paused is true, the title reads PausedUntil with a null-forgiving Value, so the
        // model must supply a time whenever Paused is true.
        var paused = m.Paused;
        PauseTitle.Text = paused ? $"Paused until {m.Settings.PausedUntil!.Value.ToLocalTime():h:mm tt}" : "Pause notifications for 1 hour";
        PauseSub.Text = paused ? "Tap to turn them back on now. Missed ones still collect below." : "For meetings or focus time. They still collect below.";
        // Background and border keys switch to the warning pair while notifications are paused.
        PauseButton.SetResourceReference(Control.BackgroundProperty, paused ? "Z.WarnSoft" : "Z.Surface");
        PauseButton.SetResourceReference(Control.BorderBrushProperty, paused ? "Z.WarnLine" : "Z.Line");
        // The button's accessible name is copied from the title, so screen readers hear the
        // current state, for example "Paused until 3:30 PM".
        AutomationProperties.SetName(PauseButton, PauseTitle.Text);

        var notices = m.NoticeList;
        // Counts the entries not yet read. The unread row is hidden when that count is 0.
        var unread = notices.Count(n => !n.Read);
        UnreadRow.Visibility = Show(unread > 0);
        UnreadLine.Text = $"{unread} unread";

        NotifList.Children.Clear();
        foreach (var n in notices)
            NotifList.Children.Add(NoticeRow(m, n));

        NoNotifs.Visibility = Show(notices.Count == 0);
    }

    /// <summary>
    /// Read entries get a surface-coloured dot and lighter text. Unread entries get an orange dot,
    /// bold title and link-coloured time.
    /// </summary>
    static Button NoticeRow(TrayModel m, NoticeEntry n)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var dot = Ui.Dot(8, n.Read ? "Z.Surface" : "Z.Orange");
        dot.Margin = new Thickness(0, 0, 12, 0);
        grid.Children.Add(dot);

        var text = new StackPanel();
        text.Children.Add(Ui.Text(n.Title, 13.5, n.Read ? FontWeights.Medium : FontWeights.Bold, n.Read ? "Z.Ink3" : "Z.Ink", trim: true));
        text.Children.Add(Ui.Text(n.Body, 12, null, "Z.Muted", trim: true));
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var time = Ui.Text(n.At.ToLocalTime().ToString("h:mm tt"), 12, n.Read ? FontWeights.Normal : FontWeights.SemiBold, n.Read ? "Z.Muted" : "Z.Link");
        // The method is static and has no element to search from, so it looks up the mono font in
        // application resources.
        time.FontFamily = (FontFamily)Application.Current.FindResource("Z.Mono");
        time.Margin = new Thickness(8, 0, 0, 0);
        time.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        Grid.SetColumn(time, 2);
        grid.Children.Add(time);

        // The spoken name starts with "Unread." only for unread entries, for example "Unread. New
        // task. Check the report. 9:05 AM". Clicking hands the entry to OpenNotice.
        return Ui.Button(grid, "Z.ListItem", () => m.OpenNotice(n), $"{(n.Read ? "" : "Unread. ")}{n.Title}. {n.Body}. {n.At.ToLocalTime():h:mm tt}");
    }

    /// <summary>
    /// These click handlers don't check _syncing, because Render never sets the pause or mark-all
    /// buttons in a way that raises Click.
    /// </summary>
    void OnPause(object sender, RoutedEventArgs e) => Model?.TogglePause();
    void OnMarkAll(object sender, RoutedEventArgs e) => Model?.MarkAllRead();

    // ---- Help ---------------------------------------------------------------

    void RenderHelp(TrayModel m)
    {
        HelpList.Children.Clear();

        // The draft is set before switching tabs, so the chat opens with the help message already
        // typed.
        HelpList.Children.Add(Ui.ListRow(null, "Ask " + m.OwnerName, "For tasks, your hours, or if Belvafen stops working", () =>
        {
            m.Draft = "Hi " + m.OwnerFirst + ", I need help with Belvafen: ";
            m.Go(Tab.Chat);
        }, "›"));

        HelpList.Children.Add(Ui.ListRow(null, "Belvafen help centre", "Short guides: starting your day, tasks, breaks",
            () => TrayModel.OpenLink("https://vendor.example/help"), "↗"));

        HelpList.Children.Add(Ui.ListRow(null, "Write to the Belvafen team", "support@vendor.example · read by Belvafen, not your employer",
            () => TrayModel.OpenLink("mailto:support@vendor.example"), "↗"));

        Ui.EndList(HelpList);
    }

    // ---- Privacy ------------------------------------------------------------

    void RenderPrivacy(TrayModel m)
    {
        // Only the radio button matching PrivacyTab is checked. Any value other than the four
        // listed leaves all of them unchecked but still draws the "pc" content through the default
        // branch.
        TabPc.IsChecked = m.PrivacyTab == "pc";
        TabRights.IsChecked = m.PrivacyTab == "rights";
        TabFair.IsChecked = m.PrivacyTab == "fair";
        TabTerms.IsChecked = m.PrivacyTab == "terms";

        var company = m.CompanyStart;
        // PolicyBody is emptied first. Heading reads its child count, so the first heading gets no
        // top margin.
        PolicyBody.Children.Clear();
        switch (m.PrivacyTab)
        {
            case "rights":
                Section("Who controls your data", company + " decides what Belvafen records on this PC and who can see it. MELBEREL, the company behind Belvafen, runs the service for them.");
                Section("See, correct or delete it", $"Ask {company} ({m.OwnerName}). They can see, correct or delete what Belvafen holds about you. You can withdraw your agreement at any time below.");
                Section("How long it's kept", "While " + company + "'s account is active, unless they ask Belvafen to delete it sooner.");
                Section("Your own to-dos", company + "'s admins can read your light and team to-dos, and MELBEREL operates the service. They stop your PC sharing, but don't delete past to-dos. If you add or edit a private to-do, it's kept private: not shared with others and deleted when you delete it, though MELBEREL can show it again if Belvafen or the law requires. To-dos from before this update stay on this PC until you edit one. Deleting a to-do erases its text. You won't be penalised for tasks you don't finish.");
                Section("Never sold", $"Belvafen never sells your data or uses it for advertising. It's encrypted in transit and at rest, and only {company} and MELBEREL's operators under a confidentiality obligation can access it.");
                Link("Full Privacy Policy", "https://vendor.example/legal/privacy");
                break;

            case "fair":
                Section("What Belvafen is for", "Protecting company data on work PCs the company owns or manages, with the knowledge of the people who use them.");
                Heading("What your employer may not do with Belvafen");
                List("Monitor you without telling you", "Monitor your personal devices", "Look at your personal accounts or messages", "Use it to harass or control anyone");
                Section("If something feels wrong", "Write to support@vendor.example. The Belvafen team reads it, not your employer.");
                Link("Full Acceptable Use Policy", "https://vendor.example/legal/acceptable-use");
                break;

            case "terms":
                Heading("Terms of Service, in short");
                List(
                    company + " holds the Belvafen account and accepted Belvafen\u2019s Terms of Service. You use Belvafen as part of your work there.",
                    "Belvafen only runs on work PCs. Ask " + m.OwnerFirst + " if you need it removed.",
                    "Your rights in the Privacy Policy and under the law come first. The terms don\u2019t take them away.",
                    "Belvafen may sometimes be briefly unavailable for updates or fixes. Your times stay saved on this PC until it\u2019s back.",
                    company + " can remove this PC at any time. Belvafen then stops recording here.");
                Section("Questions about the terms", "Write to support@vendor.example. The Belvafen team answers, not your employer.");
                Link("Full Terms of Service", "https://vendor.example/legal/terms");
                break;

            default:
                // The default tab's headings and lists come from the model's notice data rather
                // than fixed strings.
                var notice = m.Notice;
                Heading(notice.SeesHeading);
                List(notice.Sees);
                var more = Ui.Text(notice.SeesMore, 12, null, "Z.Muted", wrap: true);
                more.Margin = new Thickness(0, 0, 0, 8);
                PolicyBody.Children.Add(more);
                Heading(notice.NeverHeading);
                List(notice.Never);
                break;
        }

        // Without a consent record, the agreed date falls back to the model's current time.
        var record = m.ConsentRecord;
        var agreed = m.Consent == ConsentState.Given;
        ConsentLine.Text = agreed
            ? $"You agreed on {(record?.AcceptedAt ?? m.Now).ToLocalTime():d MMM yyyy}. You can withdraw any time."
            : "You chose not to agree. Monitoring is off on this PC.";

        // ConfirmWithdraw shows either the consent button or the withdraw confirmation panel,
        // never both.
        ConsentButton.Visibility = Show(!m.ConfirmWithdraw);
        ConsentButton.Content = agreed ? "Withdraw" : "I agree now";
        ConsentButton.Style = (Style)FindResource(agreed ? "Z.BtnSm" : "Z.BtnSm.Pri");

        WithdrawConfirm.Visibility = Show(m.ConfirmWithdraw);
        WithdrawText.Text = $"If you withdraw, Belvafen stops recording on this PC and {m.Company} sees that you withdrew. Start day, breaks, tasks and chat keep working.";
    }

    /// <summary>
    /// Every heading has a bottom margin of 6, and every heading except the first in PolicyBody
    /// also gets a top margin of 6.
    /// </summary>
    void Heading(string text)
    {
        var heading = Ui.Text(text, 13, FontWeights.Bold, "Z.Ink", wrap: true);
        heading.Margin = new Thickness(0, PolicyBody.Children.Count == 0 ? 0 : 6, 0, 6);
        PolicyBody.Children.Add(heading);
    }

    /// <summary>A short heading with its paragraph underneath; used by the privacy tabs.</summary>
    void Section(string title, string body)
    {
        // The heading and paragraph are added straight to PolicyBody, in that order, after
        // whatever is already there.
        Heading(title);
        var paragraph = Ui.Text(body, 13, null, "Z.Ink2", wrap: true);
        paragraph.Margin = new Thickness(0, 0, 0, 6);
        PolicyBody.Children.Add(paragraph);
    }

    /// <summary>A bulleted list.</summary>
    void List(params IEnumerable<string> items)
    {
        // Because the parameter is a params collection, callers can pass separate strings or an
        // existing sequence such as notice.Sees.
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        OnboardView.Bullets(stack, items);
        PolicyBody.Children.Add(stack);
    }

    /// <summary>A button that reads as a web link.</summary>
    void Link(string text, string url)
    {
        // Opening the address is left to TrayModel.OpenLink. The 44-pixel minimum height keeps the
        // link easy to hit.
        var link = Ui.Button(text, "Z.LinkBtn", () => TrayModel.OpenLink(url));
        link.MinHeight = 44;
        PolicyBody.Children.Add(link);
    }

    /// <summary>
    /// The tab key comes from the sender's string Tag. A sender without one is ignored.
    /// </summary>
    void OnPrivacyTab(object sender, RoutedEventArgs e)
    {
        // The radio buttons checked by code during Render would otherwise call SetPrivacyTab
        // again.
        if (_syncing) return;
        if (sender is FrameworkElement { Tag: string tab })
        {
            Model?.SetPrivacyTab(tab);
            // Scrolls back to the top so a newly chosen tab is read from its beginning.
            PrivacyScroller.ScrollToTop();
        }
    }

    /// <summary>
    /// Withdrawing takes two steps. This button only asks the model to show the confirmation, and
    /// OnWithdraw or OnKeep then settles it. Agreeing takes effect at once.
    /// </summary>
    void OnConsentButton(object sender, RoutedEventArgs e)
    {
        if (Model is not { } m) return;
        if (m.Consent == ConsentState.Given) m.AskWithdraw(true);
        else m.AgreeNow();
    }

    /// <summary>
    /// Withdraw is reached only from the confirmation panel. Keep closes that panel without
    /// changing consent.
    /// </summary>
    void OnWithdraw(object sender, RoutedEventArgs e) => Model?.Withdraw();
    void OnKeep(object sender, RoutedEventArgs e) => Model?.AskWithdraw(false);
}
