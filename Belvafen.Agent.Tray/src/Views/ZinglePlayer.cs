using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Tray.Widget;

namespace Belvafen.Agent.Tray.Views;

/// <summary>
/// The mascot, animated, looping. `ZingleLogo` decides which picture belongs to the
/// agent's state; this decides how it moves, and only moves it while the widget is open.
/// </summary>
internal sealed class ZinglePlayer
{
    /// <summary>The brand word itself - the fallback when there is no mascot picture at all.</summary>
    private const string WordmarkKey = "Z.Wordmark";

    private readonly Image _image;
    private readonly DispatcherTimer _timer;
    private IReadOnlyList<GifFrame> _frames = Array.Empty<GifFrame>();
    private int _index;
    private bool _onScreen;
    private string _stamp = ZingleChoice.None.Stamp;

    public ZinglePlayer(Image image)
    {
        _image = image;

        // The image's dispatcher, not the app's: motion belongs to the widget it is drawn in.
        _timer = new DispatcherTimer(DispatcherPriority.Render, image.Dispatcher);
        _timer.Tick += (_, _) => Next();
    }

    /// <summary>The state changed; show the picture that now belongs to it.</summary>
    public void Apply(ZingleStatus? zingle)
    {
        var choice = ZingleLogo.Choose(
            zingle,
            Motion.On,
            lightBackground: !SystemParameters.HighContrast && !HighContrastTheme.IsDark);
        // The same stamp means the same picture, so a repeated status does not restart the
        // animation from its first frame.
        if (choice.Stamp == _stamp)
            return;

        _stamp = choice.Stamp;
        // The timer stops before the frames are swapped, so no tick can index into a list that is
        // being replaced.
        Stop();
        _frames = Array.Empty<GifFrame>();

        // A decode with only one frame is not animated and falls through to the still branch
        // below.
        if (choice.Animated && choice.File is { } path
            && Load(path) is { Count: > 1 } frames)
        {
            _frames = frames;
            _index = 0;
            Show(frames[0].Image, choice.Alt);
            Resume();
        }
        else if (((!choice.Animated ? choice.File : zingle?.StillFile) is { } still)
            && ZingleLogo.LoadStill(still) is { } image)
        {
            Show(image, choice.Alt);
        }
        else
        {
            // This is reached when there is no file or the still fails to load.
            ShowWordmark();
        }
    }

    /// <summary>The widget opened or closed. A closed widget animates nothing.</summary>
    public void SetOnScreen(bool onScreen)
    {
        _onScreen = onScreen;
        if (onScreen)
            Resume();
        else
            Stop();
    }

    /// <summary>The theme changed but the agent's state did not - forget the remembered
    /// state so the next Apply redraws regardless, picking the light or dark art for the
    /// new theme.</summary>
    public void Invalidate() => _stamp = "";

    /// <summary>Null when the file cannot be read or decoded: the caller falls back to a still.</summary>
    private static IReadOnlyList<GifFrame>? Load(string path)
    {
        try
        {
            return GifFrames.Decode(File.ReadAllBytes(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void Show(ImageSource source, string alt)
    {
        _image.Source = source;
        AutomationProperties.SetName(_image, alt);
    }

    private void ShowWordmark()
    {
        // A resource reference, unlike a fixed source, picks up a new wordmark when the theme
        // swaps its resources.
        _image.SetResourceReference(Image.SourceProperty, WordmarkKey);
        AutomationProperties.SetName(_image, "Belvafen");
    }

    private void Resume()
    {
        // Resume is called both on open and on Apply. The IsEnabled check stops a running timer
        // from being restarted, which would reset the current frame's wait.
        if (!_onScreen || _frames.Count < 2 || _timer.IsEnabled)
            return;

        // The first wait is the current frame's own delay, so reopening resumes on the frame that
        // was showing.
        _timer.Interval = _frames[_index].Delay;
        _timer.Start();
    }

    private void Stop() => _timer.Stop();

    private void Next()
    {
        if (_frames.Count < 2)
        {
            Stop();
            return;
        }

        // The index wraps around to loop the animation. With 4 frames it goes 3 → 0.
        _index = (_index + 1) % _frames.Count;
        _image.Source = _frames[_index].Image;
        // Each frame is shown for its own delay, so the interval is reset on every tick.
        _timer.Interval = _frames[_index].Delay;
    }
}
