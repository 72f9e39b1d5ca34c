/*
 * Keeps loaded messages in step with the server and opens the per-message context menu.
 * RefreshChangedMessages fetches the span between the first and last loaded Ids and passes each
 * already loaded match to ApplyChatMessage, which also evicts cached images the update dropped.
 * The click and context handlers all end in OpenMessageMenu. It re-checks that the row still shows
 * its message, anchors the ContextMenu resource to the row's visible area and leaves closing to a
 * MessageMenuWatch.
 */
using System.Collections.Specialized;
using System.Windows.Controls.Primitives;
using Rentaro.Core;

namespace Rentaro.Wpf;

public partial class MainWindow
{
    private async Task RefreshChangedMessages(long revision, CancellationToken ct)
    {
        // Skips when the revision already matches, when there is no chat or nothing is loaded, or
        // while history navigation runs. messageRevision only advances at the very end, so any
        // early exit lets a later revision change retry.
        if (revision == messageRevision || currentChat is not { } id || vm.Messages.Count == 0
            || navigatingHistory) return;
        // Snapshot of historyGeneration, compared after the await so the page is discarded if the
        // history was reloaded meanwhile.
        var generation = historyGeneration;
        var page = await api.Get<ChatPage>(
            $"api/chats/{id}/refresh?from={vm.Messages[0].Id}&through={vm.Messages[^1].Id}", ct);
        if (ct.IsCancellationRequested || id != currentChat || generation != historyGeneration) return;
        // ToDictionary throws on duplicate keys, so loaded Ids must be unique. Returned messages
        // that are not loaded are ignored, so this only updates and never inserts.
        var loaded = vm.Messages.ToDictionary(item => item.Id);
        foreach (var updated in page.Messages)
            if (loaded.TryGetValue(updated.Id, out var existing)) ApplyChatMessage(existing, updated);
        RefreshMessageGroups();
        messageRevision = page.Revision;
    }

    private void ApplyChatMessage(MessageItem existing, ChatMessage updated)
    {
        // Read before Apply so the comparison uses the images shown until now. An image is
        // forgotten when the message is deleted or its Id is absent from the update, and a null
        // Images list counts as absent.
        var previousImages = existing.Images;
        foreach (var image in previousImages)
            if (updated.Deleted || updated.Images?.Any(i => i.Id == image.Id) != true)
                ChatImagesCache.Forget(updated.ChatId, image.Id, true);
        existing.Apply(updated);
        ObserveOrganisationMessage(updated);
    }

