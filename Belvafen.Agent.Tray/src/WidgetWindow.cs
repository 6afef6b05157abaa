using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Belvafen.Agent.Core.Work;
using Belvafen.Agent.Tray.Views;
using Belvafen.Agent.Tray.Widget;

namespace Belvafen.Agent.Tray;

/// <summary>
/// The widget: the onboarding stages, then the Home / Chat / Tasks / Me tabs, the pushed pages,
/// the task panel, the sheets and the snack bar. It draws the model on every
/// change and hands the model its window hooks.
/// </summary>
public partial class WidgetWindow : Window
{
    private readonly TrayModel _model;
    private readonly ZinglePlayer _zingle;
    private readonly ChatListView _chatList = new();
    private readonly TeamThreadView _thread = new();
    private int? _panelKey;
    private Sheet _sheet;
    private bool _dark;
    /// <summary>The reasons the widget already opened on its own; the day's start counts once a day.</summary>
    private readonly HashSet<string> _autoOpened = new();

    public WidgetWindow(TrayModel model)
    {
        InitializeComponent();
        _model = model;
        Onboard.Model = HomePage.Model = ChatPage.Model = TasksPage.Model = MePage.Model = PushPage.Model = model;
        _chatList.Model = _thread.Model = Leave.Model = model;
        Reason.Model = Ask.Model = Note.Model = NewTask.Model = Photo.Model = Issue.Model = model;
        ChatHost.Children.Add(_chatList);
        ChatHost.Children.Add(_thread);
        _zingle = new ZinglePlayer(Zingle);
        Feedback.Closed += (_, _) => model.CloseSheet();
        // The task list keeps its last card clear of the snack bar.
        SnackBar.SizeChanged += (_, _) => TasksPage.SetSnackLift(SnackBar.Visibility == Visibility.Visible ? SnackBar.ActualHeight + SnackBar.Margin.Bottom : 0);

        model.Changed += Render;
        // The clock moves only what shows live time; the rest follows the model's changes.
        model.Ticked += () => { if (IsVisible) RenderClock(model); };
        model.OpenRequested += ShowNear;
        model.FocusRequested += what =>
        {
            if (what == "composer") ChatPage.FocusComposer();
            else if (what == "team-composer") _thread.FocusComposer();
        };
        model.ViewerRequested += (path, name) => new PhotoViewer(path, name, () => TrayModel.OpenLink(path)).Show();
        model.CaptureWindow = Capture;
        model.SaveAsPicker = PickSaveAs;

        IsVisibleChanged += (_, _) =>
        {
            model.WindowVisible = IsVisible;
            _zingle.SetOnScreen(IsVisible);
            if (IsVisible) model.OnShown();
            // Hiding closes the sheet, so the next one opens blank even when it is the same.
            else { model.OnHidden(); _sheet = Sheet.None; }
        };
        PreviewKeyDown += OnKey;
        // Closing only hides: the widget lives as long as the tray icon.
        Closing += (_, e) => { e.Cancel = true; TuckAway(); };
        MePage.ShortcutOn = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Belvafen.lnk"));
        // Ctrl+Alt+Z opens the widget, as the welcome tip says; held by another app, it stays off.
        nint handle = new WindowInteropHelper(this).EnsureHandle();
        if (RegisterHotKey(handle, HotKeyId, ModControl | ModAlt, 'Z'))
        {
            HwndSource.FromHwnd(handle).AddHook(OnHotKey);
            Closed += (_, _) => UnregisterHotKey(handle, HotKeyId);
        }
        Render();
    }

    private static readonly ScaleTransform LargeText = new(1.15, 1.15);

    private const int HotKeyId = 1, WmHotKey = 0x0312;
    private const uint ModAlt = 0x1, ModControl = 0x2;

