/*
 * Shows one of five onboarding panels, picked by the model's Stage, and fills that panel's text
 * from the model each time Render is called. Render is the only entry point: it sets the
 * visibility of every panel, fills in only the visible one, and when the stage differs from the
 * last one rendered it queues a single focus or scroll step. Button handlers pass the action to
 * the model and leave redrawing to later Render calls. The exceptions are clearing and focusing
 * the connect inputs, which the handlers do themselves.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Belvafen.Agent.Tray.Widget;
using Belvafen.Agent.Core.Work;

namespace Belvafen.Agent.Tray.Views;

/// <summary>
/// Five stages in the one window: connect this PC with a Member ID, the monitoring consent
/// notice, a welcome to the new worker, the removed screen, and the not-running note. Each stage
/// shows exactly one panel.
/// </summary>
public partial class OnboardView : UserControl
{
    /// <summary>
    /// The last stage rendered. It is null until the first Render, so the first call always queues
    /// FirstFocus. After that, FirstFocus is queued only when the stage changes, not on every
    /// redraw within one stage.
    /// </summary>
    private Stage? _shown;

    public OnboardView() => InitializeComponent();

    public TrayModel? Model { get; set; }

    public void Render()
    {
        var m = Model;
        if (m is null) return;
        var s = m.Stage;
        ConnectPanel.Visibility = Show(s == Stage.Connect);
        ConsentPanel.Visibility = Show(s == Stage.Consent);
        WelcomePanel.Visibility = Show(s == Stage.Welcome);
        RemovedPanel.Visibility = Show(s == Stage.Removed);
        NotRunningPanel.Visibility = Show(s == Stage.NotRunning);

        switch (s)
        {
            case Stage.Connect:
                // A null Status counts as not removed, so only a confirmed removal changes the
                // title to ask for a new Member ID.
                ConnectTitle.Text = m.Status?.Removed == true
                    ? "Connect with a new Member ID"
                    : "Connect this PC";
                ConnectButton.IsEnabled = !m.ConnectBusy;
                // While a connect is running, the button shows the progress text. If the model's
                // message is exactly the still-trying resource string, the longer label is used;
                // otherwise the short one is.
                ConnectButton.Content = m.ConnectBusy
                    ? (m.ConnectMessage == Tray.Resources.Strings.ConnectStillTrying ? "Still trying to reach Belvafen…" : "Connecting…")
                    : "Connect";
                ConnectMessage.Text = m.ConnectMessage;
                ConnectMessage.SetResourceReference(TextBlock.ForegroundProperty,
                    m.ConnectError ? "Z.RedText" : "Z.Muted");
                // The message line is shown only when it has text and either reports an error or
                // no connect is running. For example, a running connect with the still-trying
                // message and no error gives a still-trying button and a collapsed message line.
                ConnectMessage.Visibility = Show(m.ConnectMessage.Length > 0
                    && (m.ConnectError || !m.ConnectBusy));
                break;

            case Stage.Consent:
                RenderConsent(m);
                break;

            case Stage.Welcome:
                RenderWelcome(m);
                break;

            case Stage.Removed:
                RemovedTitle.Text = m.CompanyStart + " removed this PC from Belvafen";
                break;

            case Stage.NotRunning:
                NotRunningTitle.Text = Tray.Resources.Strings.NotRunningTitle;
                NotRunningBody.Text = Tray.Resources.Strings.Format(Tray.Resources.Strings.NotRunningBody, m.OwnerName);
                break;
        }

        if (_shown != s)
        {
            _shown = s;
            // This is deferred at Loaded priority so it runs after the pending layout and render
            // work that makes the new panel visible, because collapsed controls cannot take focus.
            Dispatcher.BeginInvoke(() => FirstFocus(s), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private void FirstFocus(Stage s)
    {
        // On Connect, focus goes to the email box when it is empty, otherwise to the Member ID
        // box. On Consent, only the scroll position is reset, so the notice is read from its
        // start.
        if (s == Stage.Connect)
        {
            (EmailInput.Text.Length == 0 ? EmailInput : MemberIdInput).Focus();
        }
        else if (s == Stage.Consent)
        {
            ConsentScroller.ScrollToTop();
        }
    }

    private void RenderConsent(TrayModel m)
    {
        var n = m.Notice;
        ConsentIntro.Text = n.Intro;
        SeesHeading.Text = n.SeesHeading;
        Bullets(SeesList, n.Sees);
        SeesMore.Text = n.SeesMore;
        NeverHeading.Text = n.NeverHeading;
        Bullets(NeverList, n.Never);
        DeclineHeading.Text = n.DeclineHeading;
        DeclineBody.Text = n.DeclineBody;
        ConsentFooter.Text = "Choosing \"I agree\" is your consent to the Privacy Policy. You can withdraw it later under Me, in Policies & terms.";
    }

    /// <summary>
    /// The panel is cleared first, so repeated Renders rebuild the list instead of adding to it,
    /// and an empty sequence leaves the panel empty. Each item becomes a two-column grid, with the
    /// bullet in a fixed 16-unit column and the text in the remaining width.
    /// </summary>
    internal static void Bullets(Panel panel, IEnumerable<string> items)
    {
        panel.Children.Clear();
        foreach (var item in items)
        {
            var g = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.Children.Add(Ui.Text("•", 12.5, null, "Z.Ink2", false));
            var t = Ui.Text(item, 12.5, fg: "Z.Ink2");
            Grid.SetColumn(t, 1);
            g.Children.Add(t);
            panel.Children.Add(g);
        }
    }

    private void RenderWelcome(TrayModel m)
    {
        // Declined consent switches the icon to warning colours and the text to a monitoring-off
        // message. Every other consent state gets the all-set wording.
        var off = m.Consent == ConsentState.Declined;
        WelcomeIcon.SetResourceReference(Border.BackgroundProperty, off ? "Z.WarnTint" : "Z.OkTint");
        WelcomeTick.SetResourceReference(Shape.StrokeProperty, off ? "Z.Warn" : "Z.Ok");
        WelcomeTitle.Text = off ? "You’re connected" : "You’re all set";
        WelcomeBody.Text = off
            ? "Monitoring is off on this PC: nothing about what you do is recorded. Start day, breaks, tasks and chat still work, and you can agree later under Me, in Policies & terms."
            : "Belvafen lives in your taskbar, bottom right, and starts with Windows. Here is how a day works.";

        // The tips are rebuilt from scratch on every Render. The work-hours tip is added only when
        // WorkHoursOn is set, so the list holds two or three entries.
        Tips.Children.Clear();
        var boss = m.OwnerFirstStart;
        var tips = new List<(string Geom, string Head, string Detail)>();
        if (m.WorkHoursOn)
        {
            tips.Add(("M12 7v5l3 2M12 3a9 9 0 1 0 0 18 9 9 0 0 0 0-18z", "Press Start day when you begin work", "Take a break and End day ask for a reason. " + boss + " sees it with the time."));
        }
        tips.Add(("M4 5a1 1 0 0 1 1-1h14a1 1 0 0 1 1 1v14a1 1 0 0 1-1 1H5a1 1 0 0 1-1-1zM8.5 12.5l2.5 2.5 4.5-5", "Tasks from " + m.OwnerFirst + " land in Tasks", "Start or finish one with a single tap. Messages are in Chat."));
        tips.Add(("M5 4h14a2 2 0 0 1 2 2v12a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2zM8 15h8", "Close or minimize it any time", "Belvafen keeps running in the taskbar. Click the Z icon or press Ctrl+Alt+Z to open it."));
        for (var i = 0; i < tips.Count; i++)
        {
            var (geom, head, detail) = tips[i];
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            var tile = Ui.Tile(geom, 32, "Z.OrangeTint", "Z.OrangeInk", 9, 16);
            tile.Margin = new Thickness(0, 0, 12, 0);
            tile.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(tile);
            var body = new StackPanel();
            body.Children.Add(Ui.Text(head, 13.5, FontWeights.SemiBold));
            body.Children.Add(Ui.Text(detail, 12, fg: "Z.Muted"));
            Grid.SetColumn(body, 1);
            row.Children.Add(body);
            // Only rows before the last get a bottom divider. With three tips, rows 0 and 1 have a
            // 1-unit bottom border and row 2 has none.
            var card = new Border
            {
                Padding = new Thickness(14, 12, 14, 12),
                BorderThickness = new Thickness(0, 0, 0, i < tips.Count - 1 ? 1 : 0)
            };
            card.SetResourceReference(Border.BorderBrushProperty, "Z.LineSoft");
            card.Child = row;
            Tips.Children.Add(card);
        }
    }

    private static Visibility Show(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Any edit to either input clears a connect error that is being shown.
    /// </summary>
    private void OnConnectInput(object sender, TextChangedEventArgs e) => Model?.ClearConnectError();

    private async void OnConnect(object sender, RoutedEventArgs e)
    {
        if (Model is not { } m) return;
        // The callback lets the model write an ID into the Member ID box.
        await m.ConnectAsync(EmailInput.Text, MemberIdInput.Text,
            id => MemberIdInput.Text = id);
        // After a failed attempt, focus goes to the email box if it is blank once trimmed,
        // otherwise to the Member ID box.
        if (m.ConnectError)
        {
            (EmailInput.Text.Trim().Length == 0 ? EmailInput : MemberIdInput).Focus();
        }
    }

    private void OnAgree(object sender, RoutedEventArgs e) => Model?.Agree();

    private void OnDecline(object sender, RoutedEventArgs e) => Model?.Decline();

    private void OnNotNow(object sender, RoutedEventArgs e)
    {
        // The window is tucked away only when this view is hosted in a WidgetWindow; anywhere
        // else, only the model call happens.
        Model?.ConsentNotNow();
        (Window.GetWindow(this) as WidgetWindow)?.TuckAway();
    }

    private void OnStartApp(object sender, RoutedEventArgs e) => Model?.StartApp();

    private void OnReconnect(object sender, RoutedEventArgs e)
    {
        // The inputs are cleared before the model call, so a later Connect stage starts with empty
        // boxes.
        EmailInput.Text = "";
        MemberIdInput.Text = "";
        Model?.Reconnect();
    }

    private async void OnRetry(object sender, RoutedEventArgs e)
    {
        if (Model is not { } m) return;
        // The button stays disabled while the status refresh is awaited, so a second click cannot
        // start another refresh.
        RetryButton.IsEnabled = false;
        await m.RefreshStatusAsync();
        RetryButton.IsEnabled = true;
    }

    private void OnPrivacyPolicy(object sender, RoutedEventArgs e) => TrayModel.OpenLink("https://vendor.example/legal/privacy");
}
