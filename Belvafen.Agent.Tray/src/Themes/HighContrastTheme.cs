using System.Windows;
using System.Windows.Media;

namespace Belvafen.Agent.Tray;

/// <summary>
/// The app's colours: the light or dark palette the member chose, or the Windows colours while
/// high contrast is on. The palette is the last dictionary merged into the app's resources and is
/// swapped whole, so every DynamicResource follows.
/// </summary>
public static class HighContrastTheme
{
    private static ResourceDictionary? _app;

    /// <summary>The member's dark mode setting.</summary>
    public static bool IsDark { get; private set; }

    public static bool IsHighContrast => SystemParameters.HighContrast;

    /// <summary>Adds the styles and the palette to the app's resources and follows high contrast.</summary>
    public static void Attach(ResourceDictionary resources)
    {
        _app = resources;
        resources.MergedDictionaries.Add(Load("Controls"));
        resources.MergedDictionaries.Add(Palette());
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SystemParameters.HighContrast)) Apply();
        };
    }

    public static void SetDark(bool dark)
    {
        if (IsDark == dark) return;
        IsDark = dark;
        Apply();
    }

    private static void Apply()
    {
        if (_app is { MergedDictionaries.Count: > 0 } app) app.MergedDictionaries[^1] = Palette();
    }

    private static ResourceDictionary Load(string name) =>
        new() { Source = new Uri($"pack://application:,,,/Belvafen.Agent.Tray;component/src/Themes/{name}.xaml") };

    private static ResourceDictionary Palette()
    {
        var palette = Load(IsDark ? "Dark" : "Light");
        if (!IsHighContrast) return palette;
        // High contrast: every colour becomes the Windows colour of its part, by what the key names.
        var contrast = new ResourceDictionary();
        foreach (string key in palette.Keys.OfType<string>())
            contrast[key] = key switch
            {
                "Z.Orange" or "Z.Inv" or "Z.Focus" or "Belvafen.Orange" => SystemColors.HighlightBrush,
                "Z.OnOrange" or "Z.OnInv" => SystemColors.HighlightTextBrush,
                "Z.Link" => SystemColors.HotTrackBrush,
                _ when key.Contains("Tint") || key.Contains("Bg") || key.Contains("Fill") || key.Contains("Surface")
                    || key.Contains("Soft") || key is "Z.Hover" or "Z.DimCard" or "Z.TvTrack" => SystemColors.WindowBrush,
                _ => SystemColors.WindowTextBrush,
            };
        return contrast;
    }
}
