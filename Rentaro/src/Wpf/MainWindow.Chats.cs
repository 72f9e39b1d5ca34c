using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Rentaro.Wpf;

/// <summary>The state of the open chat, its drafts and image drafts, search, and the saved, pinned and organised chats.</summary>
public partial class MainWindow
{
    // Chat paging: the open chat's cursors and history mode.
    private long cursor, firstUnread, readThrough, messageRevision = -1;
    private int historyGeneration, searchGeneration;
    private bool historyMode, followLatest = true, chatLoaded, chatLoading, loadingChat, scrollLatestQueued;
    private TaskCompletionSource? historyNavigation;
    /// <summary>The newest message id already announced per chat.</summary>
    private readonly Dictionary<Guid, long> notifications = [];

    // Drafts and sending.
    private readonly Dictionary<Guid, ChatDraft> drafts = [];
    private readonly DraftStore draftStore = new();
    private Guid? draftOwner;
    private HashSet<Guid>? editsBeforeDraftLoad;
    private bool changingDraft;
    /// <summary>Saves the drafts once typing pauses for a second.</summary>
    private readonly DispatcherTimer draftTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private Guid? pendingMessage;
    private string? pendingText;
    private long? pendingReply;
    private Guid? pendingStickerSend, pendingStickerChat, pendingStickerOwner;
    private string? pendingStickerId;
    private long? pendingStickerReply;
    private bool sending, selectingImages;
    private readonly Dictionary<Guid, ImageDraftSet> imageDrafts = [];
    private MessageItem? flashedMessage;
    private ContextMenu? openMessageMenu;

    // Organisation: pinned chats, favourite friends and the unread filter, kept per account.
    private readonly ConversationOrganisationStore organisationStore = new();
    private OrganisationPreferences? organisationPreferences;
    private Guid? organisationOwner;
    private readonly List<MessageLibraryWindow> organisationLibraries = [];
    private readonly Dictionary<(Guid ChatId, long Id), ChatMessage> previewSavedMessages = [];

    // Search in the open chat.
    private string searchedText = "";
    private bool findingMessages, searchResultsMore;
    private readonly List<ChatMessage> searchResults = [];
    /// <summary>The id the next page of the search is read before; 0 before the loaded messages are searched.</summary>
    private long searchBefore;

    /// <summary>A message carries up to five images of up to 10 MB each.</summary>
    private const int ImageLimit = 5, ImageBytesLimit = 10_485_760;

    private void AllChats_Click(object sender, RoutedEventArgs e) => SetUnreadOnly(false);

    private void UnreadChats_Click(object sender, RoutedEventArgs e) => SetUnreadOnly(true);

    private void SetUnreadOnly(bool unreadOnly)
    {
        if (EnsureOrganisationAccount() && organisationPreferences!.UnreadOnly != unreadOnly)
            SaveOrganisation(organisationPreferences with { UnreadOnly = unreadOnly });
    }

    /// <summary>Loads the account and its preferences when the signed-in account changed; false while none is signed in.</summary>
    private bool EnsureOrganisationAccount()
    {
        var owner = preview ? PreviewOrganisationOwner : state?.Me.Id;
        if (owner is not { } account) return false;
        if (organisationOwner != account)
        {
            organisationOwner = account;
            organisationPreferences = preview ? OrganisationPreferences.Empty : organisationStore.Load(account);
        }
        return true;
    }

    /// <summary>True while the account a menu or window was made for is still the one signed in.</summary>
    private bool OrganisationAccountCurrent(Guid actor) =>
        organisationOwner == actor && (preview || state?.Me.Id == actor && api.Token is not null);

    private void ThrowIfOrganisationChanged()
    {
        if (organisationOwner is not { } owner || !OrganisationAccountCurrent(owner)) throw new StaleSessionException();
    }

    private void SaveOrganisation(OrganisationPreferences preferences)
    {
        if (organisationOwner is not { } owner) return;
        organisationPreferences = preferences;
        if (!preview && !organisationStore.Save(owner, preferences))
            ShowNotice(Text("Не удалось сохранить", "Не вдалося зберегти", "Could not save"),
                Text("Порядок чатов не записан на диск.", "Порядок чатів не записано на диск.", "The chat order was not written to disk."));
        ApplyOrganisationState(owner);
    }

