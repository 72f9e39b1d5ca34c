/*
 * Shows a chat's images one at a time in a borderless, resizable window with zoom, pan, keyboard
 * navigation, a thumbnail strip and copy or save export. Load drives each switch. It cancels the
 * previous load, shows a cached or delayed thumbnail, downloads the full bytes from
 * ChatImageCache, decodes them off the UI thread and publishes them through SetContent. Export
 * paths take a snapshot of those bytes with GetExportContent and recheck it under contentGate with
 * EnsureExportCurrent before writing, so a cache invalidation, close or image switch in between
 * ends the export as a cancellation. ConfigureViewport and ApplyViewport convert between image
 * pixels, device-independent units and the render transform, and ChatImageViewport holds the zoom
 * and offset state.
 */
using Rentaro.Core;
using Rentaro.Desktop;
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using Shapes = System.Windows.Shapes;

namespace Rentaro.Wpf;

/// <summary>
/// Window for one gallery session. The images array is fixed at construction, and index selects the
/// current entry.
/// </summary>
internal sealed class ChatImageGallery : Window
{
    private readonly ChatImageCache cache;
    private readonly Guid chat;
    /// <summary>
    /// Never empty, which the constructor enforces, so index always stays within 0 to Length - 1.
    /// </summary>
    private readonly ChatImageView[] images;
    /// <summary>
    /// Passed to every cache call. It also makes CacheInvalidated ignore chat-specific
    /// invalidations and stops failed loads from calling Forget.
    /// </summary>
    private readonly bool support;
    private readonly Image image = new() { Stretch = Stretch.Uniform };
    private readonly Grid stage = new() { Margin = new(20, 0, 20, 0), ClipToBounds = true };
    private readonly ChatImageViewport viewport = new();
    private readonly TextBlock zoomLabel = new() { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Button fit = MakeAction("Вписать"), actual = MakeAction("100%"), copy = MakeAction("Копировать"), save = MakeAction("Сохранить");
    /// <summary>
    /// Guards fullBytes, contentVersion and revoked, and is held while export checks read closed,
    /// so publishing, clearing and checking bytes never interleave.
    /// </summary>
    private readonly object contentGate = new();
    /// <summary>
    /// Full-resolution bytes of the current image. They are set only after a successful decode and
    /// are null while loading or after ClearContent.
    /// </summary>
    private byte[]? fullBytes;
    /// <summary>
    /// Incremented by every ClearContent, so an ExportContent snapshot taken before a switch or
    /// revoke no longer matches.
    /// </summary>
    private long contentVersion;
    /// <summary>
    /// Incremented when each export starts and on every Load. An export's finally block clears
    /// exporting only if the number is still its own.
    /// </summary>
    private int exportSequence;
    private bool exporting, panning, closed, revoked;
    /// <summary>
    /// Last mouse position in stage coordinates. Each move pans by the difference and then replaces
    /// it.
    /// </summary>
    private Point panAt;
    /// <summary>
    /// Pixel dimensions of the current image. They start from item metadata, and static images
    /// replace them with the decoded bitmap's size.
    /// </summary>
    private Size pixelSize;
    private readonly TextBlock counter = new() { FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock detail = new() { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock dimensions = new() { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock status = new() { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
    private readonly Border statusBadge = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Bottom,
        CornerRadius = new(8),
        Padding = new(12, 7, 12, 7),
        Margin = new(0, 0, 0, 14)
    };
    private readonly StackPanel strip = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// One token shared by all strip thumbnail loads. It is canceled on close or invalidation and
    /// never recreated.
    /// </summary>
    private readonly CancellationTokenSource stripLoading = new();
    private readonly Button previous = MakeIcon("M15 18 9 12 15 6", "Предыдущее изображение"),
        next = MakeIcon("M9 18 15 12 9 6", "Следующее изображение");
    private readonly Button retry = new()
    {
        Content = UiText.Translate("Повторить"),
        HorizontalAlignment = HorizontalAlignment.Center,
        Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// Source for the current Load. Its token also gates exports, so starting another Load cancels
    /// exports of the previous image.
    /// </summary>
    private CancellationTokenSource? loading;
    private int index;

    public ChatImageGallery(ChatImageCache cache, Guid chat, ChatImageView[] images, int initial)
        : this(cache, chat, images, initial, false)
    {
    }

    public ChatImageGallery(ChatImageCache cache, Guid chat, ChatImageView[] images, int initial, bool support)
    {
        // With no images, Math.Clamp would get min 0 above max -1 and throw, so the gallery
        // rejects the input up front. With 3 images, an initial of 7 clamps to index 2.
        if (images.Length == 0) throw new ArgumentException("Empty gallery", nameof(images));
        this.cache = cache;
        this.chat = chat;
        this.images = images;
        this.support = support;
        index = Math.Clamp(initial, 0, images.Length - 1);
        Title = UiText.Translate("Изображения");
        Width = 1020;
        Height = 760;
        MinWidth = 480;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResize;
        // Caption height zero removes the system title bar, so the toolbar's mouse handler
        // supplies dragging and maximizing instead.
        WindowChrome.SetWindowChrome(this, new()
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new(6),
            CornerRadius = new(10),
            GlassFrameThickness = new(0),
            UseAeroCaptionButtons = false
        });
        SetResourceReference(BackgroundProperty, "Background.App");
        SetResourceReference(ForegroundProperty, "Text.Primary");

        Grid root = new();
        root.RowDefinitions.Add(new() { Height = new(60) });
        root.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new() { Height = new(44) });
        // The footer is taller only when BuildStrip will add thumbnails, which it does for two or
        // more images.
        root.RowDefinitions.Add(new() { Height = new(images.Length > 1 ? 72 : 32) });
        Grid toolbar = new() { Margin = new(20, 0, 20, 0) };
        toolbar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // A double-click toggles maximized state, while a single press starts a window drag.
        toolbar.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2) WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            else if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        };
        Border titleBadge = new()
        {
            Width = 32,
            Height = 32,
            CornerRadius = new(9),
            Margin = new(0, 0, 10, 0),
            Child = Glyph(LucideIcons.Data("image"), 16, "Accent.Foreground")
        };
        titleBadge.SetResourceReference(Border.BackgroundProperty, "Accent.Selected");
        toolbar.Children.Add(titleBadge);
        StackPanel titleCopy = new() { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(titleCopy, 1);
        titleCopy.Children.Add(new TextBlock { Text = UiText.Translate("Изображения"), FontSize = 15, FontWeight = FontWeights.SemiBold });
        detail.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        detail.Margin = new(0, 3, 0, 0);
        titleCopy.Children.Add(detail);
        toolbar.Children.Add(titleCopy);
        Border countBadge = new()
        {
            CornerRadius = new(9),
            Padding = new(12, 6, 12, 6),
            Margin = new(12, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = counter
        };
        countBadge.SetResourceReference(Border.BackgroundProperty, "Surface.Elevated");
        Grid.SetColumn(countBadge, 2);
        toolbar.Children.Add(countBadge);
        Button close = MakeIcon(LucideIcons.Data("x"), "Закрыть");
        Grid.SetColumn(close, 3);
        close.Click += (_, _) => Close();
        toolbar.Children.Add(close);
        root.Children.Add(toolbar);

        Grid.SetRow(stage, 1);
        // The Canvas leaves the image at its explicit natural Width and Height, so only the
        // RenderTransform places and scales it. Left and top alignment makes the offset measured
        // from the stage's top-left corner.
        Canvas translation = new();
        translation.Children.Add(image);
        stage.Children.Add(translation);
        stage.SetResourceReference(Panel.BackgroundProperty, "Background.App");
        image.HorizontalAlignment = HorizontalAlignment.Left;
        image.VerticalAlignment = VerticalAlignment.Top;
        statusBadge.SetResourceReference(Border.BackgroundProperty, "Surface.Elevated");
        statusBadge.Child = status;
        stage.Children.Add(statusBadge);
        StackPanel retryHost = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        retry.SetResourceReference(StyleProperty, "SurfaceButton");
        retry.Margin = new(0, 48, 0, 0);
        retryHost.Children.Add(retry);
        stage.Children.Add(retryHost);
        previous.HorizontalAlignment = HorizontalAlignment.Left;
        next.HorizontalAlignment = HorizontalAlignment.Right;
        previous.Margin = new(12, 0, 0, 0);
        next.Margin = new(0, 0, 12, 0);
        previous.SetResourceReference(BackgroundProperty, "Surface.Elevated");
        next.SetResourceReference(BackgroundProperty, "Surface.Elevated");
        stage.Children.Add(previous);
        stage.Children.Add(next);
        root.Children.Add(stage);

        Grid actions = new() { Margin = new(20, 4, 20, 4) };
        Grid.SetRow(actions, 2);
        // The star column holds zoomLabel, which keeps it centered between the left button pair
        // and the right button pair.
        foreach (GridLength width in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            actions.ColumnDefinitions.Add(new() { Width = width });
        FrameworkElement[] controls = [fit, actual, zoomLabel, copy, save];
        for (int column = 0; column < controls.Length; column++)
        {
            Grid.SetColumn(controls[column], column);
            actions.Children.Add(controls[column]);
        }
        actual.Margin = new(6, 0, 0, 0);
        save.Margin = new(6, 0, 0, 0);
        zoomLabel.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        root.Children.Add(actions);
        fit.ToolTip = UiText.Translate("Вписать изображение в окно");
        actual.ToolTip = UiText.Translate("Оригинальный размер: 1 пиксель изображения на пиксель экрана");
        copy.ToolTip = UiText.Translate("Копировать изображение");
        save.ToolTip = UiText.Translate("Сохранить изображение");
        fit.Click += (_, _) => { viewport.Fit(); ApplyViewport(); };
        actual.Click += (_, _) => { viewport.ActualSize(); ApplyViewport(); };
        copy.Click += async (_, _) => await CopyImage();
        save.Click += async (_, _) => await SaveImage();

        Grid footer = new() { Margin = new(20, 0, 20, 0) };
        Grid.SetRow(footer, 3);
        footer.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        dimensions.SetResourceReference(TextBlock.ForegroundProperty, "Text.Muted");
        footer.Children.Add(dimensions);
        Grid.SetColumn(strip, 1);
        footer.Children.Add(strip);
        root.Children.Add(footer);
        Content = root;

        // On narrow windows with more than four images, the strip needs the width, so the
        // dimensions text is hidden.
        SizeChanged += (_, _) => dimensions.Visibility = ActualWidth < 680 && images.Length > 4 ? Visibility.Collapsed : Visibility.Visible;
        previous.Click += (_, _) => Move(-1);
        next.Click += (_, _) => Move(1);
        retry.Click += async (_, _) => await Load();
        PreviewKeyDown += GalleryKeyDown;
        // Passing reset: false keeps the user's current zoom and pan when the stage or DPI
        // changes.
        stage.SizeChanged += (_, _) => ConfigureViewport(reset: false);
        DpiChanged += (_, _) => ConfigureViewport(reset: false);
        stage.PreviewMouseWheel += (_, e) =>
        {
            if (image.Source is null) return;
            // One wheel notch (Delta 120) zooms by 1.2, two notches by 1.44, and -120 by about
            // 0.833. The cursor position stays anchored.
            viewport.Zoom(Math.Pow(1.2, e.Delta / 120d), e.GetPosition(stage));
            ApplyViewport();
            e.Handled = true;
        };
        // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving even when the pointer
        // leaves the image.
        image.MouseLeftButtonDown += (_, e) =>
        {
            if (image.Source is null) return;
            panning = true;
            panAt = e.GetPosition(stage);
            image.CaptureMouse();
            e.Handled = true;
        };
        image.MouseMove += (_, e) =>
        {
            if (!panning) return;
            Point current = e.GetPosition(stage);
            viewport.Pan(current - panAt);
            panAt = current;
            ApplyViewport();
            e.Handled = true;
        };
        image.MouseLeftButtonUp += (_, e) =>
        {
            if (!panning) return;
            panning = false;
            image.ReleaseMouseCapture();
            e.Handled = true;
        };
        // Clears panning when capture is taken away by something other than the button release.
        image.LostMouseCapture += (_, _) => panning = false;
        // Unsubscribed again in Closed, so a closed window no longer reacts to cache changes.
        cache.Invalidated += CacheInvalidated;
        Loaded += async (_, _) =>
        {
            // An invalidation that arrived before Loaded has already set revoked, and Remove skips
            // unloaded windows, so the window closes here instead of loading.
            lock (contentGate) if (revoked) { Close(); return; }
            BuildStrip();
            await Load();
        };
        // Setting closed and clearing content first makes any later SetContent or export check
        // fail.
        Closed += (_, _) =>
        {
            closed = true;
            ClearContent();
            cache.Invalidated -= CacheInvalidated;
            stripLoading.Cancel();
            loading?.Cancel();
            loading?.Dispose();
            AvatarAnimation.SetSource(image, null);
            image.Source = null;
        };
        UpdateActions();
    }

    /// <summary>
    /// Formats the sender and the local time with the current culture's short date and time pattern
    /// "g", joined by a middle dot.
    /// </summary>
    internal void SetContext(string sender, DateTimeOffset at)
        => detail.Text = sender + " · " + at.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    /// <summary>
    /// Builds a stroke-only icon from path data. The stroke brush is set by resource key, so theme
    /// changes recolor it.
    /// </summary>
    private static Shapes.Path Glyph(string data, double size, string brush)
    {
        Shapes.Path path = new()
        {
            Data = Geometry.Parse(data),
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.8,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };
        path.SetResourceReference(Shapes.Shape.StrokeProperty, brush);
        return path;
    }

    /// <summary>
    /// The label is translated once for the tooltip and again for the automation name that screen
    /// readers announce.
    /// </summary>
    private static Button MakeIcon(string path, string label)
    {
        Button button = new()
        {
            Width = 36,
            Height = 36,
            Padding = new(8),
            ToolTip = UiText.Translate(label),
            Content = Glyph(path, 16, "Text.Primary")
        };
        button.SetResourceReference(StyleProperty, "IconButton");
        AutomationProperties.SetName(button, UiText.Translate(label));
        return button;
    }

    private static Button MakeAction(string text)
    {
        Button button = new()
        {
            Content = UiText.Translate(text),
            Height = 32,
            Padding = new(10, 4, 10, 4),
            FontSize = 12
        };
        button.SetResourceReference(StyleProperty, "SurfaceButton");
        AutomationProperties.SetName(button, UiText.Translate(text));
        return button;
    }

    /// <summary>
    /// Adds one 52-pixel button per image, with a 2-pixel accent border on the current one. A click
    /// on the image already shown does nothing.
    /// </summary>
    private void BuildStrip()
    {
        strip.Children.Clear();
        if (images.Length < 2) return;
        for (int position = 0; position < images.Length; position++)
        {
            // A for-loop variable is shared across iterations, so each click handler needs its own
            // copy of the position.
            int captured = position;
            Image thumb = new() { Stretch = Stretch.Uniform };
            Border frame = new()
            {
                Width = 48,
                Height = 48,
                CornerRadius = new(8),
                BorderThickness = new(position == index ? 2 : 1),
                Child = thumb
            };
            frame.SetResourceReference(Border.BackgroundProperty, "Surface.Default");
            frame.SetResourceReference(Border.BorderBrushProperty, position == index ? "Accent.Foreground" : "Border.Subtle");
            Button button = new()
            {
                Content = frame,
                ToolTip = $"{position + 1} / {images.Length}",
                Padding = new(0),
                Width = 52,
                Height = 52,
                Margin = new(2, 0, 2, 0)
            };
            button.SetResourceReference(StyleProperty, "IconButton");
            AutomationProperties.SetName(button, UiText.Translate("Открыть изображение") + " " + (position + 1).ToString(CultureInfo.CurrentCulture));
            button.Click += async (_, _) =>
            {
                if (index == captured) return;
                index = captured;
                await Load();
            };
            strip.Children.Add(button);
            // Not awaited, so the strip appears at once and each thumbnail fills in as it arrives.
            LoadStripImage(thumb, images[position]);
        }
    }

    /// <summary>
    /// Cancellations and failures are swallowed, and that thumbnail simply stays blank.
    /// </summary>
    private async Task LoadStripImage(Image target, ChatImageView item)
    {
        try
        {
            target.Source = await cache.Thumbnail(chat, item, stripLoading.Token, support);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns early when a chat is named and the gallery is in support mode, the chat differs, or
    /// a given id matches none of the gallery's items. A null chat, or this chat with a null or
    /// matching id, closes the gallery.
    /// </summary>
    private void CacheInvalidated(Guid? changedChat, string? id)
    {
        if (changedChat is { } affected && (support || affected != chat || id is not null && images.All(item => item.Id != id)))
            return;
        // Revoking under the lock takes effect at once on the calling thread, so exports fail
        // their next check even before Remove runs on the UI thread.
        ClearContent(revoke: true);
        // The event may be raised off the UI thread, so window work is marshalled through the
        // Dispatcher.
        if (Dispatcher.CheckAccess()) Remove();
        else Dispatcher.BeginInvoke(Remove);

        void Remove()
        {
            // Before Loaded, the Loaded handler sees revoked and closes the window itself.
            if (!IsLoaded) return;
            loading?.Cancel();
            stripLoading.Cancel();
            AvatarAnimation.SetSource(image, null);
            image.Source = null;
            Close();
        }
    }

    /// <summary>
    /// Waits up to 100 ms. If the full download wins, no thumbnail appears, which avoids a flash on
    /// fast loads. Otherwise it shows the thumbnail only while the download is still pending and
    /// not canceled. Errors are swallowed because Load reports the download failure.
    /// </summary>
    private async Task ShowThumbnailWhileLoading(ChatImageView item, Task<byte[]> full, CancellationToken ct)
    {
        try
        {
            if (await Task.WhenAny(full, Task.Delay(100, ct)) == full) return;
            ct.ThrowIfCancellationRequested();
            BitmapSource thumbnail = await cache.Thumbnail(chat, item, ct, support);
            if (!ct.IsCancellationRequested && !full.IsCompleted)
            {
                image.Source = thumbnail;
                ConfigureViewport(false);
                UpdateActions();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Async void because it is called from click and key handlers. Navigation stops at both ends
    /// and does not wrap.
    /// </summary>
    private async void Move(int delta)
    {
        int target = index + delta;
        if (target < 0 || target >= images.Length) return;
        index = target;
        await Load();
    }

    /// <summary>
    /// Cancels the previous load and resets all per-image state before any await. Bumping
    /// exportSequence and clearing exporting enables the new image's actions, and a still-running
    /// old export cannot reset them later.
    /// </summary>
    private async Task Load()
    {
        loading?.Cancel();
        loading?.Dispose();
        CancellationTokenSource source = loading = new();
        CancellationToken ct = source.Token;
        ChatImageView item = images[index];
        ClearContent();
        exportSequence++;
        exporting = false;
        AvatarAnimation.SetSource(image, null);
        image.Source = null;
        // Metadata size lets the viewport be laid out before decoding. Math.Max turns a 0 × 0
        // entry into 1 × 1, so ConfigureViewport does not skip it.
        pixelSize = new(Math.Max(1, item.Width), Math.Max(1, item.Height));
        ConfigureViewport(reset: true);
        UpdateActions();
        status.Text = UiText.Translate("Загрузка изображения…");
        statusBadge.VerticalAlignment = VerticalAlignment.Bottom;
        statusBadge.Visibility = Visibility.Visible;
        retry.Visibility = Visibility.Collapsed;
        counter.Text = $"{index + 1} / {images.Length}";
        dimensions.Text = $"{item.Width} × {item.Height}" + (item.Animated ? " · GIF" : "");
        previous.Visibility = images.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
        next.Visibility = previous.Visibility;
        previous.IsEnabled = index > 0;
        next.IsEnabled = index + 1 < images.Length;
        for (int i = 0; i < strip.Children.Count; i++)
        {
            if (strip.Children[i] is not Button button || button.Content is not Border frame) continue;
            frame.BorderThickness = new(i == index ? 2 : 1);
            frame.SetResourceReference(Border.BorderBrushProperty, i == index ? "Accent.Foreground" : "Border.Subtle");
        }
        try
        {
            // A cached thumbnail is shown immediately. Because cached is then non-null, the
            // delayed thumbnail path is not started.
            if (cache.TryThumbnail(chat, item, support, out BitmapSource? cached))
            {
                image.Source = cached;
                ConfigureViewport(reset: false);
                UpdateActions();
            }
            Task<byte[]> download = cache.Download(chat, item, thumbnail: false, ct, support);
            if (cached is null)
                _ = ShowThumbnailWhileLoading(item, download, ct);
            byte[] bytes = await download;
            ct.ThrowIfCancellationRequested();
            // For animated items pixelSize keeps the metadata size, since only the static branch
            // reads dimensions from a decoded bitmap.
            if (item.Animated)
            {
                AvatarAnimationAsset animation = await Task.Run(() => AvatarAnimation.DecodeChat(bytes), ct);
                ct.ThrowIfCancellationRequested();
                // SetContent refuses when the gallery is revoked, closed or this load is canceled.
                // Returning then leaves the decoded result unused.
                if (!SetContent(bytes, ct)) return;
                AvatarAnimation.SetSource(image, animation);
            }
            else
            {
                BitmapSource decoded = await Task.Run(() => Decode(bytes), ct);
                ct.ThrowIfCancellationRequested();
                if (!SetContent(bytes, ct)) return;
                pixelSize = new(decoded.PixelWidth, decoded.PixelHeight);
                image.Source = decoded;
            }
            ConfigureViewport(reset: false);
            UpdateActions();
            UiMotion.ImageReady(image);
            statusBadge.Visibility = Visibility.Collapsed;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            AppDiagnostics.Record(exception);
            if (!ct.IsCancellationRequested)
            {
                // An access refusal or an HTTP 403, 404 or 410 marks the image unavailable, so the
                // preview is cleared.
                bool unavailable = exception is UnauthorizedAccessException ||
                                   exception is ServiceException { StatusCode: HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Gone };
                if (unavailable)
                {
                    image.Source = null;
                    // Outside support mode the item is also dropped from the cache with notify:
                    // false. The same happens below for undecodable data.
                    if (!support) cache.Forget(chat, item.Id, notify: false);
                }
                else if (!support && exception is FileFormatException or NotSupportedException)
                {
                    cache.Forget(chat, item.Id, notify: false);
                }
                status.Text = UiText.Translate("Не удалось загрузить изображение");
                statusBadge.VerticalAlignment = VerticalAlignment.Center;
                retry.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// Natural size is in device-independent units, meaning pixels divided by the DPI scale. A 1920
    /// × 1080 image at 150% becomes 1280 × 720. Nothing happens until the stage has been measured,
    /// and its SizeChanged handler runs this again.
    /// </summary>
    private void ConfigureViewport(bool reset)
    {
        if (pixelSize.Width <= 0 || pixelSize.Height <= 0 || stage.ActualWidth <= 0 || stage.ActualHeight <= 0) return;
        DpiScale dpi = VisualTreeHelper.GetDpi(stage);
        Size natural = new(pixelSize.Width / dpi.DpiScaleX, pixelSize.Height / dpi.DpiScaleY);
        viewport.Configure(natural, new(stage.ActualWidth, stage.ActualHeight), reset);
        image.Width = natural.Width;
        image.Height = natural.Height;
        ApplyViewport();
    }

    /// <summary>
    /// Applies a uniform scale plus offset. The label rounds the scale, so 0.456 shows as 46%. The
    /// cursor signals panning when the scaled image exceeds the stage in either direction.
    /// </summary>
    private void ApplyViewport()
    {
        image.RenderTransform = new MatrixTransform(viewport.Scale, 0, 0, viewport.Scale, viewport.Offset.X, viewport.Offset.Y);
        zoomLabel.Text = Math.Round(viewport.Scale * 100).ToString(CultureInfo.CurrentCulture) + "%";
        image.Cursor = viewport.NaturalSize.Width * viewport.Scale > stage.ActualWidth || viewport.NaturalSize.Height * viewport.Scale > stage.ActualHeight
            ? Cursors.SizeAll : Cursors.Arrow;
    }

    /// <summary>
    /// Handled in the preview phase so keys work whatever control has focus.
    /// </summary>
    private async void GalleryKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }
        // Only Control by itself counts, so Ctrl+Shift+C falls through to the modifier check below
        // and is ignored.
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key is Key.C or Key.S)
        {
            e.Handled = true;
            if (e.Key == Key.C) await CopyImage();
            else await SaveImage();
            return;
        }
        if (Keyboard.Modifiers != ModifierKeys.None) return;
        if (e.Key == Key.Left) Move(-1);
        else if (e.Key == Key.Right) Move(1);
        else if (e.Key == Key.F)
        {
            viewport.Fit();
            ApplyViewport();
        }
        else if (e.Key is Key.D0 or Key.NumPad0)
        {
            viewport.ActualSize();
            ApplyViewport();
        }
        else if (e.Key is Key.Add or Key.OemPlus or Key.Subtract or Key.OemMinus)
        {
            viewport.Zoom(e.Key is Key.Add or Key.OemPlus ? 1.2 : 1 / 1.2,
                new(stage.ActualWidth / 2, stage.ActualHeight / 2));
            ApplyViewport();
        }
        else return;
        e.Handled = true;
    }

    /// <summary>
    /// Snapshot of the bytes, the content version and the load token that an export started from.
    /// </summary>
    private sealed record ExportContent(byte[] Bytes, long Version, CancellationToken Cancellation);

    private void ClearContent(bool revoke = false)
    {
        lock (contentGate)
        {
            contentVersion++;
            fullBytes = null;
            if (revoke) revoked = true;
        }
    }

    /// <summary>
    /// Publishes bytes only if the gallery is still open, not revoked, and this load was not
    /// canceled, all checked under the same lock.
    /// </summary>
    private bool SetContent(byte[] bytes, CancellationToken ct)
    {
        lock (contentGate)
        {
            if (revoked || closed || ct.IsCancellationRequested) return false;
            fullBytes = bytes;
            return true;
        }
    }

    /// <summary>
    /// Null while loading, after a clear, revoke or close, or once the current load is canceled.
    /// </summary>
    private ExportContent? GetExportContent()
    {
        lock (contentGate)
            return revoked || closed || fullBytes is null || loading is null || loading.IsCancellationRequested
                ? null : new(fullBytes, contentVersion, loading.Token);
    }

    private void EnsureExportCurrent(ExportContent content)
    {
        // This contract is only valid while contentGate is held.
        content.Cancellation.ThrowIfCancellationRequested();
        // Reference equality also catches replacement bytes that kept the same version.
        if (revoked || closed || content.Version != contentVersion || !ReferenceEquals(content.Bytes, fullBytes))
            throw new OperationCanceledException("Image is no longer available.", content.Cancellation);
    }

    /// <summary>
    /// Copy and Save need published bytes and no export in progress. Fit and 100% need only a
    /// displayed source, which can be a thumbnail.
    /// </summary>
    private void UpdateActions()
    {
        bool available = GetExportContent() is not null;
        copy.IsEnabled = save.IsEnabled = available && !exporting;
        fit.IsEnabled = actual.IsEnabled = image.Source is not null;
    }

    /// <summary>
    /// After close the badge is not updated.
    /// </summary>
    private void ExportFeedback(string text)
    {
        if (closed) return;
        status.Text = UiText.Translate(text);
        statusBadge.VerticalAlignment = VerticalAlignment.Bottom;
        statusBadge.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Decodes off the UI thread, then writes to the clipboard only after the snapshot is confirmed
    /// still current under the lock.
    /// </summary>
    private async Task CopyImage()
    {
        ExportContent? content = GetExportContent();
        if (content is null || exporting) return;
        int operation = ++exportSequence;
        exporting = true;
        UpdateActions();
        try
        {
            BitmapSource source = await Task.Run(() => Decode(content.Bytes), content.Cancellation);
            lock (contentGate)
            {
                EnsureExportCurrent(content);
                // WPF clipboard writes must happen on the STA UI thread.
                System.Windows.Clipboard.SetImage(source);
            }
            ExportFeedback("Изображение скопировано");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            AppDiagnostics.Record(exception);
            ExportFeedback("Не удалось скопировать изображение. Повторите попытку.");
        }
        finally
        {
            // Only the export whose number is still current clears the busy flag, so a Load or
            // newer export in between keeps control of it.
            if (operation == exportSequence) { exporting = false; UpdateActions(); }
        }
    }

    /// <summary>
    /// ImageExtension throws for unknown formats, which ends up as the failure message. For ".png"
    /// the filter becomes "PNG|*.png" and the name carries a local timestamp.
    /// </summary>
    private async Task SaveImage()
    {
        ExportContent? content = GetExportContent();
        if (content is null || exporting) return;
        int operation = ++exportSequence;
        exporting = true;
        UpdateActions();
        try
        {
            string extension = ImageExtension(content.Bytes);
            SaveFileDialog dialog = new()
            {
                Title = UiText.Translate("Сохранить изображение"),
                FileName = "Dranodex-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + extension,
                DefaultExt = extension,
                Filter = extension[1..].ToUpperInvariant() + "|*" + extension,
                AddExtension = true,
                OverwritePrompt = true,
                CheckPathExists = true
            };
            // If the dialog is dismissed, the method returns and finally still re-enables the
            // actions.
            if (dialog.ShowDialog(this) != true) return;
            await WriteExport(dialog.FileName, content);
            ExportFeedback("Изображение сохранено");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            AppDiagnostics.Record(exception);
            ExportFeedback("Не удалось сохранить изображение. Повторите попытку.");
        }
        finally
        {
            if (operation == exportSequence) { exporting = false; UpdateActions(); }
        }
    }

    // Shared ChatImageGallery integration point: same currently loaded bytes as the Save/Ctrl+S action.
    internal async Task SaveCurrentImage(string file)
    {
        // Unlike the button paths, throws when nothing is loaded so the caller learns the save did
        // not happen.
        ExportContent content = GetExportContent() ?? throw new InvalidOperationException("Image is not loaded.");
        await WriteExport(file, content);
    }

    /// <summary>
    /// Writes a temporary file in the target directory, then replaces the target under the lock
    /// only if the snapshot is still current. A revoke during the write leaves the target
    /// untouched.
    /// </summary>
    private async Task WriteExport(string file, ExportContent content)
    {
        file = Path.GetFullPath(file);
        string temporary = Path.Combine(Path.GetDirectoryName(file)!, ".dranodex-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            lock (contentGate)
                EnsureExportCurrent(content);
            await File.WriteAllBytesAsync(temporary, content.Bytes, content.Cancellation);
            lock (contentGate)
            {
                EnsureExportCurrent(content);
                File.Move(temporary, file, overwrite: true);
            }
        }
        finally
        {
            // After a successful move the temporary file no longer exists. File.Delete does not
            // throw for a missing file, and other cleanup errors are ignored.
            try { File.Delete(temporary); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Picks the extension from leading bytes, checking the listed signatures in order. StartsWith
    /// is false for shorter arrays, and the second check tests the length explicitly.
    /// </summary>
    internal static string ImageExtension(byte[] bytes)
    {
        if (bytes.AsSpan().StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) return ".png";
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return ".jpg";
        if (bytes.AsSpan().StartsWith("GIF87a"u8) || bytes.AsSpan().StartsWith("GIF89a"u8)) return ".gif";
        throw new InvalidDataException("Unsupported image format.");
    }

    /// <summary>
    /// OnLoad reads the whole stream during EndInit, so disposing the stream afterwards is fine.
    /// Freezing lets a bitmap decoded on a worker thread be used on the UI thread.
    /// </summary>
    private static BitmapSource Decode(byte[] bytes)
    {
        using MemoryStream stream = new(bytes);
        BitmapImage decoded = new();
        decoded.BeginInit();
        decoded.CacheOption = BitmapCacheOption.OnLoad;
        decoded.StreamSource = stream;
        decoded.EndInit();
        decoded.Freeze();
        return decoded;
    }
}
