/*
 * Drives the main window and its child windows through a fixed series of UI states and hands each
 * state to Capture with a .png path in the given directory. Before any capture, it runs the
 * microphone processor on one silent frame and writes a JSON report. The report holds the assembly
 * version, the processor's NoiseAllocated flag and a SHA-256 of the loaded rnnoise.dll file. It
 * then sets view-model values and calls the window's own handlers, waiting for the dispatcher to
 * go idle before each capture and undoing each state before the next. It ends by setting exiting
 * and closing the window.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Windows.Media.Imaging;
using Rentaro.Core;
using Rentaro.Desktop;

namespace Rentaro.Wpf;

public partial class MainWindow
{
    /// <summary>
    /// Runs on the UI thread, since it reads and sets controls directly; the target directory is
    /// created if missing.
    /// </summary>
    async Task Screenshot(string directory)
    {
        Directory.CreateDirectory(directory);
        // An empty delegate at ApplicationIdle runs only after higher-priority work such as layout
        // and rendering is done, so awaiting it lets the window settle before the next step or
        // capture.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        using (var processor = new MicrophoneProcessor())
        {
            // The processor handles one all-zero frame of 960 samples with default settings before
            // the process module list is read.
            processor.Process(new short[960], MicrophoneOptions.From(new Settings()), false, true);
            // Single throws unless exactly one loaded module has the file name rnnoise.dll,
            // compared without case, so the run stops here if the library is not in the process.
            var rnnoise = Enumerable.Cast<System.Diagnostics.ProcessModule>(System.Diagnostics.Process.GetCurrentProcess().Modules).Single(m => Path.GetFileName(m.FileName).Equals("rnnoise.dll", StringComparison.OrdinalIgnoreCase));
            // Version is trimmed to three parts, for example 1.4.2, and the hash covers the bytes
            // of the module file on disk; hardwareMicrophoneOpened is written as a constant false.
            File.WriteAllText(Path.Combine(directory, "audio-package-check.json"),
                JsonSerializer.Serialize(new { version = typeof(MainWindow).Assembly.GetName().Version!.ToString(3), nativeNoiseLoaded = processor.NoiseAllocated, nativeSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(rnnoise.FileName!))), hardwareMicrophoneOpened = false }));
        }
        // First throws if no message in the list has CanModify set.
        var message = vm.Messages.First(m => m.CanModify);
        // The record copy gets the current time in Unix milliseconds as EditedAt and two
        // reactions, and Apply puts that copy on the message.
        var changed = message.Value with { EditedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Reactions = [new("👍", 3, true), new("🔥", 2, false)] };
        message.Apply(changed);
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        Capture(this, Path.Combine(directory, "Rentaro-WPF-chat.png"));
        // Opens search, fills in the query, then awaits the search before the list is captured.
        SearchChat_Click(this, new());
        MessageSearchInput.Text = "21:00";
        await FindMessages(false);
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        Capture(this, Path.Combine(directory, "Rentaro-WPF-search.png"));
        CloseMessageSearch();
        // A new Button carries vm.Messages[3] as its DataContext in place of a real list button,
        // so at least four messages must exist.
        Reply_Click(new Button { DataContext = vm.Messages[3] }, new());
        vm.Draft = "Отлично, буду через пять минут 🎮";
        // The added message has id 9 and quotes message 8 from the current user; firstUnread is
        // then set to 9 and history actions are refreshed.
        vm.Messages.Add(new(new ChatMessage(9, currentChat.Value, Guid.NewGuid(), "nikita", "Тогда до встречи!", DateTimeOffset.Now, new ReplyQuote(8, vm.Username, "Давай в 21:00, как обычно", true)), false, "", false));
        firstUnread = 9;
        RefreshHistoryActions();
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        // Scrolling waits for an idle pass so the newly added item has been laid out.
        MessageList.ScrollIntoView(vm.Messages.Last());
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        Capture(this, Path.Combine(directory, "Rentaro-WPF-reply.png"));
        // Clears the reply, draft and unread marker so later captures do not show them.
        CancelReply_Click(this, new());
        vm.Draft = "";
        firstUnread = 0;
        RefreshHistoryActions();
        LoadPreview();
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        Capture(this, Path.Combine(directory, "Rentaro-WPF-call.png"));
        // Opens the entry for the second member, so Members must hold at least two entries.
        Participant_Click(new Button { DataContext = vm.Members[1] }, new());
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        Capture(this, Path.Combine(directory, "Rentaro-WPF-volume.png"));
        CloseParticipant();
        while (vm.Members.Count > 2) vm.Members.RemoveAt(vm.Members.Count - 1);
        vm.Title = "nikita";
        vm.Subtitle = "2 участника · чат разговора";
        vm.Changed("MemberCount", "MemberColumns", "MemberCardHeight");
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        Capture(this, Path.Combine(directory, "Rentaro-WPF-personal-call.png"));
        LoadPreview(false);
        ShowNotice(UiText.Translate("Друг сейчас не в сети"), UiText.Translate("Попробуйте позвонить позже. Переписка остаётся доступной."), false);
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        Capture(this, Path.Combine(directory, "Rentaro-WPF-notice.png"));
        // Hides the notice and stops its timer by hand, so the notice cannot change again during
        // later steps.
        NoticeCard.Visibility = Visibility.Collapsed;
        noticeTimer.Stop();
        Navigate("friends");
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        Capture(this, Path.Combine(directory, "Rentaro-WPF-friends.png"));
        // CaptureInviteDialog is queued at idle priority before the dialog call, so it runs on the dispatcher
        // once pending work drains, while the dialog is up.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, CaptureInviteDialog);
        ThemedDialog.InviteFriend(this, vm.Friends.Select(p => new Person(p.Id, p.Name, p.Online)), []);
        // Queued in the same way as the invite capture, ahead of the notifications dialog.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, CaptureNotificationDialog);
        ThemedDialog.Notifications(this, "nikita", new(Guid.Empty, true, true, false, false, 0));
        var profile = new ProfileWindow(this, api, new(Guid.Empty, "alex", false, new("Александр", "Люблю командные игры и хорошую компанию. Играю вечером, всегда за позитивную атмосферу.", "unspecified", "#5865F2", "friends", "friends", true, true, true, ["ru", "en"], ["team", "friends"], false), null, null, true, false, null, true), true);
        profile.Show();
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        Capture(profile, Path.Combine(directory, "Rentaro-WPF-profile.png"));
        // Each tuple pairs a profile section index with the name used in its file name.
        foreach (var section in new[] { (Index: 1, Name: "privacy"), (Index: 2, Name: "security"), (Index: 3, Name: "steam") })
        {
            profile.ShowSection(section.Index);
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            Capture(profile, Path.Combine(directory, $"Rentaro-WPF-{section.Name}.png"));
        }
        profile.Close();
        var card = ProfileCard.Create(this, new(Guid.Empty, "alex", false, new("Александр", "Люблю командные игры и хорошую компанию.", "unspecified", "#5865F2", "friends", "friends", true, true, true, ["ru", "en"], ["team"], false), null, null, false, true, null, true), () => { }, () => { }, () => { }, () => { });
        card.Show(); await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        Capture(card, Path.Combine(directory, "Rentaro-WPF-profile-card.png")); card.Close();
        // Loads a pack URI resource built from this assembly's own name.
        var cropImage = new BitmapImage(new Uri($"pack://application:,,,/{typeof(MainWindow).Assembly.GetName().Name};component/Assets/login-background.png"));
        var crop = ProfileCropWindow.Create(this, cropImage, false, out _); crop.Show(); await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        Capture(crop, Path.Combine(directory, "Rentaro-WPF-profile-crop.png")); crop.Close();
        // Onboarding uses a profile with an empty name and empty display fields.
        var onboarding = new ProfileWindow(this, api, new(Guid.Empty, "", true, new("", "", "unspecified", "#5865F2", "friends", "friends", true, true, true, null, null, false), null, null, true, false, null, true), true);
        onboarding.Show(); await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        Capture(onboarding, Path.Combine(directory, "Rentaro-WPF-onboarding.png")); onboarding.Close();
        var settings = new SettingsWindow(new Settings(), preview: true, inCall: false);
        settings.Owner = this;
        settings.Show();
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        Capture(settings, Path.Combine(directory, "Rentaro-WPF-settings.png"));
        ((ComboBox)settings.FindName("InputMode")).SelectedIndex = 2;
        ((ScrollViewer)settings.FindName("SettingsScroll")).ScrollToBottom();
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        Capture(settings, Path.Combine(directory, "Rentaro-WPF-microphone-test.png"));
        // Each section name is both shown and used in the file name.
        foreach (var section in new[] { "hotkeys", "notifications", "sounds" })
        {
            settings.ShowSection(section);
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            Capture(settings, Path.Combine(directory, $"Rentaro-WPF-{section}.png"));
        }
        settings.Close();
        LoadPreview();
        vm.Muted = true;
        vm.Deafened = true;
        RefreshMuteIcons();
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        Capture(this, Path.Combine(directory, "Rentaro-WPF-muted.png"));
        // Clearing conversations and friends keeps list content out of the login captures.
        vm.Conversations.Clear();
        vm.Friends.Clear();
        ShowLogin();
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        Capture(this, Path.Combine(directory, "Rentaro-WPF-login.png"));
        // A smaller window size shows how the login layout looks when compact.
        Width = 1020;
        Height = 680;
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        Capture(this, Path.Combine(directory, "Rentaro-WPF-login-compact.png"));
        RenderLoginAttempt(true);
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        Capture(this, Path.Combine(directory, "Rentaro-WPF-login-waiting.png"));
        // exiting is set before Close is called.
        exiting = true;
        Close();
    }
}
