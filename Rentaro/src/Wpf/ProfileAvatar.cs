/*
 * Shows a remote profile picture as the background of a Border, with the URL set through an
 * attached Url property, and keeps the border's earlier background and its child visible until the
 * picture has loaded. Each border gets one state object that holds that fallback brush, the
 * cancellation source of the load in progress and the loaded asset. A change of the property,
 * Loaded or DataContextChanged renders the current state and starts a load, and Unloaded cancels
 * the load.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace Rentaro.Wpf;

public static class ProfileAvatar
{
    /// <summary>
    /// Keyed weakly, so each state lives only as long as its border, and a border found here
    /// already has its event handlers.
    /// </summary>
    private static readonly ConditionalWeakTable<Border, State> states = new();
    public static readonly DependencyProperty UrlProperty =
        DependencyProperty.RegisterAttached("Url", typeof(string), typeof(ProfileAvatar), new PropertyMetadata(null, Changed));
    public static void SetUrl(DependencyObject element, string? url) => element.SetValue(UrlProperty, url);
    public static string? GetUrl(DependencyObject element) => (string?)element.GetValue(UrlProperty);
    private static void Changed(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        if (element is not Border border) return;
        // Only the first assignment on a border takes its fallback brush and hooks its events, so
        // later URL changes add no duplicate handlers.
        if (!states.TryGetValue(border, out var state))
        {
            state = new State(border.Background ?? Brushes.Transparent);
            states.Add(border, state);
            border.Loaded += (_, _) => { Render(border, state); Start(border, state); };
            border.DataContextChanged += (_, _) => border.Dispatcher.BeginInvoke(() => { Render(border, state); Start(border, state); }, DispatcherPriority.Loaded);
            border.Unloaded += (_, _) => { state.Loading?.Cancel(); state.Loading = null; };
        }
        // Drops the load and the asset for the old URL before Start, because Start returns at once
        // while either is still set.
        state.Loading?.Cancel();
        state.Loading = null;
        state.Asset = null;
        AvatarAnimation.SetSource(border, null);
        Render(border, state);
        Start(border, state);
    }

    private static void Render(Border border, State state)
    {
        // With an asset, the background shows its first frame scaled to fill; without one it shows
        // the saved fallback brush, and the child is visible only in that case.
        border.SetCurrentValue(Border.BackgroundProperty, state.Asset is null ? state.Fallback : new ImageBrush(state.Asset.First) { Stretch = Stretch.UniformToFill });
        if (border.Child is not null) border.Child.Visibility = state.Asset is null ? Visibility.Visible : Visibility.Collapsed;
        AvatarAnimation.SetSource(border, state.Asset);
    }

    private static async void Start(Border border, State state)
    {
        // Nothing happens if a load is already running, an asset is already shown, or the URL is
        // null or empty.
        if (state.Loading is not null || state.Asset is not null || GetUrl(border) is not { Length: > 0 } url) return;
        using var stop = new CancellationTokenSource();
        // The finally block clears Loading only while it still holds this source, since Changed or
        // Unloaded may have cleared it and a newer Start may have stored its own.
        state.Loading = stop;
        var attempt = 0;
        try
        {
            while (!stop.IsCancellationRequested && GetUrl(border) == url)
            {
                try
                {
                    var value = await ProfileImageCache.LoadAvatar(url!, stop.Token);
                    // A result that arrives after cancellation or after the URL has changed is
                    // thrown away.
                    if (stop.IsCancellationRequested || GetUrl(border) != url) return;
                    state.Asset = value;
                    Render(border, state);
                    return;
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
                catch (Exception) { }
                // Retrying stops once the border is unloaded; its Loaded handler starts a new load
                // when it returns.
                if (!border.IsLoaded) return;
                // The first failure waits 1 second and each later one 30 seconds, so the waits run
                // 1, 30, 30 and so on; a cancel during the wait ends the loop through the outer
                // catch.
                await Task.Delay(TimeSpan.FromSeconds(attempt++ == 0 ? 1 : 30), stop.Token);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        finally { if (ReferenceEquals(state.Loading, stop)) state.Loading = null; }
    }
    private sealed class State(Brush fallback)
    {
        public Brush Fallback = fallback;
        public CancellationTokenSource? Loading;
        public AvatarAnimationAsset? Asset;
    }
}