    /// <summary>Ctrl+Alt+Z brings the widget up, as a click on the tray icon does.</summary>
    private nint OnHotKey(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmHotKey && wParam == HotKeyId) { ShowNear(); handled = true; }
        return 0;
    }

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint window, int id);

    /// <summary>Shows the widget above the notification area and brings it forward.</summary>
    public void ShowNear()
    {
        if (!IsVisible)
        {
            Rect work = SystemParameters.WorkArea;
            Left = work.Right - Width - 12;
            Top = work.Bottom - Height - 12;
            Show();
        }
        Activate();
    }

    /// <summary>Puts the widget away; the tray icon brings it back.</summary>
    public void TuckAway() => Hide();

    private void Render()
    {
        var m = _model;
        bool app = m.Stage == Stage.App;
        bool chatTab = app && m.Tab == Tab.Chat && m.Push == Push.None;
        RenderPage(m);

        BackButton.Visibility = Show(app && (m.Push != Push.None || (chatTab && m.TeamChatOn && m.ChatOpen is not null)));
        HeaderTitle.Text = !app ? "Belvafen"
            : m.Push switch
            {
                Push.Time => "My time",
                Push.Privacy => "Policies & terms",
                Push.Settings => "Settings",
                Push.Notifications => "Notifications",
                Push.Help => "Help",
                Push.SharedFiles => "My shared files",
                _ => chatTab && m.ChatOpen is { } key ? m.ChatName(key) : m.Tab.ToString(),
            };

        int chat = m.ChatBadge;
        ChatCount.Text = chat > 9 ? "9+" : chat.ToString();
        ChatBadge.Visibility = Show(chat > 0);
        int unread = m.Unread.All;
        MeCount.Text = unread > 9 ? "9+" : unread.ToString();
        MeBadge.Visibility = Show(unread > 0);
        foreach (var (label, tab) in new[] { (HomeLabel, Tab.Home), (ChatLabel, Tab.Chat), (TasksLabel, Tab.Tasks), (MeLabel, Tab.Me) })
        {
            label.FontWeight = m.Tab == tab ? FontWeights.Bold : FontWeights.Normal;
            label.SetResourceReference(TextBlock.ForegroundProperty, m.Tab == tab ? "Z.Orange" : "Z.Muted");
        }

        // Settings → Text size → Large draws the whole widget larger.
        ((FrameworkElement)Content).LayoutTransform = m.Settings.TextLarge ? LargeText : Transform.Identity;
        RenderPanel(m, app);
        RenderSheet(m, app);
        RenderSnack(m);

        // A theme switch keeps the agent's state, so the mascot is told to draw again.
        if (_dark != HighContrastTheme.IsDark) { _dark = HighContrastTheme.IsDark; _zingle.Invalidate(); }
        _zingle.Apply(m.Status?.Zingle);
        AutoOpen(m);
    }

    /// <summary>Opens the widget on its own, once for each reason the member is needed: to connect, to answer the notice, to start the day.</summary>
    private void AutoOpen(TrayModel m)
    {
        AutoOpenReason why = m.Stage switch
        {
            Stage.Connect => AutoOpenReason.Connect,
            Stage.Consent => AutoOpenReason.Consent,
            Stage.App when m.Timer.State == WorkState.NotStarted && m.WorkHoursOn && m.Settings.DayRemind
                && m.Consent == ConsentState.Given => AutoOpenReason.StartDay,
            _ => AutoOpenReason.None,
        };
        string key = why == AutoOpenReason.StartDay ? why + DateTime.Today.ToString("yyyy-MM-dd") : why.ToString();
        if (why == AutoOpenReason.None || !_autoOpened.Add(key)) return;
        // After this draw, so showing the window does not draw again inside it.
        Dispatcher.BeginInvoke(() => ShowNear());
    }

    /// <summary>Shows the one page the stage, tab and push call for, and draws it.</summary>
    private void RenderPage(TrayModel m)
    {
        bool app = m.Stage == Stage.App;
        bool thread = m.TeamChatOn && m.ChatOpen is not null && m.ChatOpen != "admin";
        Onboard.Visibility = Show(!app);
        TabBar.Visibility = Show(app);
        HomePage.Visibility = Show(app && m.Tab == Tab.Home && m.Push == Push.None);
        ChatHost.Visibility = Show(app && m.Tab == Tab.Chat && m.Push == Push.None);
        ChatPage.Visibility = Show(!m.TeamChatOn || m.ChatOpen == "admin");
        _chatList.Visibility = Show(m.TeamChatOn && m.ChatOpen is null);
        _thread.Visibility = Show(thread);
        TasksPage.Visibility = Show(app && m.Tab == Tab.Tasks && m.Push == Push.None);
        MePage.Visibility = Show(app && m.Tab == Tab.Me && m.Push == Push.None);
        PushPage.Visibility = Show(app && m.Push != Push.None);

        if (!app) Onboard.Render();
        else if (m.Push != Push.None) PushPage.Render();
        else if (m.Tab == Tab.Home) HomePage.Render();
        else if (m.Tab == Tab.Tasks) TasksPage.Render();
        else if (m.Tab == Tab.Me) MePage.Render();
        else if (!m.TeamChatOn || m.ChatOpen == "admin") ChatPage.Render();
        else if (thread) _thread.Render();
        else _chatList.Render();
    }

    /// <summary>On the clock: the day's timer on Home and the My time page; the lists keyed to the minute redraw only when it turns.</summary>
    private void RenderClock(TrayModel m)
    {
        if (m.Stage != Stage.App) return;
        if (m.Push == Push.Time) PushPage.Render();
        else if (m.Push != Push.None) return;
        else if (m.Tab == Tab.Home) HomePage.RenderDay(m);
        else if (m.Tab == Tab.Tasks) TasksPage.Render();
        else if (m.Tab == Tab.Chat && m.TeamChatOn && m.ChatOpen is null) _chatList.Render();
        else if (m.Tab == Tab.Chat && m.TeamChatOn && m.ChatOpen != "admin") _thread.Render();
    }

    private void RenderPanel(TrayModel m, bool app)
    {
        if (app && m.PanelItem is { } item)
        {
            PanelHost.Content = TaskPanel.Build(item, m, arriving: _panelKey != item.Key);
            _panelKey = item.Key;
        }
        else
        {
            PanelHost.Content = null;
            _panelKey = null;
        }
    }

    private void RenderSheet(TrayModel m, bool app)
    {
        Sheet sheet = app ? m.Sheet : Sheet.None;
        SheetHost.Visibility = Show(sheet != Sheet.None);
        Feedback.Visibility = Show(sheet == Sheet.Feedback);
        Leave.Visibility = Show(sheet == Sheet.Leave);
        Reason.Visibility = Show(sheet is Sheet.Break or Sheet.Out);
        Ask.Visibility = Show(sheet is Sheet.Ask or Sheet.Cant);
        Note.Visibility = Show(sheet == Sheet.Note);
        NewTask.Visibility = Show(sheet == Sheet.NewTask);
        Photo.Visibility = Show(sheet == Sheet.Photo);
        Issue.Visibility = Show(sheet == Sheet.Issue);
        SheetTitle.Text = sheet switch
        {
            Sheet.Break => "Take a break",
            Sheet.Out => "End your day",
            Sheet.Ask => "Ask " + m.OwnerFirst,
            Sheet.Cant => "Can’t do it",
            Sheet.Note => "Add a note",
            Sheet.NewTask => m.Form.EditId is null ? "New to-do" : "Edit to-do",
            Sheet.Photo => "Your picture",
            Sheet.Feedback => "Send feedback",
            Sheet.Issue => "Report an issue",
            Sheet.Leave => "Ask for leave",
            _ => "",
        };
        // A sheet opens blank, each time it opens.
        if (sheet != _sheet)
        {
            _sheet = sheet;
            switch (sheet)
            {
                case Sheet.Feedback: Feedback.Reset(); break;
                case Sheet.Leave: Leave.Reset(); break;
                case Sheet.Break or Sheet.Out: Reason.Reset(); break;
                case Sheet.Ask or Sheet.Cant: Ask.Reset(); break;
                case Sheet.Note: Note.Reset(); break;
                case Sheet.NewTask: NewTask.Reset(); break;
                case Sheet.Issue: Issue.Reset(); break;
            }
        }
        switch (sheet)
        {
            case Sheet.Leave: Leave.Render(); break;
            case Sheet.Break or Sheet.Out: Reason.Render(); break;
            case Sheet.Ask or Sheet.Cant: Ask.Render(); break;
            case Sheet.Note: Note.Render(); break;
            case Sheet.NewTask: NewTask.Render(); break;
            case Sheet.Photo: Photo.Render(); break;
        }
    }

    private void RenderSnack(TrayModel m)
    {
        SnackBar.Visibility = Show(m.Snack is not null);
        if (m.Snack is not { } snack) { TasksPage.SetSnackLift(0); return; }
        SnackText.Text = snack.Text;
        SnackActions.Children.Clear();
        foreach (var (text, act) in snack.Actions)
        {
            var button = Ui.Button(text, "Z.LinkBtn", act);
            button.Margin = new Thickness(10, 0, 0, 0);
            button.SetResourceReference(ForegroundProperty, "Z.OnInv");
            SnackActions.Children.Add(button);
        }
    }

    private static Visibility Show(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    private void OnTab(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string tab }) _model.Go(Enum.Parse<Tab>(tab));
    }

    private void OnBack(object sender, RoutedEventArgs e) => _model.Back();

    private void OnCloseSheet(object sender, RoutedEventArgs e) => _model.CloseSheet();

    /// <summary>Esc closes the innermost thing open, and tucks the widget away when nothing is.</summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (!_model.Escape()) TuckAway();
            e.Handled = true;
        }
        else if (e.Key == Key.BrowserBack || (e.Key == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt))
        {
            _model.Back();
            e.Handled = true;
        }
    }

    /// <summary>The widget as a PNG, for an issue report; null while it is not on screen.</summary>
    private byte[]? Capture()
    {
        if (!IsVisible || Content is not FrameworkElement root || root.ActualWidth < 1) return null;
        var dpi = VisualTreeHelper.GetDpi(this);
        var bitmap = new RenderTargetBitmap((int)(root.ActualWidth * dpi.DpiScaleX), (int)(root.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(root);
        var png = new PngBitmapEncoder { Frames = { BitmapFrame.Create(bitmap) } };
        using var stream = new MemoryStream();
        png.Save(stream);
        return stream.ToArray();
    }

    /// <summary>Asks where to save a download; null when the member cancels.</summary>
    private string PickSaveAs(string name, string folder)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = name, InitialDirectory = folder };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null!;
    }
}
