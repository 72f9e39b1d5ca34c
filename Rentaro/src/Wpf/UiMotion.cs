/*
 * Runs short opacity fades for WPF elements: a reveal on load, a fade-out before removal, and
 * hover highlights driven by two attached properties. Each running fade is tracked in one static
 * dictionary keyed by element. Starting a new fade, unloading the element or disabling motion
 * therefore ends the old fade and snaps opacity to its target. Motion is off under reduced motion,
 * under capture suppression, when the system disables client-area animation, or in high contrast.
 * In that case fades jump to their end value and completion callbacks still run. The dictionary
 * has no locking, so callers stay on the UI thread that owns the elements.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;

namespace Rentaro.Wpf;

public static class UiMotion
{
    public static readonly DependencyProperty HoverProperty = DependencyProperty.RegisterAttached(
        "Hover", typeof(bool), typeof(UiMotion), new PropertyMetadata(false, HoverChanged));
    public static readonly DependencyProperty RevealOnLoadProperty = DependencyProperty.RegisterAttached(
        "RevealOnLoad", typeof(bool), typeof(UiMotion), new PropertyMetadata(false, RevealChanged));
    private static bool reduced;
    private static bool captureSuppressed;
    /// <summary>
    /// Maps each element to its running fade. An entry exists only between Fade starting an
    /// animation and Finish removing it.
    /// </summary>
    private static readonly Dictionary<UIElement, Transition> active = new();

    /// <summary>
    /// Turning suppression on completes every running fade, callbacks included, so a capture sees
    /// final opacities.
    /// </summary>
    internal static bool SuppressedForCapture
    {
        get => captureSuppressed;
        set
        {
            captureSuppressed = value;
            if (value)
            {
                FinishAll();
            }
        }
    }

    public static bool Enabled => !reduced && !SuppressedForCapture &&
                                  SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast;

    static UiMotion()
    {
        // Subscribed once, for the life of the process.
        SystemParameters.StaticPropertyChanged += SystemChanged;
    }

    private static void SystemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the two system settings that feed Enabled matter here.
        if (e.PropertyName is not (nameof(SystemParameters.ClientAreaAnimation) or nameof(SystemParameters.HighContrast)))
        {
            return;
        }

        // The work is posted to the application dispatcher so it runs on the thread that owns the
        // elements. Without a current Application, nothing happens.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (!Enabled)
            {
                FinishAll();
            }
        });
    }

    /// <summary>
    /// Turning reduced motion on finishes running fades at once. Turning it off affects only fades
    /// started later.
    /// </summary>
    public static void Configure(bool reduceMotion)
    {
        reduced = reduceMotion;
        if (!Enabled)
        {
            FinishAll();
        }
    }

    private static void FinishAll()
    {
        // The keys are copied because Finish removes entries during the loop.
        foreach (var element in active.Keys.ToArray())
        {
            Finish(element, runCompleted: true);
        }
    }

    /// <summary>
    /// When expected is given, nothing happens unless it is still the element's current transition.
    /// This stops a superseded animation's late Completed event from ending a newer fade. The
    /// callback runs only when runCompleted is true.
    /// </summary>
    private static void Finish(UIElement element, bool runCompleted, Transition? expected = null)
    {
        if (!active.TryGetValue(element, out var transition) ||
            (expected is not null && expected != transition))
        {
            return;
        }

        active.Remove(element);
        if (element is FrameworkElement framework)
        {
            framework.Unloaded -= AnimationUnloaded;
        }
        // Removing the animation clock and then setting the current value leaves the element at
        // the target, for example 0 after a finished hide.
        element.BeginAnimation(UIElement.OpacityProperty, null);
        element.SetCurrentValue(UIElement.OpacityProperty, transition.Target);
        if (runCompleted)
        {
            transition.Completed?.Invoke();
        }
    }

    /// <summary>
    /// Ending on unload skips the callback, so a Hide interrupted by unloading never reports
    /// completion.
    /// </summary>
    private static void AnimationUnloaded(object sender, RoutedEventArgs e)
    {
        if (ReferenceEquals(sender, e.OriginalSource))
        {
            Finish((UIElement)sender, runCompleted: false);
        }
    }

    private static void Fade(UIElement element, double from, double to, int milliseconds, Action? completed = null)
    {
        // Any earlier fade on this element is dropped without its callback. For example, a Hide
        // superseded by Reveal never calls its completed action.
        Finish(element, runCompleted: false);
        // The target is set as the underlying value first, so the element ends there both when
        // animation is skipped and after FillBehavior.Stop releases it.
        element.SetCurrentValue(UIElement.OpacityProperty, to);
        // Invisible elements are not animated, and their callback runs at once.
        if (!Enabled || !element.IsVisible)
        {
            completed?.Invoke();
            return;
        }
        var transition = new Transition(completed, to);
        active[element] = transition;
        if (element is FrameworkElement framework)
        {
            framework.Unloaded += AnimationUnloaded;
        }
        var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(milliseconds))
        {
            FillBehavior = FillBehavior.Stop,
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };
        // Passing this transition makes a late Completed from a replaced animation do nothing.
        animation.Completed += (_, _) => Finish(element, runCompleted: true, transition);
        element.BeginAnimation(UIElement.OpacityProperty, animation, HandoffBehavior.SnapshotAndReplace);
    }

    public static void Reveal(FrameworkElement element, int milliseconds = 160)
    {
        // Returning early leaves a hidden element's opacity untouched; otherwise Fade would force
        // it to 1.
        if (!element.IsVisible)
        {
            return;
        }
        Fade(element, 0, 1, milliseconds);
    }

    public static void Hide(FrameworkElement element, Action completed)
    {
        // Starting from the current opacity means hiding mid-reveal continues from where it is.
        // The callback runs after 140 ms, or at once when motion is off.
        Fade(element, element.Opacity, 0, 140, completed);
    }

    public static void ImageReady(FrameworkElement element)
    {
        Reveal(element, 120);
    }

    public static bool GetHover(DependencyObject value) => (bool)value.GetValue(HoverProperty);
    public static void SetHover(DependencyObject value, bool enabled) => value.SetValue(HoverProperty, enabled);

    private static void HoverChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        // Handlers are removed before they are added, so setting Hover to true twice does not
        // subscribe twice.
        if (sender is not Control control) return;
        control.MouseEnter -= HoverEnter;
        control.MouseLeave -= HoverLeave;
        control.Unloaded -= HoverUnloaded;
        if ((bool)e.NewValue == true)
        {
            control.MouseEnter += HoverEnter;
            control.MouseLeave += HoverLeave;
            control.Unloaded += HoverUnloaded;
        }
        else if (Layer(control) is { } layerValue)
        {
            // Clearing Hover hides the highlight layer at once.
            Finish(layerValue, runCompleted: false);
            layerValue.SetCurrentValue(UIElement.OpacityProperty, 0d);
        }
    }

    private static Border? Layer(object sender)
    {
        // The highlight is a Border named HoverLayer inside the control template. Controls without
        // one, or not yet templated, get no effect.
        return sender is Control control ? control.Template?.FindName("HoverLayer", control) as Border : null;
    }
    private static void HoverEnter(object sender, MouseEventArgs e)
    {
        // Starting from the current opacity lets a quick enter and leave reverse a fade smoothly.
        if (Layer(sender) is { } layerValue) Fade(layerValue, layerValue.Opacity, 1, 100);
    }

    private static void HoverLeave(object sender, MouseEventArgs e)
    { if (Layer(sender) is { } layerValue) Fade(layerValue, layerValue.Opacity, 0, 100); }

    private static void HoverUnloaded(object sender, RoutedEventArgs e)
    {
        if (Layer(sender) is not { } layerValue) return;
        // Resetting on unload means a control that is loaded again does not reappear highlighted.
        Finish(layerValue, runCompleted: false);
        layerValue.SetCurrentValue(UIElement.OpacityProperty, 0d);
    }

    public static bool GetRevealOnLoad(DependencyObject value) => (bool)value.GetValue(RevealOnLoadProperty);
    public static void SetRevealOnLoad(DependencyObject value, bool enabled) => value.SetValue(RevealOnLoadProperty, enabled);

    private static void RevealChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        element.Loaded -= ElementLoaded;
        element.Unloaded -= ElementUnloaded;
        if ((bool)e.NewValue == true)
        {
            element.Loaded += ElementLoaded;
            element.Unloaded += ElementUnloaded;
        }
        else
        {
            // Clearing RevealOnLoad drops a running fade on the surface and snaps it to that
            // fade's target, without a callback.
            Finish(Surface(element), runCompleted: false);
        }
    }

    private static FrameworkElement Surface(FrameworkElement value)
    {
        // For a Window, the fade is applied to its content element rather than to the window
        // itself.
        return value is Window window && window.Content is FrameworkElement content ? content : value;
    }

    private static void ElementLoaded(object sender, RoutedEventArgs e)
    {
        // Only the element's own Loaded event starts a reveal.
        if (ReferenceEquals(sender, e.OriginalSource))
        {
            Reveal(Surface((FrameworkElement)sender), 180);
        }
    }
    private static void ElementUnloaded(object sender, RoutedEventArgs e) =>
        Finish(Surface((FrameworkElement)sender), runCompleted: false);

    /// <summary>
    /// Completed is the caller's callback, and Target is the opacity that Finish restores.
    /// </summary>
    private sealed record Transition(Action? Completed, double Target);
}
