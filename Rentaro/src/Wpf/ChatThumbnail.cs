/*
 * Lazily loads chat image thumbnails into WPF Image elements through an attached property. Setting
 * the property resets the element and, once per Image, hooks Loaded, Unloaded and LayoutUpdated,
 * keeping per-element state in a weak table so it does not keep the Image alive. Each of those
 * events calls Start, which loads only when nothing is pending, no failure is recorded and no
 * source is set. The image must also be on screen in a MainWindow, and it takes its chat id from
 * the nearest ConversationItem or MessageItem data context.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Rentaro.Core;

namespace Rentaro.Wpf;

public static class ChatThumbnail
{
    public static readonly DependencyProperty ItemProperty = DependencyProperty.RegisterAttached(
        "Item", typeof(ChatImageView), typeof(ChatThumbnail), new PropertyMetadata(null, Changed));

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Image, State> states = [];

    public static void SetItem(DependencyObject target, ChatImageView item) => target.SetValue(ItemProperty, item);
    public static ChatImageView? GetItem(DependencyObject target) => (ChatImageView?)target.GetValue(ItemProperty);

    private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        if (target is not Image image) return;
        // Handlers are attached only the first time an Image gets a value, so later Item changes
        // reuse the state and do not stack handlers.
        if (!states.TryGetValue(image, out var state))
        {
            state = new State();
            states.Add(image, state);
            image.Loaded += (_, _) => Start(image, state);
            image.Unloaded += (_, _) =>
            {
                state.Loading?.Cancel();
                state.Loading = null;
                state.Failed = false;
                image.Source = null;
            };
            image.LayoutUpdated += (_, _) => Start(image, state);
        }
        // Cancels any in-flight load and clears a past failure, so the new item gets a fresh
        // attempt.
        state.Loading?.Cancel();
        state.Loading = null;
        state.Failed = false;
        image.Source = null;
        Start(image, state);
    }

    private sealed class State
    {
        public CancellationTokenSource? Loading;
        public bool Failed;
    }

    private static bool InViewport(Image image)
    {
        if (!image.IsLoaded || !image.IsVisible) return false;
        for (DependencyObject? parent = VisualTreeHelper.GetParent(image); parent is Visual; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is not FrameworkElement element) continue;
            // Only clipping ancestors or scroll presenters can hide the image, so other ancestors
            // are skipped.
            if (!element.ClipToBounds && parent is not ScrollContentPresenter) continue;
            try
            {
                // An InvalidOperationException from TransformToAncestor is treated as not visible.
                if (!image.TransformToAncestor(element).TransformBounds(new Rect(image.RenderSize)).IntersectsWith(new Rect(element.RenderSize))) return false;
            }
            catch (InvalidOperationException) { return false; }
        }
        return true;
    }

    private static async void Start(Image image, State state)
    {
        if (state.Loading != null || state.Failed || image.Source != null) return;
        var item = GetItem(image);
        if (item == null || !InViewport(image) || System.Windows.Window.GetWindow(image) is not MainWindow window) return;
        Guid? chatId = null;
        for (DependencyObject? parent = image; parent != null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is not FrameworkElement element) continue;
            if (element.DataContext is ConversationItem conversation) { chatId = conversation.Id; break; }
            if (element.DataContext is MessageItem message) { chatId = message.Value.ChatId; break; }
        }
        if (chatId == null) return;
        using CancellationTokenSource stop = new();
        try
        {
            // Storing the source lets Changed and Unloaded cancel it. The catch and finally blocks
            // change state only while it still holds this source, because a newer load may have
            // replaced it.
            state.Loading = stop;
            ImageSource value = await window.ChatImagesCache.Thumbnail(chatId.Value, item, stop.Token, false);
            if (stop.IsCancellationRequested) return;
            // The id check keeps a result for an older item from landing on an element that now
            // shows another.
            if (GetItem(image)?.Id == item.Id) image.Source = value;
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception) { if (state.Loading == stop) state.Failed = true; }
        finally { if (state.Loading == stop) state.Loading = null; }
    }
}
