/*
 * Shows a chat's images as a paged, virtualized grid of rows of three, inside a borderless dialog
 * with its own title bar and footer. A load starts once the window is loaded, and each "more" or
 * "retry" click fetches the next page through the injected loader using the `nextBefore` cursor.
 * Pages are checked, then flattened into `items` and grouped into `rows` by `RebuildRows`. Cache
 * invalidation events remove single images or close the window. Closing, external cancellation,
 * and authorization or access errors all go through `ClosePrivate`, which also closes any open
 * galleries.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Rentaro.Core;
using Rentaro.Desktop;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace Rentaro.Wpf;

internal sealed class ChatMediaView : Window
{
    private readonly ChatImageCache cache;
    /// <summary>
    /// Called with the current cursor (null for the first page) and the window's lifetime token.
    /// </summary>
    private readonly Func<long?, CancellationToken, Task<ChatMediaPage>> loadPage;
    /// <summary>
    /// Flat list of loaded images in display order; `rows` is always rebuilt from it.
    /// </summary>
    private readonly List<MediaItem> items = new();
    /// <summary>
    /// Image ids the cache has invalidated; kept so later pages cannot add them back.
    /// </summary>
    private readonly HashSet<string> removed = new(StringComparer.Ordinal);
    private readonly ObservableCollection<MediaRow> rows = new();
    private readonly ListBox list = new()
    {
        Margin = new Thickness(16, 0, 16, 0),
        HorizontalContentAlignment = HorizontalAlignment.Stretch
    };
    private readonly TextBlock state = new()
    {
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(24)
    };
    private readonly TextBlock pageState = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis
    };
    private readonly Button more = ActionButton("Показать ещё");
    private readonly Button retry = ActionButton("Повторить");
    private readonly bool preview;
    private readonly CancellationTokenSource lifetime;
    /// <summary>
    /// Cached because reading `Token` from a disposed source throws; `Cancellation` must stay
    /// readable after `Closed` disposes `lifetime`.
    /// </summary>
    private readonly CancellationToken lifetimeToken;
    private readonly CancellationTokenRegistration cancellation;
    /// <summary>
    /// Cursor for the next page. Null means either nothing has been loaded yet or the last page was
    /// reached; `loaded` tells the two cases apart.
    /// </summary>
    private long? nextBefore;
    private bool loaded;
    private bool loading;
    private bool closed;

    internal Guid ChatId { get; }
    internal int ImageCount => items.Count;
    internal bool IsLoading => loading;
    internal long? NextBefore => nextBefore;

    internal ChatMediaView(
        Guid chatId,
        string title,
        ChatImageCache cache,
        Func<long?, CancellationToken, Task<ChatMediaPage>> loadPage,
        CancellationToken ct,
        bool preview = false)
    {
        ChatId = chatId;
        this.cache = cache;
        this.loadPage = loadPage;
        this.preview = preview;
        // Linked, so cancelling the caller's token or closing this window both cancel in-flight
        // loads and thumbnail requests.
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lifetimeToken = lifetime.Token;
        Title = T("Медиа переписки");
        Width = 760;
        Height = 660;
        MinWidth = 480;
        MinHeight = 420;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResize;
        RentaroDesign.Apply(this);
        System.Windows.Shell.WindowChrome.SetWindowChrome(this,
            new System.Windows.Shell.WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(6),
                CornerRadius = new CornerRadius(10),
                GlassFrameThickness = new Thickness(0),
                UseAeroCaptionButtons = false
            });

        var document = new Grid();
        document.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });
        document.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        document.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var titleBar = new Grid
        {
            Margin = new Thickness(20, 0, 16, 0)
        };
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var titleText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Uses the translated window title; the `title` argument becomes the subtitle below it.
        titleText.Children.Add(new TextBlock { Text = Title, FontSize = 18, FontWeight = FontWeights.SemiBold });
        var subtitle = new TextBlock
        {
            Text = title,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 16, 0)
        };
        subtitle.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        titleText.Children.Add(subtitle);
        titleBar.Children.Add(titleText);
        titleText.MouseLeftButtonDown += (_, e) =>
        {
            // The chrome has no caption area, so dragging and double-click maximize are done by
            // hand. `DragMove` throws unless the left button is down, hence the state check.
            if (e.ClickCount == 2)
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            else if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        };
        var close = new Button { Width = 32, Height = 32, Padding = new Thickness(7), Content = MediaIcon("x", 16, "Text.Primary"), ToolTip = T("Закрыть") };
        close.SetResourceReference(StyleProperty, "IconButton");
        AutomationProperties.SetName(close, T("Закрыть"));
        close.Click += (_, _) => Close();
        Grid.SetColumn(close, 1);
        titleBar.Children.Add(close);
        document.Children.Add(titleBar);

        var content = new Grid();
        Grid.SetRow(content, 1);
        list.ItemsSource = rows;
        list.SetResourceReference(BackgroundProperty, "Background.App");
        // Recycling virtualization with item scrolling needs `CanContentScroll`; without it every
        // row would be realized at once.
        VirtualizingPanel.SetIsVirtualizing(list, true);
        VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
        VirtualizingPanel.SetScrollUnit(list, ScrollUnit.Item);
        ScrollViewer.SetCanContentScroll(list, true);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        var rowTemplate = new FrameworkElementFactory(typeof(ChatMediaRowView));
        list.ItemTemplate = new DataTemplate { VisualTree = rowTemplate };
        AutomationProperties.SetName(list, T("Медиа переписки"));
        content.Children.Add(list);
        state.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        content.Children.Add(state);
        document.Children.Add(content);

        var footer = new Grid
        {
            Margin = new Thickness(20, 12, 20, 16)
        };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pageState.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        pageState.FontSize = 12;
        pageState.Margin = new Thickness(0, 0, 12, 0);
        footer.Children.Add(pageState);
        // Both buttons share `LoadNext`; its `loading` guard turns repeated clicks into no-ops.
        more.Click += async (_, _) => await LoadNext();
        retry.Click += async (_, _) => await LoadNext();
        Grid.SetColumn(more, 1);
        Grid.SetColumn(retry, 2);
        footer.Children.Add(more);
        footer.Children.Add(retry);
        Grid.SetRow(footer, 2);
        document.Children.Add(footer);

        Content = document;
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        };
        cache.Invalidated += CacheInvalidated;
        // The callback may run on any thread, so it is marshalled to the dispatcher before
        // touching the window.
        cancellation = ct.Register(() =>
        {
            if (Dispatcher.CheckAccess())
                Cancelled();
            else
                Dispatcher.BeginInvoke(Cancelled);
        });
        Loaded += async (_, _) =>
        {
            // Cancellation that arrived before loading only cancelled `lifetime` (see
            // `Cancelled`), so the window closes here instead.
            if (lifetime.IsCancellationRequested)
            {
                ClosePrivate();
                return;
            }
            await LoadNext();
        };
        Closed += (_, _) =>
        {
            // Also reached after `ClosePrivate` calls `Close`. The token source is cancelled and
            // the registration disposed before the source itself is disposed.
            closed = true;
            cache.Invalidated -= CacheInvalidated;
            lifetime.Cancel();
            cancellation.Dispose();
            rows.Clear();
            items.Clear();
            lifetime.Dispose();
        };
        // With no items yet, this shows the centered message and leaves both footer buttons
        // hidden.
        ShowState(T("Загрузка медиа…"), false);

        void Cancelled()
        {
            if (closed) return;
            // Before `Loaded`, closing is left to the `Loaded` handler, which checks `lifetime`.
            if (IsLoaded)
                ClosePrivate();
            else
                lifetime.Cancel();
        }
    }

    private static string T(string text) => UiText.Translate(text);

    private static Button ActionButton(string text)
    {
        var button = new Button
        {
            Content = T(text),
            Height = 32,
            MinWidth = 104,
            Padding = new Thickness(12, 4, 12, 4),
            Visibility = Visibility.Collapsed
        };
        button.SetResourceReference(StyleProperty, "SurfaceButton");
        AutomationProperties.SetName(button, T(text));
        return button;
    }

    internal static FrameworkElement MediaIcon(string name, double size, string brush)
    {
        var icon = new Path
        {
            Data = System.Windows.Media.Geometry.Parse(LucideIcons.Data(name)),
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.75,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };
        icon.SetResourceReference(Path.StrokeProperty, brush);
        return icon;
    }

    /// <summary>
    /// The centered `state` text is used only while there are no items; once items exist, the same
    /// text goes to the footer instead. `more` is shown only after a successful load that left a
    /// cursor.
    /// </summary>
    private void ShowState(string text, bool failure)
    {
        state.Text = text;
        state.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        pageState.Text = items.Count > 0 ? text : "";
        retry.Visibility = failure ? Visibility.Visible : Visibility.Collapsed;
        retry.IsEnabled = !loading;
        more.Visibility = !failure && loaded && nextBefore.HasValue
            ? Visibility.Visible
            : Visibility.Collapsed;
        more.IsEnabled = !loading;
    }

    internal async Task LoadNext()
    {
        // Returns when a load is running or the last page was reached: `loaded` with a null cursor
        // means no further pages.
        if (closed || loading || lifetime.IsCancellationRequested || (loaded && !nextBefore.HasValue)) return;
        loading = true;
        ShowState(T("Загрузка медиа…"), false);
        var before = nextBefore;
        try
        {
            var page = await loadPage(before, lifetime.Token);
            // A page that arrives after closing is dropped; `finally` still clears `loading`.
            if (closed || lifetime.IsCancellationRequested) return;
            // Rejects pages over 50 entries, a non-positive cursor, or a cursor that does not move
            // back. For example, with `before` = 100, a `NextBefore` of 100 throws; a null
            // `NextBefore` passes and marks the final page.
            if (page.Items is null || page.Items.Length > 50 || page.NextBefore is <= 0
                || (before.HasValue && page.NextBefore >= before))
                throw new System.IO.InvalidDataException("Invalid media page");
            // Seeded with ids already shown, so `Add` returning false filters out duplicates both
            // across pages and within this page.
            var existing = items.Select(item => item.Image.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var entry in page.Items.OrderByDescending(entry => entry.MessageId))
            {
                // Skips bad entries instead of failing the page: non-positive ids, ids not older
                // than the cursor, and a missing or over-six image list.
                if (entry.MessageId <= 0 || (before.HasValue && entry.MessageId >= before.Value)
                    || entry.Images is null || entry.Images.Length > 6) continue;
                foreach (var image in entry.Images)
                {
                    if (!removed.Contains(image.Id) && existing.Add(image.Id))
                    {
                        items.Add(new MediaItem(entry.MessageId, entry.SenderName, entry.CreatedAt, image));
                    }
                }
            }
            loaded = true;
            nextBefore = page.NextBefore;
            RebuildRows();
            ShowState(items.Count == 0
                ? T("В этой переписке пока нет изображений")
                : preview ? T("Предпросмотр: изображения не загружаются") : T("Нажмите на изображение, чтобы открыть"), false);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (UnauthorizedAccessException)
        {
            cache.Clear();
            ClosePrivate();
        }
        catch (ServiceException ex) when (ex.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Gone)
        {
            cache.ForgetChat(ChatId);
            ClosePrivate();
        }
        catch (Exception ex)
        {
            AppDiagnostics.Record(ex);
            // Any other failure is recorded and shows retry; `nextBefore` is unchanged, so retry
            // asks for the same page.
            if (!closed) ShowState(T("Не удалось загрузить медиа. Повторите попытку."), true);
        }
        finally
        {
            // `ShowState` disabled the buttons while loading, so they are re-enabled here, unless
            // the window closed during the load.
            loading = false;
            if (!closed)
            {
                retry.IsEnabled = true;
                more.IsEnabled = true;
            }
        }
    }

    private void RebuildRows()
    {
        // Rounds up to whole rows: 7 items give (7 + 2) / 3 = 3 rows, the last holding one item.
        var count = (items.Count + 2) / 3;
        for (var index = 0; index < count; index++)
        {
            var rowItems = items.Skip(index * 3).Take(3).ToArray();
            // Only rows whose contents changed are replaced, so unchanged rows keep their realized
            // containers and loaded thumbnails.
            if (index >= rows.Count)
                rows.Add(new MediaRow(this, rowItems));
            else if (!rows[index].Items.AsSpan().SequenceEqual(rowItems))
                rows[index] = new MediaRow(this, rowItems);
        }

        while (rows.Count > count)
            rows.RemoveAt(rows.Count - 1);
    }


    private void CacheInvalidated(Guid? chat, string? imageId)
    {
        // A null chat addresses every chat; other chats' events are ignored.
        if (chat is not null && chat != ChatId) return;
        if (Dispatcher.CheckAccess()) Remove();
        else Dispatcher.BeginInvoke(Remove);

        void Remove()
        {
            if (closed) return;
            // A global event, or a chat event with no image id, closes the window instead of
            // removing a single image.
            if (chat is null || imageId is null)
            {
                ClosePrivate();
                return;
            }
            removed.Add(imageId);
            items.RemoveAll(item => item.Image.Id == imageId);
            RebuildRows();
            // While a load is running, its own `ShowState` call will update the text, so none is
            // set here.
            if (items.Count == 0 && !loading)
            {
                ShowState(T("В этой переписке пока нет изображений"), false);
            }
        }
    }

    private void ClosePrivate()
    {
        if (closed) return;
        closed = true;
        lifetime.Cancel();
        rows.Clear();
        items.Clear();
        // Galleries are opened as modal dialogs owned by this window, so they are closed first.
        foreach (var window in OwnedWindows.OfType<ChatImageGallery>().ToArray()) window.Close();
        Close();
    }

    internal void Open(MediaItem item)
    {
        // Preview mode never opens the gallery. `Contains` uses record value equality against the
        // current items.
        if (closed || preview || lifetime.IsCancellationRequested || !items.Contains(item)) return;
        // The gallery gets only the images from the clicked item's message, with `index` pointing
        // at the clicked one.
        var group = items
            .Where(candidate => candidate.MessageId == item.MessageId
                             && !removed.Contains(candidate.Image.Id))
            .ToArray();
        var index = Array.FindIndex(group, candidate => candidate.Image.Id == item.Image.Id);
        if (index < 0) return;
        var gallery = new ChatImageGallery(
            cache,
            ChatId,
            group.Select(candidate => candidate.Image).ToArray(),
            index)
        {
            Owner = this
        };
        gallery.SetContext(item.Sender, item.At);
        gallery.ShowDialog();
    }

    internal async Task LoadThumbnail(Image target, MediaItem item, CancellationToken ct)
    {
        try
        {
            // In preview, only an already cached thumbnail is shown and nothing is fetched.
            if (preview)
            {
                if (cache.TryThumbnail(ChatId, item.Image, false, out var cached))
                    target.Source = cached;
                return;
            }
            var image = await cache.Thumbnail(ChatId, item.Image, ct, false);
            // After the await, the target is set only if the window, the request and the image are
            // all still current. Any failure leaves `target` unchanged.
            if (!closed && !ct.IsCancellationRequested && !lifetime.IsCancellationRequested
                && !removed.Contains(item.Image.Id))
                target.Source = image;
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    internal CancellationToken Cancellation => lifetimeToken;
    internal bool Preview => preview;

    /// <summary>
    /// A record, so two items compare equal when all four values match; `RebuildRows` and `Open`
    /// rely on this.
    /// </summary>
    internal sealed record MediaItem(
        long MessageId,
        string Sender,
        DateTimeOffset At,
        ChatImageView Image);

    /// <summary>
    /// Carries its owner so each row can reach `Open`, `LoadThumbnail` and `Cancellation`. Because
    /// `Items` is an array, two rows are equal only if they share the same array instance.
    /// </summary>
    internal sealed record MediaRow(ChatMediaView Owner, MediaItem[] Items);
}