    private async void ReactionMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { DataContext: MessageItem message, Tag: string emoji })
            await Run(() => ChangeReaction(message, emoji));
    }

    private void MessageContext_Opening(object sender, ContextMenuEventArgs e)
    {
        // A negative or NaN cursor position, as when the menu is opened from the keyboard, passes
        // no pointer, so the menu anchors to the row rather than the mouse.
        e.Handled = true; OpenMessageMenu(sender, false, !(e.CursorLeft >= 0) || !(e.CursorTop >= 0) ? null : Mouse.GetPosition(this));
    }

    private void MessageMore_Click(object sender, RoutedEventArgs e) => OpenMessageMenu(sender, false);

    private void MessageReaction_Click(object sender, RoutedEventArgs e)
        => OpenMessageMenu(sender, true);

    private void OpenMessageMenu(object sender, bool reactions, Point? pointer = null)
    {
        // Bails out unless the message is still in the current chat's list and the window and list
        // are visible and not minimized. The sender must share this window's presentation source,
        // and its container row must still hold that same message.
        if (sender is not FrameworkElement origin || origin.DataContext is not MessageItem message
            || !IsVisible || WindowState == WindowState.Minimized || !MessageList.IsVisible
            || !vm.ShowChat || currentChat != message.ChatId || !vm.Messages.Contains(message)
            || PresentationSource.FromVisual(origin) != PresentationSource.FromVisual(this)
            || ItemsControl.ContainerFromElement(MessageList, origin) is not ListBoxItem row
            || row.DataContext != message || !origin.IsVisible) return;
        // The same visual container may be recycled for another message after its button
        // was rendered. Keep the viewport observers live, but never let that stale menu
        // become visible again once this row has left the viewport.
        var rowBounds = origin.TransformToAncestor(this).TransformBounds(new Rect(origin.RenderSize));
        var viewport = MessageList.TransformToAncestor(this).TransformBounds(new Rect(MessageList.RenderSize));
        // Both rectangles are in window coordinates. A row with no area or lying wholly outside
        // the list viewport gets no menu; otherwise the anchor is clipped to the visible part.
        if (rowBounds.IsEmpty || rowBounds.Width <= 0 || rowBounds.Height <= 0
            || !rowBounds.IntersectsWith(viewport)) return;
        rowBounds.Intersect(viewport);
        // A pointer inside the visible part narrows the anchor to a 1x1 rectangle, e.g. a click at
        // (120, 300) gives Rect(120, 300, 1, 1), so the menu opens at the cursor.
        if (pointer is { } point && rowBounds.Contains(point))
            rowBounds = new Rect(point, new Size(1, 1));
        // WPF can reuse the ControlTemplate popup instance for a later open ContextMenu.
        openMessageMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        var menu = (ContextMenu)FindResource("MessageMenu");
        menu.DataContext = message; menu.PlacementTarget = this;
        // With Relative placement against the window, PlacementRectangle is read in the window
        // coordinates computed above.
        menu.Placement = PlacementMode.Relative; menu.PlacementRectangle = rowBounds;
        if (!reactions) AddOrganisationMessageActions(menu, message);
        if (reactions)
        {
            // First throws if no item has the translated header. Items are removed from the
            // submenu before being re-added because a WPF element can have only one items host.
            // Clearing the menu leaves just the reactions at top level.
            var reaction = menu.Items.OfType<MenuItem>().First(m => m.Header as string == UiText.Translate("Реакция"));
            var items = reaction.Items.Cast<object>().ToArray();
            reaction.Items.Clear();
            menu.Items.Clear();
            foreach (var item in items) menu.Items.Add(item);
        }
        // A context menu is topmost and would otherwise leak above the updater and
        // participant panels. Close only that exact instance so switching rows or
        // chats cannot close a newer message menu.
        var startedChat = currentChat; var owner = state?.Me.Id;
        // Bounds of the whole row, not the clicked element, taken once so later positions can be
        // compared against it.
        var rowBoundsSnapshot = row.TransformToAncestor(this).TransformBounds(new Rect(row.RenderSize));
        async void close(object? _, EventArgs __)
        {
            LocationChanged -= close; StateChanged -= close;
            MessageList.LayoutUpdated -= layoutChanged;
            if (menu.IsOpen) menu.IsOpen = false;
        }
        // The row can keep its virtualization container while its stable message Id is
        // moved to another item. Close when that item leaves this exact container.
        async void rowDataChanged(object? _, DependencyPropertyChangedEventArgs change)
        {
            if (!ReferenceEquals(change.NewValue, message) && menu.IsOpen) await Run(() => close(null, EventArgs.Empty));
        }
        async void rowUnloaded(object? _, RoutedEventArgs __) => await Run(() => close(null, EventArgs.Empty));
        async void sizeChanged(object? _, SizeChangedEventArgs __)
        {
            if (menu.IsOpen && row.TransformToAncestor(this).TransformBounds(
                    new Rect(row.RenderSize)) != rowBoundsSnapshot) await Run(() => close(null, EventArgs.Empty));
        }
        async void layoutChanged(object? _, EventArgs __)
        {
            if (menu.IsOpen && (!row.IsVisible || row.TransformToAncestor(this).TransformBounds(
                    new Rect(row.RenderSize)) != rowBoundsSnapshot)) await Run(() => close(null, EventArgs.Empty));
        }
        async void visibility(object? _, DependencyPropertyChangedEventArgs change)
        {
            // Hiding is not necessarily a Window.Deactivated transition: ShowInTaskbar
            // minimization and tray restoration can both change visibility in place.
            // The relative menu would remain positioned against the old hidden layout.
            if (change.NewValue is false || menu.IsOpen) await Run(() => close(null, EventArgs.Empty));
        }
        // MessageMenuWatch watches the menu: any change of the window, chat, account, row or list closes it.
        var watch = new MessageMenuWatch { window = this, chatId = startedChat, owner = owner, row = row, message = message, menu = menu, rowBounds = rowBoundsSnapshot };
        LocationChanged += watch.OnWindowMoved; StateChanged += watch.OnWindowMoved;
        MessageList.LayoutUpdated += watch.OnListLayoutUpdated;
        IsVisibleChanged += watch.OnVisibilityChanged;
        MessageList.IsVisibleChanged += watch.OnVisibilityChanged;
        row.Unloaded += watch.OnRowUnloaded;
        row.DataContextChanged += watch.OnRowDataContextChanged;
        SizeChanged += watch.OnWindowSizeChanged;
        vm.Messages.CollectionChanged += watch.OnMessagesChanged;
        void itemsChanged(object? _, NotifyCollectionChangedEventArgs change)
        {
            var changed = change.Action switch
            {
                NotifyCollectionChangedAction.Reset => true,
                NotifyCollectionChangedAction.Replace => change.NewItems?.Contains(message) != false
                    || change.OldItems?.Contains(message) == true,
                _ => change.NewItems?.Contains(message) == true || change.OldItems?.Contains(message) == true,
            };
            if (changed && menu.IsOpen) _ = Run(() => close(null, EventArgs.Empty));
        }
        async void scrolled(object? _, ScrollChangedEventArgs change)
        {
            bool shouldClose = menu.IsOpen && (change.VerticalChange != 0 || change.HorizontalChange != 0);
            if (menu.IsOpen && !shouldClose)
            {
                var current = row.TransformToAncestor(this).TransformBounds(new Rect(row.RenderSize));
                var viewport = MessageList.TransformToAncestor(this).TransformBounds(new Rect(MessageList.RenderSize));
                shouldClose = current.IsEmpty || current.Width <= 0 || current.Height <= 0 || !current.IntersectsWith(viewport);
            }
            if (shouldClose) await Run(() => close(null, EventArgs.Empty));
        }
        // handledEventsToo is true, so scroll notifications already marked handled inside the list
        // still reach the watch.
        MessageList.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(watch.OnListScrolled), true);
        menu.Closed += watch.OnMenuClosed;
        // Recorded before opening so the next call can close this instance first.
        openMessageMenu = menu; menu.IsOpen = true;
    }
}