    /// <summary>Marks pinned chats and favourite friends, puts pinned chats first and applies the unread filter.</summary>
    private void ApplyOrganisationState(Guid account)
    {
        if (!EnsureOrganisationAccount() || organisationOwner != account) return;
        var preferences = organisationPreferences!;
        foreach (var item in vm.Conversations) item.IsPinned = preferences.PinnedChats.Contains(item.Id);
        foreach (var person in vm.Friends) person.IsFavorite = preferences.FavoriteFriends.Contains(person.Id);
        var view = CollectionViewSource.GetDefaultView(vm.Conversations);
        if (view.SortDescriptions.Count == 0)
        {
            view.SortDescriptions.Add(new SortDescription(nameof(ConversationItem.IsPinned), ListSortDirection.Descending));
            view.SortDescriptions.Add(new SortDescription(nameof(ConversationItem.ActivityOrder), ListSortDirection.Descending));
        }
        // The open chat stays listed while it is read, so the filter does not take it away.
        view.Filter = preferences.UnreadOnly ? item => item is ConversationItem { HasUnread: true } || ((ConversationItem)item).Id == currentChat : null;
        var loading = loadingChat;
        loadingChat = true;
        try { view.Refresh(); }
        finally { loadingChat = loading; }
    }

    private void ResetOrganisation()
    {
        foreach (var window in organisationLibraries.ToArray()) window.Close();
        organisationOwner = null;
        organisationPreferences = null;
        previewSavedMessages.Clear();
        CollectionViewSource.GetDefaultView(vm.Conversations).Filter = null;
    }

