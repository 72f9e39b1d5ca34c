using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Text;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Rentaro.Core;
using Rentaro.Desktop;

namespace Rentaro.Wpf;

public partial class MainWindow : Window
{
    async Task Restart()
    {
        var update = NormalizePendingInstallation(pendingUpdate);
        var autoInstall = false;
        if (update is not null && ReadyToInstall(update))
        {
            // Yes installs during the restart, No restarts without installing, and Cancel leaves
            // the app running.
            var choice = MessageBox.Show(localization.Get("update.restartInstall"), localization.Get("update.title"), MessageBoxButton.YesNoCancel, MessageBoxImage.Information);
            if (choice == MessageBoxResult.Cancel)
                return;
            autoInstall = choice == MessageBoxResult.Yes;
        }
        // Set before the download so nothing else treats the window as running during the restart;
        // every early exit below clears it again.
        exiting = true;
        var exit = Path.Combine(Path.GetTempPath(), $"rentaro-client-restart-{Environment.ProcessId}.exe");
        if (autoInstall)
        {
            var url = NormalizeSetupUrl(update!.Url);
            var file = await updates.DownloadInstaller(url, ready.Item1!);
            var bytes = await File.ReadAllBytesAsync(file);
            // A checksum mismatch aborts the whole restart and offers the update again instead of
            // running the downloaded installer.
            if (!AppUpdater.HasValidChecksum(bytes, update.Checksum))
            {
                exiting = false;
                SetUpdate(update);
                MessageBox.Show(localization.Get("update.verification"), localization.Get("update.title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        // Captured before the notifier is released so the window can still be centered on the
        // monitor it was on.
        var current = notify is null ? 0u : NativeMethods.MonitorFromWindow(new WindowInteropHelper(this).Handle, NativeMethods.MonitorDefaultToNearest);
        EventWaitHandle? started = null;
        if (autoInstall)
            started = new(false, EventResetMode.ManualReset, UpdateInstallStartedEvent);
        try
        {
            File.Copy(Environment.ProcessPath!, exit, true);
            notify?.Release();
            notify = null;
            NativeMethods.MoveWindowToMonitorCenter(new WindowInteropHelper(this).Handle, current);
            if (autoInstall && update is not null && ready.Item1 is not null)
            {
                var response = await updates.PrepareRestart(update, ready.Item1, Environment.ProcessId, Environment.ProcessPath, exit);
                if (!IsVelopack(Environment.ProcessPath))
                    throw new InvalidOperationException();
                var script = Path.Combine(Path.GetTempPath(), $"dranodex-frameless-restart-{Environment.ProcessId}.cmd");
                await File.WriteAllTextAsync(script, RestartScript(response.Command, exit, response.Arguments), new UTF8Encoding(false));
                Process.Start(new ProcessStartInfo(script) { CreateNoWindow = true, UseShellExecute = false });
                // The named event must be signalled within 15 seconds; otherwise the restart
                // counts as failed, and the catch keeps the app running and offers the update
                // again.
                if (started is not null && !await Task.Run(() => started.WaitOne(TimeSpan.FromSeconds(15))))
                    throw new InvalidOperationException();
            }
            else
                Process.Start(new ProcessStartInfo(exit, $"--admin-recovery --parent={Environment.ProcessId}") { UseShellExecute = false, WorkingDirectory = Environment.CurrentDirectory });
            // Shutdown happens only after the replacement process has started.
            Application.Current.Shutdown();
        }
        catch
        {
            // Any failure leaves this instance running and makes the pending update available
            // again.
            exiting = false;
            if (update is not null)
                SetUpdate(update);
        }
        finally
        {
            started?.Dispose();
        }
    }
    ConversationItem? GetConversation(Guid friend)
    {
        // Conversations is searched before Attention, and the first match wins.
        return Conversations.FirstOrDefault(c => c.Id == friend) ?? Attention.FirstOrDefault(c => c.Id == friend);
    }
    async Task<Dictionary<Guid, long>> Receive(IEnumerable<ChatSummary> chats, CancellationToken ct)
    {
        async Task<(Guid Id, long Last)> One(ChatSummary summary)
        {
            try
            {
                var snapshot = await api.Get<ChatPage>($"api/chats/{summary.Id}/messages?after={summary.DeliveredThrough}&receive=true", ct);
                ct.ThrowIfCancellationRequested();
                // Only chats with unread messages raise notifications, but delivery is still
                // reported for every chat.
                if (summary.Unread > 0)
                    NotifyMessages(snapshot);
                var last = snapshot.Messages.LastOrDefault()?.Id ?? 0;
                // This must run after NotifyMessages, which filters on the previous value; it only
                // ever grows, so a message is never notified twice.
                notifications[summary.Id] = Math.Max(notifications.GetValueOrDefault(summary.Id), last);
                // Delivery is sent only when it moves forward; otherwise the chat reports 0.
                if (last > summary.DeliveredThrough)
                {
                    await api.Send($"api/chats/{summary.Id}/delivered", new ReadInput(last), false, ct);
                    return (summary.Id, last);
                }
            }
            catch (Exception error) when (!ct.IsCancellationRequested)
            {
                AppDiagnostics.Record(error);
            }
            return (summary.Id, 0);
        }
        // ToDictionary throws if the same chat id appears twice.
        return (await Task.WhenAll(chats.Select(One))).ToDictionary(r => r.Id, r => r.Last);
    }
    void NotifyMessages(ChatPage page)
    {
        var summary = page.Chat;
        // Skips the user's own messages and anything already notified; MaxBy gives null when
        // nothing is left.
        var newest = page.Messages.Where(m => m.SenderId != state?.Me.Id && m.Id > notifications.GetValueOrDefault(summary.Id)).MaxBy(m => m.Id);
        if (newest is not null)
            Notify(summary, newest.Text, () =>
            {
                Navigate("chat");
                Run(() => OpenChat(state?.Chats?.FirstOrDefault(c => c.Id == summary.Id) ?? summary));
            });
    }
    void Notify(ChatSummary summary, string body, Action activate)
    {
        NormalizeNotificationContent(localization, ref summary, ref body);
        // Captured so a click after a sign-out or account switch does nothing.
        var token = api.Token;
        var actor = state?.Me.Id;
        void Activate()
        {
            if (disposed || exiting || updating || api.Token != token || state?.Me.Id != actor)
                return;
            Restore();
            activate();
        }
        notify?.Show(summary.Title, body, summary.AvatarPath, Activate);
        var popup = new AppNotificationWindow(avatars, notificationBrush, notificationForeground, summary.Title, localization.Format("notification.unreadChat", summary.Title), body, Activate);
        // Only one in-app popup is shown at a time.
        appNotification?.Close();
        appNotification = popup;
        popup.Closed += (_, _) =>
        {
            // The check keeps a popup that closes late from clearing its newer replacement.
            if (ReferenceEquals(appNotification, popup))
                appNotification = null;
        };
        popup.Show();
    }
    void About()
    {
        var over = new Window { WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, Owner = this, Width = 360, Height = 220, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        var panel = new StackPanel { Margin = new(24) };
        panel.Children.Add(new TextBlock { Text = "Dranodex", FontSize = title.FontSize + 10, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = $"{localization.Get("service.version")} 0.70.5", Margin = new(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Center });
        var developerText = new TextBlock { Text = localization.Get("about.developer") + ": " };
        developerText.Inlines.Add(new Hyperlink(new Run("Jordan Vale"))
        {
            NavigateUri = new Uri(Constants.Site, UriKind.Absolute)
        });
        ((Hyperlink)developerText.Inlines.LastInline).Click += (_, _) => Process.Start(new ProcessStartInfo(Constants.Site) { UseShellExecute = true });
        panel.Children.Add(developerText);
        panel.Children.Add(new TextBlock { Text = localization.Get("about.recognition"), Margin = new(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new Button { Content = Text("download"), Margin = new(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, Command = new Delegate(() => Run(() => UpdateAsync(async: true, manual: true))) });
        panel.Children.Add(new Button { Content = localization.Get("about.original"), Margin = new(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, Command = new Delegate(() => Process.Start(new ProcessStartInfo { FileName = Constants.DranodexUrl, UseShellExecute = true })) });
        panel.Children.Add(new Button { Content = Text("close"), Margin = new(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, IsDefault = true, IsCancel = true, Command = new Delegate(() => { over.DialogResult = true; over.Close(); }) });
        var border = new Border { Background = Theme("BackgroundBrush", Brushes.White), BorderBrush = Theme("BorderBrush", Brushes.Black), BorderThickness = new(1), CornerRadius = new(8), Child = panel };
        over.Content = border;
        var dragging = false;
        border.MouseLeftButtonDown += (_, e) => { dragging = true; border.CaptureMouse(); };
        border.MouseLeftButtonUp += (_, _) => { dragging = false; border.ReleaseMouseCapture(); };
        // 180 and 110 are half the 360 by 220 dialog, so each move puts the dialog's center under
        // the pointer.
        border.MouseMove += (_, e) => { if (dragging) { var p = e.GetPosition(over); over.Left += p.X - 180; over.Top += p.Y - 110; } };
        border.KeyDown += (_, e) => { if (e.Key == Key.Escape) { over.DialogResult = true; over.Close(); } };
        over.ShowDialog();
    }
    PersonItem Person(Person p, string? extra = null)
    {
        if (avatars.TryGet(p.Avatar, out var path) && !p.Avatar.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            _ = LoadAvatar(p.Avatar);
        return new(p.Id, p.Username, p.Online ? localization.Format("presence.onlineStatus", extra) : localization.Format("presence.offline", extra), p.Image, path);
    }
    async Task<PersonItem> Me(CancellationToken ct = default)
    {
        // Preview mode uses a local status and makes no request.
        var status = preview ? Online() : (await api.Get<Status>("api/presence/me", ct)).Status;
        OnlineStatus = status;
        return new PersonItem(state!.Me.Id, state.Me.Username, status.IsOnline ? localization.Format("presence.onlinePerson", status.StatusText) : localization.Format("presence.offline", status.StatusText), state.Me.Image, Avatar(state.Me.Image), status);
    }
    IReadOnlyList<PersonItem> People(IEnumerable<Person> people)
    {
        // ToDictionary throws if two notes share a FriendId.
        var notes = state is null ? new() : state.FriendNotes.ToDictionary(n => n.FriendId, n => n.Note);
        // Online people come first, then names in case-insensitive order; blank notes are passed
        // as null.
        return people.OrderByDescending(p => p.Online).ThenBy(p => p.Username, StringComparer.OrdinalIgnoreCase).Select(p => Person(p, notes.TryGetValue(p.Id, out var n) && !string.IsNullOrWhiteSpace(n.Text) ? n.Text : null)).ToArray();
    }
    static Entry Item(string g, string s, string i, string t, ConversationItem c)
    {
        return new(g, s, i, t, c.Avatar, c);
    }
}
