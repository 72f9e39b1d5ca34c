/*
 * Plays animated GIF avatars on WPF `Image` and `Border` targets through the attached `Source`
 * property, and decodes GIF bytes into ready-made frames. The first time a source is set on an
 * element, it gets a `Playback` kept in a weak table, plus a weak entry in `known` so system
 * setting changes can reach it. Each `Playback` checks whether it may animate: loaded, visible,
 * non-zero size, window not minimized, client-area animation on, and inside every clipping
 * ancestor. It then joins or leaves the shared `active` set. One `DispatcherTimer` advances every
 * active playback and sets its next interval to the shortest frame wait, kept between 20 and 1000
 * ms.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Rentaro.Core;

namespace Rentaro.Wpf;

/// <summary>Bounded attached GIF playback for avatar targets.</summary>
internal static class AvatarAnimation
{
    /// <summary>
    /// Largest width or height, in pixels, of a decoded avatar frame; chat decoding allows 1024.
    /// </summary>
    const int MaximumEdge = 128;
    internal const long MaximumAssetBytes = 8L * 1024 * 1024;
    /// <summary>
    /// Holds one `Playback` per element without keeping the element alive.
    /// </summary>
    static readonly ConditionalWeakTable<FrameworkElement, Playback> targets = [];
    /// <summary>
    /// Weak list used only by `SettingsChanged` to reach every live playback, including ones that
    /// are not playing.
    /// </summary>
    static readonly List<WeakReference<Playback>> known = [];
    /// <summary>
    /// Playbacks that are currently advancing; the timer runs only while this set is non-empty.
    /// </summary>
    static readonly HashSet<Playback> active = [];
    static DispatcherTimer? timer;
    internal static readonly DependencyProperty SourceProperty = DependencyProperty.RegisterAttached(
        "Source", typeof(AvatarAnimationAsset), typeof(AvatarAnimation), new PropertyMetadata(null, Changed));

    internal static int ActiveCount => active.Count;
    internal static bool IsTimerRunning => timer?.IsEnabled ?? false;

    static AvatarAnimation() => SystemParameters.StaticPropertyChanged += SettingsChanged;

    public static void SetSource(FrameworkElement target, AvatarAnimationAsset? source)
    {
        // Setting an equal value raises no property change, so this case re-draws the current
        // frame directly, in case the target's image or brush was replaced.
        if (GetSource(target) == source && targets.TryGetValue(target, out Playback? playback))
        {
            playback.RestoreFrame();
            return;
        }
        target.SetValue(SourceProperty, source);
    }

    public static AvatarAnimationAsset? GetSource(FrameworkElement target) =>
        (AvatarAnimationAsset?)target.GetValue(SourceProperty);

    static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not FrameworkElement element) return;
        // The `Playback` is created on first use and then reused for every later source on that
        // element; dead weak entries are pruned each time one is added.
        if (!targets.TryGetValue(element, out Playback? playback))
        {
            playback = new Playback(element);
            targets.Add(element, playback);
            known.RemoveAll(w => !w.TryGetTarget(out _));
            known.Add(new(playback));
        }
        playback.Set(args.NewValue as AvatarAnimationAsset);
    }

    static void SettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only the client-area animation switch matters; turning it off makes `Refresh` stop
        // playback and show frame 0.
        if (args.PropertyName != nameof(SystemParameters.ClientAreaAnimation)) return;
        System.Windows.Threading.Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Nothing runs when there is no application or its dispatcher is shutting down; otherwise
        // the refresh is queued on the application dispatcher.
        if (dispatcher == null || dispatcher.HasShutdownStarted) return;
        dispatcher.BeginInvoke(() =>
        {
            foreach (WeakReference<Playback> weak in known.ToArray())
                if (weak.TryGetTarget(out Playback? playback)) playback.Refresh();
        });
    }

    /// <summary>
    /// Monotonic time in milliseconds, used for elapsed playback time.
    /// </summary>
    static long Now => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;

    static void Schedule(Playback item, bool running)
    {
        if (running)
        {
            // Adding to the set records the resume time, and removing it folds the time since then
            // into `elapsed`, so paused time is never counted; repeated calls with the same state
            // do nothing.
            if (active.Add(item)) item.Resume(Now);
            // The timer is created once, on the dispatcher of the first playback scheduled, and
            // shared by all later ones.
            timer ??= CreateTimer(item.Dispatcher);
            if (!timer.IsEnabled)
            {
                timer.Interval = TimeSpan.FromMilliseconds(20);
                timer.Start();
            }
        }
        else
        {
            if (active.Remove(item)) item.Pause(Now);
            if (active.Count == 0) timer?.Stop();
        }
    }

    static DispatcherTimer CreateTimer(System.Windows.Threading.Dispatcher dispatcher)
    {
        DispatcherTimer timer = new(System.Windows.Threading.DispatcherPriority.Background, dispatcher);
        timer.Tick += (_, _) => Tick();
        return timer;
    }

    static void Tick()
    {
        long now = Now;
        int interval = 1000;
        // Iterates a copy because `Schedule` and `Advance` can remove items from `active` during
        // the loop.
        foreach (Playback item in active.ToArray())
        {
            if (!item.CanPlay) { Schedule(item, false); continue; }
            // Each playback returns how long its current frame still has, and the timer waits for
            // the soonest one.
            interval = Math.Min(interval, item.Advance(now));
        }
        if (active.Count == 0) { timer?.Stop(); return; }
        timer!.Interval = TimeSpan.FromMilliseconds(Math.Clamp(interval, 20, 1000));
    }

    public static AvatarAnimationAsset Decode(byte[] bytes) => DecodeCore(bytes, MaximumEdge, MaximumAssetBytes, false);

    public static AvatarAnimationAsset DecodeChat(byte[] bytes) =>
        DecodeCore(bytes, 1024, 64L * 1024 * 1024, true);

    static AvatarAnimationAsset DecodeCore(byte[] bytes, int maximumEdge, long maximumAssetBytes, bool chat)
    {
        GifAvatarData gif = chat ? GifAvatar.SanitizeForChat(bytes) : GifAvatar.SanitizeForPlayback(bytes);
        // Shrinks the frame edge so that all frames together fit the byte budget at 4 bytes per
        // pixel. Example: 8 MiB over 32 frames gives sqrt(8388608 / 128) = 256, capped to 128;
        // over 1024 frames it gives sqrt(2048) ≈ 45.
        int edge = Math.Max(1, Math.Min(maximumEdge, (int)Math.Sqrt(maximumAssetBytes / (4d * gif.FrameCount))));
        int stride = checked(gif.Width * 4);
        byte[] canvas = new byte[checked(stride * gif.Height)];
        // The canvas is the full logical screen, starting as the first frame's background colour;
        // each frame is drawn onto what the previous frames left.
        Fill(canvas, stride, 0, 0, gif.Width, gif.Height, Background(gif, gif.Frames[0]));
        BitmapSource[] frames = new BitmapSource[gif.Frames.Length];
        for (int i = 0; i < frames.Length; i++)
        {
            GifAvatarFrame current = gif.Frames[i];
            // Disposal method 3 restores the canvas as it was before this frame, so a copy is
            // taken before drawing.
            byte[]? restore = current.DisposalMethod == 3 ? (byte[])canvas.Clone() : null;
            byte[] image = DecodeRectangle(gif, i);
            for (int y = 0; y < current.Height; y++)
                for (int x = 0; x < current.Width; x++)
                {
                    int source = (y * current.Width + x) * 4;
                    // Fully transparent pixels are skipped so the earlier canvas shows through.
                    if (image[source + 3] == 0) continue;
                    int target = (current.Top + y) * stride + (current.Left + x) * 4;
                    Buffer.BlockCopy(image, source, canvas, target, 4);
                }
            // The frame is taken before disposal is applied; disposal only affects what the next
            // frame draws on.
            frames[i] = DetachFrame(canvas, gif.Width, gif.Height, edge);
            // Disposal method 2 clears just this frame's rectangle to the background colour after
            // the frame is taken.
            if (current.DisposalMethod == 2)
                Fill(canvas, stride, current.Left, current.Top, current.Width, current.Height,
                    Background(gif, current));
            else if (restore != null) canvas = restore;
        }
        return new(frames, [.. gif.Frames.Select(f => f.DelayMilliseconds)], gif.LoopCount);
    }

    /// <summary>
    /// Decodes one frame on its own as a single-frame GIF and returns its rectangle as Bgra32
    /// bytes, rows `Width * 4` long.
    /// </summary>
    static byte[] DecodeRectangle(GifAvatarData gif, int index)
    {
        using MemoryStream stream = new(GifAvatar.SingleFrame(gif, index), false);
        GifBitmapDecoder decoder = new(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        GifAvatarFrame frame = gif.Frames[index];
        BitmapFrame image = decoder.Frames[0];
        // Throws if the decoder does not return exactly one frame of the size recorded for that
        // frame.
        if (decoder.Frames.Count != 1 || image.PixelWidth != frame.Width || image.PixelHeight != frame.Height)
            throw new InvalidOperationException("Некорректный размер кадра GIF.");
        FormatConvertedBitmap converted = new(image, PixelFormats.Bgra32, null, 0);
        byte[] pixels = new byte[checked(frame.Width * frame.Height * 4)];
        converted.CopyPixels(pixels, frame.Width * 4, 0);
        return pixels;
    }

    /// <summary>
    /// If the frame's transparent index is the background index, the background is fully
    /// transparent (0); otherwise it is the GIF background colour, or 0 when there is none.
    /// </summary>
    static uint Background(GifAvatarData gif, GifAvatarFrame frame) =>
        frame.TransparentColorIndex == gif.BackgroundColorIndex ? 0 : (gif.BackgroundColorArgb ?? 0);

    static void Fill(byte[] canvas, int stride, int left, int top, int width, int height, uint argb)
    {
        for (int y = top; y < top + height; y++)
            for (int x = left; x < left + width; x++)
            {
                int offset = y * stride + x * 4;
                // Writes the ARGB value low byte first, giving the B, G, R, A byte order that
                // Bgra32 uses.
                canvas[offset] = (byte)argb;
                canvas[offset + 1] = (byte)(argb >> 8);
                canvas[offset + 2] = (byte)(argb >> 16);
                canvas[offset + 3] = (byte)(argb >> 24);
            }
    }

    static BitmapSource DetachFrame(byte[] pixels, int width, int height, int maximumEdge)
    {
        BitmapSource source = BitmapSource.Create(width, height, 96, 96,
            PixelFormats.Bgra32, null, pixels, width * 4);
        source.Freeze();
        // Frames are only scaled down, never up. Example: a 512×256 canvas with edge 128 gets a
        // scale of 0.25, giving 128×64.
        double scale = Math.Min(1d, (double)maximumEdge / Math.Max(width, height));
        BitmapSource scaled = scale < 1d ? new TransformedBitmap(source, new ScaleTransform(scale, scale)) : source;
        int stride = scaled.PixelWidth * 4;
        // The result is built from a new array copied out of the scaled image, so it shares no
        // buffer with the canvas, which later frames overwrite.
        byte[] bytes = new byte[stride * scaled.PixelHeight];
        scaled.CopyPixels(bytes, stride, 0);
        BitmapSource result = BitmapSource.Create(scaled.PixelWidth, scaled.PixelHeight, 96, 96,
            PixelFormats.Bgra32, null, bytes, stride);
        result.Freeze();
        return result;
    }

    sealed class Playback
    {
        Window? window;
        AvatarAnimationAsset? asset;
        /// <summary>
        /// `elapsed` totals the milliseconds played before the last pause, and `started` is the
        /// time of the last resume.
        /// </summary>
        long elapsed, started;
        bool finished;
        /// <summary>
        /// -1 means nothing is drawn, which makes the next `Render` draw even frame 0.
        /// </summary>
        int frame = -1;
        FrameworkElement Target { get; }
        public Dispatcher Dispatcher { get; }

        public Playback(FrameworkElement target)
        {
            Target = target;
            Dispatcher = target.Dispatcher;
            target.Loaded += Loaded;
            target.Unloaded += Unloaded;
            target.IsVisibleChanged += VisibilityChanged;
            target.LayoutUpdated += LayoutChanged;
        }
        public void Set(AvatarAnimationAsset? source)
        {
            // Leaves the active set before replacing the asset; playback then starts over from
            // frame 0.
            Schedule(this, false);
            asset = source;
            elapsed = 0; frame = -1; finished = false;
            // Shows the first frame at once, including for still images, which are never
            // scheduled.
            if (source != null) Render(0);
            Refresh();
        }
        public void RestoreFrame()
        {
            if (asset == null) return;
            // Resetting `frame` to -1 stops `Render` from skipping the frame that is already the
            // current one.
            int current = Math.Max(0, frame);
            frame = -1;
            Render(current);
            Refresh();
        }
        void Loaded(object sender, RoutedEventArgs _) { AttachWindow(); Refresh(); }
        void Unloaded(object sender, RoutedEventArgs _) { Schedule(this, false); DetachWindow(); }
        void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs _) => Refresh();
        /// <summary>
        /// Layout changes such as scrolling can move an animated target into or out of view.
        /// </summary>
        void LayoutChanged(object? sender, EventArgs e) { if (asset?.IsAnimated == true) Refresh(); }
        void WindowChanged(object? sender, EventArgs e) => Refresh();
        void WindowClosed(object? sender, EventArgs e) { Schedule(this, false); DetachWindow(); }
        void AttachWindow()
        {
            Window? next = Window.GetWindow(Target);
            if (next == window) return;
            DetachWindow(); window = next;
            if (window != null) { window.StateChanged += WindowChanged; window.Closed += WindowClosed; }
        }
        void DetachWindow()
        {
            if (window == null) return;
            window.StateChanged -= WindowChanged; window.Closed -= WindowClosed; window = null;
        }
        public bool CanPlay =>
            asset?.IsAnimated == true && !finished && Target.IsLoaded && Target.IsVisible &&
            Target.ActualWidth > 0 && Target.ActualHeight > 0 &&
            window?.WindowState != WindowState.Minimized &&
            SystemParameters.ClientAreaAnimation && InViewport();

        bool InViewport()
        {
            for (DependencyObject? parent = VisualTreeHelper.GetParent(Target); parent is Visual; parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is not FrameworkElement bounded) continue;
                // Only ancestors that clip their content, or scroll presenters, can hide the
                // target, so other ancestors are skipped.
                if (!bounded.ClipToBounds && parent is not ScrollContentPresenter) continue;
                try
                {
                    Rect rect = Target.TransformToAncestor(bounded)
                        .TransformBounds(new Rect(0, 0, Target.ActualWidth, Target.ActualHeight));
                    if (!rect.IntersectsWith(new Rect(0, 0, bounded.ActualWidth, bounded.ActualHeight)))
                        return false;
                }
                catch (InvalidOperationException)
                {
                    // A failed transform to the ancestor counts as not in view.
                    return false;
                }
            }
            return true;
        }
        public void Refresh()
        {
            if (Target.IsLoaded) AttachWindow();
            // When the system turns client-area animation off, playback stops and rests on the
            // first frame.
            if (asset != null && !SystemParameters.ClientAreaAnimation)
            {
                Schedule(this, false); Render(0);
                return;
            }
            Schedule(this, CanPlay);
        }
        public void Resume(long now) => started = now;
        public void Pause(long now) => elapsed += Math.Max(0, now - started);
        public int Advance(long now)
        {
            if (asset == null) return 1000;
            int value = asset.FrameAt(elapsed + Math.Max(0, now - started), out bool ended, out int wait);
            Render(value);
            // Playback stops for good after the last loop; `finished` keeps `CanPlay` false until
            // `Set` runs again.
            if (ended) { finished = true; Schedule(this, false); }
            return wait;
        }
        void Render(int index)
        {
            if (asset == null || index == frame) return;
            frame = index;
            ImageSource image = asset.Frames[index];
            // `SetCurrentValue` changes the shown image without replacing a binding on `Source`.
            if (Target is System.Windows.Controls.Image source) { source.SetCurrentValue(System.Windows.Controls.Image.SourceProperty, image); return; }
            if (Target is not Border border) return;
            // An unfrozen brush that is already there is reused, and a new one is created only if
            // needed.
            if (border.Background is ImageBrush brush && !brush.IsFrozen) brush.ImageSource = image;
            else border.SetCurrentValue(Border.BackgroundProperty, new ImageBrush(image) { Stretch = Stretch.UniformToFill });
            // The border's child is hidden so the avatar shows; `Hidden` keeps the child's layout
            // space.
            if (border.Child != null) border.Child.Visibility = System.Windows.Visibility.Hidden;
        }
    }
}