    /// <summary>The chat list's menu: pin or unpin the chat, and remove it from the list.</summary>
    private void ConversationContext_Opening(object sender, ContextMenuEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source
            || ItemsControl.ContainerFromElement(ConversationList, source) is not ListBoxItem { DataContext: ConversationItem item } row) return;
        e.Handled = true;
        var menu = new ContextMenu { PlacementTarget = row };
        AddOrganisationConversationActions(menu, item);
        var remove = new MenuItem { Header = Text("Удалить из списка", "Видалити зі списку", "Remove from the list") };
        remove.Click += RemoveConversationHandler(item.Id, session?.Token ?? lifetime.Token);
        menu.Items.Add(remove);
        menu.IsOpen = true;
    }

    /// <summary>The copies of messages a library page brings carry their saved and pinned marks to the loaded timeline.</summary>
    private void ObserveSavedAliases(IReadOnlyList<ChatMessage> messages)
    {
        foreach (var message in messages)
            if (vm.Messages.FirstOrDefault(item => item.ChatId == message.ChatId && item.Id == message.Id) is { } loaded)
                loaded.Apply(loaded.Value with { Saved = message.Saved, SavedAt = message.SavedAt, Pinned = message.Pinned, PinnedAt = message.PinnedAt, PinnedBy = message.PinnedBy });
    }

    /// <summary>Preview only: the saved list and the timeline take the changed message, as the service would.</summary>
    private ChatMessage MessagePreview(ChatMessage updated)
    {
        if (updated.Saved) previewSavedMessages[(updated.ChatId, updated.Id)] = updated;
        else previewSavedMessages.Remove((updated.ChatId, updated.Id));
        vm.Messages.FirstOrDefault(item => item.ChatId == updated.ChatId && item.Id == updated.Id)?.Apply(updated);
        return updated;
    }

    /// <summary>Opens the message's chat at the message; a chat missing from the list is read around the message first.</summary>
    private async Task OpenLibraryMessage(string chatTitle, ChatMessage message)
    {
        var gone = Text("Сообщение больше недоступно", "Повідомлення більше недоступне", "This message is no longer available");
        var summary = vm.Conversations.FirstOrDefault(c => c.Id == message.ChatId)?.Chat;
        if (summary is null)
        {
            if (preview) throw new InvalidOperationException(gone);
            var page = await api.Get<ChatPage>($"api/chats/{message.ChatId}/messages?around={message.Id}", lifetime.Token);
            if (!page.Messages.Any(m => m.Id == message.Id && !m.Deleted)) throw new InvalidOperationException(gone);
            summary = page.Chat;
        }
        await OpenChat(summary);
        await NavigateHistory(message.Id);
        if (!vm.Messages.Any(m => m.Id == message.Id && !m.Value.Deleted)) throw new InvalidOperationException(gone);
    }

    /// <summary>
    /// Searches the open chat: the loaded messages first, then, with more, one older page at a time.
    /// Results run from the newest to the oldest.
    /// </summary>
    private async Task FindMessages(bool more)
    {
        var query = MessageSearchInput.Text.Trim();
        if (currentChat is not { } id || query.Length < 2 || findingMessages || more && (query != searchedText || !searchResultsMore)) return;
        if (!more)
        {
            ClearSearchResults();
            searchedText = query;
            searchBefore = 0;
        }
        var generation = searchGeneration;
        var filter = new MessageSearchFilter { query = query };
        findingMessages = true;
        MessageSearchHint.Text = UiText.Translate("Загрузка") + "…";
        try
        {
            MessageItem[] scanned;
            if (searchBefore == 0)
            {
                scanned = [.. vm.Messages];
                searchResultsMore = !preview && EarlierMessages.Visibility == Visibility.Visible;
            }
            else
            {
                var page = await api.Get<ChatPage>($"api/chats/{id}/messages?before={searchBefore}", chatSession?.Token ?? lifetime.Token);
                if (generation != searchGeneration || currentChat != id) return;
                scanned = [.. page.Messages.Select(message => CreateMessageItem(message))];
                searchResultsMore = page.Messages.Length == 100;
            }
            if (scanned.Length > 0) searchBefore = scanned.Min(item => item.Id);
            searchResults.AddRange(scanned.Where(filter.Matches).OrderByDescending(item => item.Id).Select(item => item.Value));
            MessageSearchResults.ItemsSource = searchResults.ToArray();
            MoreSearchResults.Visibility = searchResultsMore && searchBefore > 0 ? Visibility.Visible : Visibility.Collapsed;
            MessageSearchHint.Text = searchResults.Count == 0 ? UiText.Translate("Ничего не найдено") : "";
        }
        finally
        {
            if (generation == searchGeneration) findingMessages = false;
        }
    }

    /// <summary>The chats beyond the list's first hundred, page by page, offered in the switcher.</summary>
    private async void ChatHistory_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        if (preview) return;
        var chats = new List<ChatSummary>();
        long? before = null;
        do
        {
            var page = await api.Get<ChatHistoryPage>("api/chats/history" + (before is null ? "" : "?before=" + before), session?.Token ?? lifetime.Token);
            chats.AddRange(page.Items);
            // A cursor that does not move back ends the paging.
            before = page.NextBefore < (before ?? long.MaxValue) ? page.NextBefore : null;
        } while (before is not null);
        var switcher = new QuickSwitcherWindow(chats.DistinctBy(c => c.Id).Select(c => new QuickDestination("chat/" + c.Id, "chat", UiText.ChatTitle(c),
            UiText.Translate(c.Group ? "Чат разговора" : "Личная переписка"), "message-square-text", () => OpenChat(c)))) { Owner = this };
        await switcher.ShowCentered();
    });

    private void ChatMedia_Click(object sender, RoutedEventArgs e)
    {
        if (currentChat is not { } id) return;
        new ChatMediaView(id, chat is null ? vm.Title : UiText.ChatTitle(chat), ChatImagesCache, (before, ct) => preview
                ? Task.FromResult(new ChatMediaPage([.. vm.Messages.Where(m => m.HasImages).Reverse().Select(m => new ChatMediaEntry(m.Id, m.SenderId, m.Sender, m.At, m.Images))], null))
                : api.Get<ChatMediaPage>($"api/chats/{id}/media?limit=50" + (before is null ? "" : "&before=" + before), ct),
            chatSession?.Token ?? lifetime.Token, preview) { Owner = this }.Show();
    }

    /// <summary>A thumbnail in a message: its DataContext is the image and its Tag the message.</summary>
    private void ChatThumbnail_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ChatImageView image, Tag: MessageItem message }) return;
        var images = message.Images;
        var index = Array.FindIndex(images, candidate => candidate.Id == image.Id);
        if (index < 0) return;
        var gallery = new ChatImageGallery(ChatImagesCache, message.ChatId, images, index) { Owner = this };
        gallery.SetContext(message.Sender, message.At);
        gallery.ShowDialog();
    }

    private async void AttachImage_Click(object sender, RoutedEventArgs e)
    {
        if (!vm.CanSend || currentChat is not { } id) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = UiText.Translate("Изображения PNG, JPEG и GIF") + "|*.png;*.jpg;*.jpeg;*.gif",
            Multiselect = true
        };
        bool chosen;
        selectingImages = true;
        try { chosen = dialog.ShowDialog(this) == true; }
        finally { selectingImages = false; }
        if (chosen) await Run(() => AddImages(id, null, async () => await Task.WhenAll(dialog.FileNames.Select(ReadImage))));
    }

    private async Task ReplaceImage(Guid id, ImageDraftSet set, ImageDraft item)
    {
        if (set.Preparing || set.PostAttempted || set.UploadCancel is not null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = UiText.Translate("Изображения PNG, JPEG и GIF") + "|*.png;*.jpg;*.jpeg;*.gif" };
        bool chosen;
        selectingImages = true;
        try { chosen = dialog.ShowDialog(this) == true; }
        finally { selectingImages = false; }
        if (chosen) await AddImages(id, item, async () => [await ReadImage(dialog.FileName)]);
    }

    private void RemoveImage(Guid id, ImageDraftSet set, ImageDraft item)
    {
        if (set.Preparing || set.PostAttempted || set.UploadCancel is not null || !set.Items.Remove(item)) return;
        if (set.Items.Count == 0 && imageDrafts.GetValueOrDefault(id) == set) imageDrafts.Remove(id);
        RefreshImageDrafts();
    }

    /// <summary>Ctrl+V with an image on the clipboard adds it to the open chat's images; false lets the text paste go on.</summary>
    private bool TryPasteClipboardImage()
    {
        if (!vm.CanSend || currentChat is not { } id) return false;
        BitmapSource? image;
        try { image = Clipboard.ContainsImage() ? Clipboard.GetImage() : null; }
        catch (COMException)
        {
            ShowNotice(UiText.Translate("Не удалось выполнить действие"), UiText.Translate("Не удалось прочитать изображение из буфера обмена."));
            return true;
        }
        if (image is null) return false;
        // Frozen so it can be encoded on a worker thread.
        image.Freeze();
        _ = Run(() => AddImages(id, null, async () =>
        {
            // Each side must be 1–8192 px and the total at most 16,000,000 px.
            if (image.PixelWidth is < 1 or > 8192 || image.PixelHeight is < 1 or > 8192 || (long)image.PixelWidth * image.PixelHeight > 16_000_000)
                throw new InvalidOperationException("Изображение слишком большое.");
            var bytes = await Task.Run(() =>
            {
                using var stream = new MemoryStream();
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                encoder.Save(stream);
                return stream.ToArray();
            });
            if (bytes.Length > ImageBytesLimit) throw new InvalidOperationException("Размер изображения должен быть не более 10 МБ.");
            return [new ImageDraft(bytes, await Task.Run(() => SupportPanel.Preview(bytes)), UiText.Translate("Изображение из буфера.png"))];
        }));
        return true;
    }

    private static async Task<ImageDraft> ReadImage(string path)
    {
        var info = new FileInfo(path);
        // Checked before reading, and again on the bytes, since the file may change in between.
        if (info.Length is <= 0 or > ImageBytesLimit) throw new InvalidOperationException("Размер изображения должен быть не более 10 МБ.");
        var bytes = await File.ReadAllBytesAsync(path);
        if (bytes.Length is <= 0 or > ImageBytesLimit) throw new InvalidOperationException("Размер изображения должен быть не более 10 МБ.");
        return new ImageDraft(bytes, await Task.Run(() => SupportPanel.Preview(bytes)), info.Name);
    }

    /// <summary>
    /// Adds the prepared images to the chat's image draft, or puts one in the place of replaced.
    /// One bad file leaves the draft as it was.
    /// </summary>
    private async Task AddImages(Guid id, ImageDraft? replaced, Func<Task<ImageDraft[]>> prepare)
    {
        if (!imageDrafts.TryGetValue(id, out var set)) imageDrafts[id] = set = new ImageDraftSet();
        if (set.Preparing || set.PostAttempted || set.UploadCancel is not null) return;
        set.Preparing = true;
        RefreshImageDrafts();
        try
        {
            var added = await prepare();
            if (set.Items.Count - (replaced is null ? 0 : 1) + added.Length > ImageLimit)
                throw new InvalidOperationException("Можно прикрепить не более пяти изображений к сообщению.");
            if (replaced is not null && set.Items.IndexOf(replaced) is var index and >= 0) set.Items[index] = added[0];
            else set.Items.AddRange(added);
        }
        finally
        {
            set.Preparing = false;
            if (set.Items.Count == 0 && imageDrafts.GetValueOrDefault(id) == set) imageDrafts.Remove(id);
            RefreshImageDrafts();
        }
    }

    private async void RetryImageSend_Click(object sender, RoutedEventArgs e) => await Run(SendImages);

    /// <summary>Stops the uploads and drops the open chat's images, unless the message went out meanwhile.</summary>
    private async void CancelImageSend_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        if (currentChat is not { } id || !imageDrafts.TryGetValue(id, out var set) || set.Preparing) return;
        set.UploadCancel?.Cancel();
        if (set.Finished is { } finished && await finished.Task) return;
        if (imageDrafts.GetValueOrDefault(id) == set) imageDrafts.Remove(id);
        RefreshImageDrafts();
    });

    /// <summary>
    /// Uploads the images not yet uploaded, then posts them with the composer's text and reply.
    /// A retry of the same content keeps the message's client id, so the service takes it once.
    /// </summary>
    private async Task SendImages()
    {
        if (sending || currentChat is not { } id || !imageDrafts.TryGetValue(id, out var set) || set.Preparing || set.Items.Count == 0) return;
        if (preview) throw new InvalidOperationException("Предпросмотр: серверные действия недоступны.");
        var text = vm.Draft.Trim();
        var sentReply = reply;
        var sendingOwner = draftOwner;
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var finished = set.Finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        set.UploadCancel = cancel;
        set.Failed = false;
        sending = true;
        ChatMessage? message = null;
        RefreshImageDrafts();
        try
        {
            foreach (var item in set.Items.ToArray())
            {
                if (item.Uploaded is not null) continue;
                item.Error = false;
                item.Status = "Загрузка…";
                try
                {
                    item.Uploaded = await api.UploadChatImage(id, item.Bytes, cancel.Token, new Progress<double>(ImageUploadProgress(id, set, item, cancel)));
                    item.UploadedAt = DateTimeOffset.UtcNow;
                    item.Status = "Загружено";
                }
                catch (Exception) when (!cancel.IsCancellationRequested)
                {
                    item.Error = true;
                    item.Status = "Не удалось загрузить изображение";
                    throw;
                }
                finally { RefreshImageDrafts(); }
            }
            string[] ids = [.. set.Items.Select(item => item.Uploaded!.Id)];
            var signature = string.Join('\n', [text, sentReply?.Id.ToString() ?? "", .. ids]);
            if (set.Signature != signature)
            {
                set.Signature = signature;
                set.ClientId = Guid.NewGuid();
            }
            set.PostAttempted = true;
            message = await api.Post<ChatMessage>($"api/chats/{id}/messages", new MessageInput(set.ClientId, text, sentReply?.Id, null, ids), cancel.Token);
            if (imageDrafts.GetValueOrDefault(id) == set) imageDrafts.Remove(id);
            if (currentChat != id || draftOwner != sendingOwner) return;
            await StopTyping(id);
            // The composer is cleared only if it still holds what was sent.
            if (vm.Draft.Trim() == text && reply?.Id == sentReply?.Id)
            {
                reply = null;
                RefreshReply();
                vm.Draft = "";
            }
            RememberDraft();
            SaveDrafts();
            if (historyMode) await NavigateHistory(0);
            else
            {
                var old = cursor;
                ApplyPage(new ChatPage(chat!, [message], 0));
                cursor = old;
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested && !lifetime.IsCancellationRequested) { }
        catch (Exception) when (message is null)
        {
            set.Failed = true;
            throw;
        }
        finally
        {
            sending = false;
            if (set.UploadCancel == cancel) set.UploadCancel = null;
            cancel.Dispose();
            finished.TrySetResult(message is not null);
            RefreshImageDrafts();
        }
    }

    /// <summary>Shows the open chat's images with their state, and the retry and attach buttons that fit it.</summary>
    private void RefreshImageDrafts()
    {
        ImageDraftPanel.Children.Clear();
        var id = currentChat ?? Guid.Empty;
        var set = imageDrafts.GetValueOrDefault(id);
        AttachImageButton.IsEnabled = set is null || !set.Preparing && !set.PostAttempted && set.UploadCancel is null && set.Items.Count < ImageLimit;
        ImageDraftContainer.Visibility = set is null ? Visibility.Collapsed : Visibility.Visible;
        if (set is null) return;
        ImageDraftHeading.Text = set.Preparing ? UiText.Translate("Загрузка") + "…"
            : set.Failed ? Text("Изображения не отправлены", "Зображення не надіслано", "The images were not sent")
            : UiText.Translate("Изображения") + $" · {set.Items.Count}/{ImageLimit}";
        ImageRetryButton.Visibility = set.Failed ? Visibility.Visible : Visibility.Collapsed;
        ImageCancelButton.IsEnabled = !set.Preparing;
        foreach (var item in set.Items)
        {
            var card = new StackPanel { Width = 100, Margin = new Thickness(0, 0, 8, 0) };
            card.Children.Add(new Image { Source = item.Preview, Width = 80, Height = 64, Stretch = Stretch.Uniform });
            card.Children.Add(new TextBlock { Text = item.Name, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis });
            var status = new TextBlock
            {
                Text = UiText.Translate(item.Status) + (item.Status == "Загрузка…" ? $" {item.Progress:P0}" : ""),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            status.SetResourceReference(TextBlock.ForegroundProperty, item.Error ? "Status.Danger" : "Text.Secondary");
            card.Children.Add(status);
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            AddImageDraftActions(id, set, item, actions);
            card.Children.Add(actions);
            ImageDraftPanel.Children.Add(card);
        }
    }
}
