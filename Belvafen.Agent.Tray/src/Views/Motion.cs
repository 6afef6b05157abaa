/*
 * Animates tray UI elements from code. Each public helper builds WPF animations, puts new render
 * transforms on the element when it needs them, and starts them with BeginAnimation. Every helper
 * first checks On; when it is false the one-shot effects do nothing, and Blink, Ring and Fold jump
 * straight to their resting values. One-shot effects use Ease, so each property returns to its
 * base value when the animation ends. Blink and Ring repeat until they are called again with on
 * false. Arrive, Pop, Fly and Ring each replace the element's RenderTransform, overwriting any
 * transform it already had.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Belvafen.Agent.Tray.Views;

/// <summary>
/// Small motion helpers built from code-created animations and transforms.
/// </summary>
internal static class Motion
{
    /// <summary>
    /// One shared ease-out curve, used by Ease, Fly and RingFrames.
    /// </summary>
    private static readonly IEasingFunction Out = new QuadraticEase { EasingMode = EasingMode.EaseOut };

    /// OS animations off (or high contrast): the helpers skip animating.
    public static bool On => SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast;

    /// <summary>
    /// FillBehavior.Stop drops the animation at its end, so the property falls back to its base
    /// value instead of holding the last frame.
    /// </summary>
    private static DoubleAnimation Ease(double from, double to, int ms) => new(from, to, TimeSpan.FromMilliseconds(ms))
    { EasingFunction = Out, FillBehavior = FillBehavior.Stop };

    /// <summary>Fade-and-settle: slides in from an offset and scale, fade 0→1.</summary>
    public static void Arrive(FrameworkElement el, double fromX, double fromY,
        double fromScale = 1, int ms = 200)
    {
        if (!On) return;
        var move = new TranslateTransform();
        var scale = new ScaleTransform();
        // Scale comes first in the group, so the offset is applied after scaling and is not scaled
        // itself.
        el.RenderTransform = new TransformGroup { Children = { scale, move } };
        // Scaling is anchored at the bottom-right corner, so a fromScale below 1 grows outward
        // from that corner.
        el.RenderTransformOrigin = new Point(1, 1);
        move.BeginAnimation(TranslateTransform.XProperty, Ease(fromX, 0, ms));
        move.BeginAnimation(TranslateTransform.YProperty, Ease(fromY, 0, ms));
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, Ease(fromScale, 1, ms));
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, Ease(fromScale, 1, ms));
        el.BeginAnimation(UIElement.OpacityProperty, Ease(0, 1, ms));
    }

    public static void FadeIn(UIElement el, int ms = 200)
    {
        if (!On) return;
        el.BeginAnimation(UIElement.OpacityProperty, Ease(0, 1, ms));
    }

    /// <summary>Ambient heartbeat for breathing elements.</summary>
    public static void Breathe(UIElement el)
    {
        if (!On) return;
        // Unlike Ease, this has no Stop and no easing. It runs 1→0.5→1 every 1.6s until another
        // animation replaces it on Opacity.
        el.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.5, 1, TimeSpan.FromMilliseconds(800))
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
    }

    /// <summary>Selection pop.</summary>
    public static void Pop(FrameworkElement el)
    {
        if (!On) return;
        var scale = new ScaleTransform();
        el.RenderTransform = scale;
        // Scales around the centre, from 82% up to full size in 160ms.
        el.RenderTransformOrigin = new Point(0.5, 0.5);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, Ease(0.82, 1, 160));
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, Ease(0.82, 1, 160));
    }

    /// <summary>
    /// Fly-through: leaves upward while fading out, then re-enters from below and
    /// settles back in place while fading in.
    /// </summary>
    public static void Fly(FrameworkElement el)
    {
        if (!On) return;
        var move = new TranslateTransform();
        el.RenderTransform = move;
        // Y trace: rises eased from 0 to -16 by 135ms, jumps to +12 (below rest) at 140ms, then
        // eases back to 0 at 300ms.
        var rise = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
        rise.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        rise.KeyFrames.Add(new EasingDoubleKeyFrame(-16, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(135)), Out));
        rise.KeyFrames.Add(new DiscreteDoubleKeyFrame(12, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(140))));
        rise.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300)), Out));
        // Opacity reaches 0 at 135ms and is only about 0.03 at 140ms, so the jump in Y happens
        // while the element is nearly invisible.
        var fade = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(135))));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300))));
        move.BeginAnimation(TranslateTransform.YProperty, rise);
        el.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>Colon blink.</summary>
    public static void Blink(UIElement colon, bool on)
    {
        if (on && On)
        {
            // Any running animation on the element makes a repeated on call a no-op, so the blink
            // phase is not restarted.
            if (colon.HasAnimatedProperties) return;
            var blink = new DoubleAnimationUsingKeyFrames
            { Duration = TimeSpan.FromSeconds(1), RepeatBehavior = RepeatBehavior.Forever };
            blink.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            blink.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.35, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(500))));
            colon.BeginAnimation(UIElement.OpacityProperty, blink);
        }
        else { colon.BeginAnimation(UIElement.OpacityProperty, null); colon.Opacity = 1; }
    }

    /// <summary>
    /// Repeating expanding ring: grows by 12px while fading from 0.55 to 0.
    /// </summary>
    public static void Ring(FrameworkElement ring, bool on)
    {
        if (on && On)
        {
            if (ring.HasAnimatedProperties) return;
            var scale = new ScaleTransform();
            ring.RenderTransform = scale;
            ring.RenderTransformOrigin = new Point(0.5, 0.5);
            // Factor that widens the ring by 12px. For Width 40, to = 52/40 = 1.3. Math.Max keeps
            // the divisor at least 1.
            double to = (ring.Width + 12) / Math.Max(1, ring.Width);
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, RingFrames(1, to));
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, RingFrames(1, to));
            ring.BeginAnimation(UIElement.OpacityProperty, RingFrames(0.55, 0));
        }
        else
        {
            ring.BeginAnimation(UIElement.OpacityProperty, null); ring.Opacity = 0;
            // The scale animations belong to the old ScaleTransform, which this reset discards.
            ring.RenderTransform = Transform.Identity;
        }
    }

    /// <summary>
    /// Each 1600ms cycle snaps to from, eases to to by 1120ms, then holds. For opacity this means
    /// 0.55 fades to 0 and the ring stays hidden for the last 480ms.
    /// </summary>
    private static DoubleAnimationUsingKeyFrames RingFrames(double from, double to)
    {
        var frames = new DoubleAnimationUsingKeyFrames
        { Duration = TimeSpan.FromMilliseconds(1600), RepeatBehavior = RepeatBehavior.Forever };
        frames.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        frames.KeyFrames.Add(new EasingDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1120)), Out));
        frames.KeyFrames.Add(new DiscreteDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1600))));     // hold, until the next cycle
        return frames;
    }

    /// <summary>Animates an element to a new height (160ms) and opacity (120ms).</summary>
    public static void Fold(FrameworkElement el, double height, double opacity)
    {
        // && binds tighter than ||. With animations off, or nothing to change, running animations
        // are cleared and the values are set directly.
        if (!On || el.ActualHeight == height && el.Opacity == opacity)
        {
            el.BeginAnimation(FrameworkElement.HeightProperty, null);
            el.BeginAnimation(UIElement.OpacityProperty, null);
            el.Height = height; el.Opacity = opacity;
            return;
        }
        // Current on-screen values are captured before the targets become base values. When each
        // Stop animation ends, the property then stays at the target. Starting from ActualHeight
        // also works when Height was unset.
        double fromHeight = el.ActualHeight, fromOpacity = el.Opacity;
        el.Height = height; el.Opacity = opacity;
        el.BeginAnimation(FrameworkElement.HeightProperty, Ease(fromHeight, height, 160));
        el.BeginAnimation(UIElement.OpacityProperty, Ease(fromOpacity, opacity, 120));
    }
}
