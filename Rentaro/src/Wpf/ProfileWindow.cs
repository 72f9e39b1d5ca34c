using System.Diagnostics;
using System.Globalization;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace Rentaro.Wpf;

/// <summary>
/// The own profile and account, in four sections: profile (names, about, avatar and cover),
/// privacy (visibility, what others may do, blocked people), security (device sessions and the
/// security log) and Steam. During onboarding only the profile shows, and saving it sends the
/// chosen username together with the profile. In preview nothing reaches the service.
/// </summary>
internal sealed class ProfileWindow : Window
{
    static string T(string ru, string uk, string en) => OrganisationText.T(ru, uk, en);
    static readonly string[] Languages = ["ru", "uk", "en"], Interests = ["team", "friends", "company", "chat"], Visibilities = ["everyone", "friends", "nobody"], Genders = ["unspecified", "male", "female"];

    readonly ClientApi api;
    readonly bool preview;
    readonly CancellationTokenSource session = new();
    readonly FrameworkElement[] sections = new FrameworkElement[4];
    readonly Button[] tabs = new Button[4];
    readonly bool[] loaded = new bool[4];
    readonly Image avatar = new() { Stretch = Stretch.UniformToFill }, cover = new() { Height = 110, Stretch = Stretch.UniformToFill };
    readonly TextBox username = new(), realName = new() { MaxLength = 64 }, about = new() { MaxLength = 500, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 72 };
    readonly ComboBox gender = new(), realNameVisibility = new(), aboutVisibility = new();
    readonly Dictionary<string, CheckBox> languages = [], interests = [];
    readonly CheckBox allowFriendRequests = new(), allowCalls = new(), allowGroupInvites = new(), showLastSeen = new();
    readonly StackPanel accents = new() { Orientation = Orientation.Horizontal }, blocked = new(), sessions = new(), events = new(), steam = new();
    readonly TextBlock status = ProfileVisuals.Text("", 12, "Text.Secondary");
    readonly Button save = new() { IsDefault = true };
    string accent;
    bool ended, busy;
    SteamLinkStart? link;
    UserProfile profile;

    public ProfileWindow(Window owner, ClientApi api, UserProfile profile, bool preview)
    {
        this.api = api; this.profile = profile; this.preview = preview; accent = profile.Details.Accent;
        Owner = owner; Width = 720; Height = 640; MinWidth = 560; MinHeight = 420; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        Title = profile.NeedsOnboarding ? T("Создание профиля", "Створення профілю", "Create your profile") : T("Профиль", "Профіль", "Profile");
        RentaroDesign.Apply(this);
        ProfileVisuals.Chrome(this);
        var root = new DockPanel { Margin = new Thickness(18) };
        var close = new Button { Content = "×", FontSize = 20, Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Right, Style = RentaroDesign.Style("Rentaro.Icon") };
        System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(close, true);
        close.Click += (_, _) => Close();
        var top = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        top.Children.Add(close);
        var heading = ProfileVisuals.Text(Title, RentaroDesign.Number("Font.Section"), "Text.Primary");
        heading.FontWeight = FontWeights.SemiBold;
        top.Children.Add(heading);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        save.Content = profile.NeedsOnboarding ? T("Продолжить", "Продовжити", "Continue") : T("Сохранить", "Зберегти", "Save");
        save.Style = RentaroDesign.Style("Rentaro.Primary");
        save.Click += async (_, _) => await Save();
        DockPanel.SetDock(save, Dock.Right);
        footer.Children.Add(save);
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        footer.Children.Add(status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var nav = new StackPanel { Width = 150, Margin = new Thickness(0, 8, 16, 0) };
        string[] names = [T("Профиль", "Профіль", "Profile"), T("Приватность", "Приватність", "Privacy"), T("Безопасность", "Безпека", "Security"), "Steam"];
        for (var i = 0; i < 4; i++)
        {
            var index = i;
            tabs[i] = new Button { Content = names[i], HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 4), Style = RentaroDesign.Style("Rentaro.Ghost") };
            tabs[i].Click += (_, _) => ShowSection(index);
            nav.Children.Add(tabs[i]);
        }
        // Onboarding asks for the profile alone; the account sections come once it exists.
        if (profile.NeedsOnboarding) nav.Visibility = Visibility.Collapsed;
        DockPanel.SetDock(nav, Dock.Left);
        root.Children.Add(nav);
        var pages = new Grid();
        sections[0] = ProfilePage(); sections[1] = PrivacyPage(); sections[2] = SecurityPage(); sections[3] = steam;
        foreach (var page in sections) pages.Children.Add(new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 8, 0) });
        root.Children.Add(pages);
        Content = root;
        Fill();
        ShowSection(0);
        Loaded += async (_, _) => await LoadImages();
        // A Steam link still waiting for its code is cancelled with the window.
        Closed += (_, _) => { CancelLink(); session.Cancel(); };
    }

    /// <summary>
    /// Signing out ends the window: pending work is dropped and it closes without asking.
    /// </summary>
    public void EndSession()
    {
        if (ended) return;
        ended = true;
        session.Cancel();
        Close();
    }

    /// <summary>0 profile, 1 privacy, 2 security, 3 Steam. Each account section loads when first shown.</summary>
    public void ShowSection(int index)
    {
        for (var i = 0; i < sections.Length; i++)
        {
            ((FrameworkElement)sections[i].Parent).Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
            if (i == index) tabs[i].SetResourceReference(BackgroundProperty, "Accent.Selected"); else tabs[i].ClearValue(BackgroundProperty);
        }
        // Profile and privacy both edit the profile and share the save button.
        save.Visibility = index < 2 ? Visibility.Visible : Visibility.Collapsed;
        status.Text = "";
        // While another action runs the section stays unloaded, so showing it again loads it.
        if (loaded[index] || preview || busy) return;
        loaded[index] = true;
        _ = index switch { 1 => Attempt(LoadBlocked), 2 => Attempt(LoadSecurity), _ => Task.CompletedTask };
    }

    FrameworkElement ProfilePage()
    {
        var page = new StackPanel();
        var images = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        images.Children.Add(ProfileVisuals.Cover(cover));
        var badge = ProfileVisuals.Avatar(avatar, string.IsNullOrEmpty(profile.Username) ? "M" : profile.Username[..1].ToUpperInvariant(), 80);
        badge.Margin = new Thickness(14, 70, 0, 0);
        images.Children.Add(badge);
        page.Children.Add(images);
        var pictures = new WrapPanel();
        pictures.Children.Add(Action(T("Сменить аватар", "Змінити аватар", "Change avatar"), () => Attempt(() => Upload("avatar"))));
        pictures.Children.Add(Action(T("Сменить обложку", "Змінити обкладинку", "Change cover"), () => Attempt(() => Upload("banner"))));
        page.Children.Add(pictures);
        page.Children.Add(ProfileVisuals.Text(T("Аватар может быть GIF до 5 МБ и 1024 × 1024.", "Аватар може бути GIF до 5 МБ і 1024 × 1024.", "The avatar may be a GIF up to 5 MB and 1024 × 1024."), 12, "Text.Muted"));
        Field(page, T("Имя пользователя", "Ім'я користувача", "Username"), username);
        page.Children.Add(ProfileVisuals.Text(T("3–24 символа: латинские буквы, цифры и _", "3–24 символи: латинські літери, цифри та _", "3–24 characters: Latin letters, digits and _"), 12, "Text.Muted"));
        Field(page, T("Настоящее имя", "Справжнє ім'я", "Real name"), realName);
        Field(page, T("О себе", "Про себе", "About"), about);
        Choices(gender, [T("Не указан", "Не вказано", "Not set"), T("Мужской", "Чоловіча", "Male"), T("Женский", "Жіноча", "Female")]);
        Field(page, T("Пол", "Стать", "Gender"), gender);
        page.Children.Add(ProfileVisuals.FieldLabel(T("Цвет профиля", "Колір профілю", "Profile colour")));
        page.Children.Add(accents);
        page.Children.Add(ProfileVisuals.FieldLabel(T("Языки", "Мови", "Languages")));
        page.Children.Add(Checks(languages, Languages, ["Русский", "Українська", "English"]));
        page.Children.Add(ProfileVisuals.FieldLabel(T("Ищу", "Шукаю", "Looking for")));
        page.Children.Add(Checks(interests, Interests, [T("Командную игру", "Командну гру", "Team play"), T("Новых друзей", "Нових друзів", "New friends"), T("Компанию", "Компанію", "Company"), T("Общение", "Спілкування", "Chat")]));
        return page;
    }

    FrameworkElement PrivacyPage()
    {
        var page = new StackPanel();
        string[] who = [T("Все", "Усі", "Everyone"), T("Друзья", "Друзі", "Friends"), T("Никто", "Ніхто", "Nobody")];
        Choices(realNameVisibility, who);
        Choices(aboutVisibility, who);
        Field(page, T("Кто видит настоящее имя", "Хто бачить справжнє ім'я", "Who sees the real name"), realNameVisibility);
        Field(page, T("Кто видит «О себе»", "Хто бачить «Про себе»", "Who sees About"), aboutVisibility);
        page.Children.Add(ProfileVisuals.FieldLabel(T("Разрешить", "Дозволити", "Allow")));
        foreach (var (box, text) in new[] { (allowFriendRequests, T("Заявки в друзья", "Запити в друзі", "Friend requests")), (allowCalls, T("Звонки", "Дзвінки", "Calls")), (allowGroupInvites, T("Приглашения в группы", "Запрошення до груп", "Group invitations")), (showLastSeen, T("Показывать, когда я был(а) в сети", "Показувати, коли я був(ла) в мережі", "Show when I was last online")) })
        {
            box.Content = text; box.Margin = new Thickness(0, 4, 0, 4);
            page.Children.Add(box);
        }
        page.Children.Add(ProfileVisuals.FieldLabel(T("Заблокированные", "Заблоковані", "Blocked people")));
        page.Children.Add(blocked);
        return page;
    }

    FrameworkElement SecurityPage()
    {
        var page = new StackPanel();
        page.Children.Add(ProfileVisuals.FieldLabel(T("Устройства", "Пристрої", "Devices")));
        page.Children.Add(sessions);
        page.Children.Add(ProfileVisuals.FieldLabel(T("Журнал безопасности", "Журнал безпеки", "Security log")));
        page.Children.Add(events);
        return page;
    }

    /// <summary>Puts the profile's values into the fields and the Steam section.</summary>
    void Fill()
    {
        var d = profile.Details;
        username.Text = profile.Username; realName.Text = d.RealName; about.Text = d.About;
        gender.SelectedIndex = Math.Max(0, Array.IndexOf(Genders, d.Gender));
        realNameVisibility.SelectedIndex = Math.Max(0, Array.IndexOf(Visibilities, d.RealNameVisibility));
        aboutVisibility.SelectedIndex = Math.Max(0, Array.IndexOf(Visibilities, d.AboutVisibility));
        foreach (var (code, box) in languages) box.IsChecked = d.Languages?.Contains(code) == true;
        foreach (var (code, box) in interests) box.IsChecked = d.LookingFor?.Contains(code) == true;
        allowFriendRequests.IsChecked = d.AllowFriendRequests; allowCalls.IsChecked = d.AllowCalls; allowGroupInvites.IsChecked = d.AllowGroupInvites; showLastSeen.IsChecked = d.ShowLastSeen;
        accent = d.Accent;
        RenderAccents();
        RenderSteam();
    }

    void RenderAccents()
    {
        accents.Children.Clear();
        foreach (var hex in RentaroDesign.ProfileAccents)
        {
            var swatch = new Button { Width = 28, Height = 28, Margin = new Thickness(0, 0, 8, 0), Background = (Brush)new BrushConverter().ConvertFromString(hex)!, BorderThickness = new Thickness(hex == accent ? 3 : 0), ToolTip = hex };
            swatch.SetResourceReference(BorderBrushProperty, "Focus.Ring");
            swatch.Click += (_, _) => { accent = hex; RenderAccents(); };
            accents.Children.Add(swatch);
        }
    }

    /// <summary>The fields as a ProfileInput; unchecked lists are sent as empty arrays.</summary>
    ProfileInput Read() => new(realName.Text.Trim(), about.Text.Trim(), Genders[Math.Max(0, gender.SelectedIndex)], accent,
        Visibilities[Math.Max(0, realNameVisibility.SelectedIndex)], Visibilities[Math.Max(0, aboutVisibility.SelectedIndex)],
        allowFriendRequests.IsChecked == true, allowCalls.IsChecked == true, allowGroupInvites.IsChecked == true,
        [.. languages.Where(p => p.Value.IsChecked == true).Select(p => p.Key)], [.. interests.Where(p => p.Value.IsChecked == true).Select(p => p.Key)], showLastSeen.IsChecked == true);

    /// <summary>
    /// Onboarding sends the username with the profile and closes. Otherwise a changed username is
    /// renamed first, then the profile is saved.
    /// </summary>
    async Task Save()
    {
        var name = IdentityRules.Normalize(username.Text);
        if (!IdentityRules.ValidUsername(name))
        {
            ShowSection(0);
            Report(T("Имя пользователя: 3–24 символа, латинские буквы, цифры и _.", "Ім'я користувача: 3–24 символи, латинські літери, цифри та _.", "Username: 3–24 characters, Latin letters, digits and _."), true);
            username.Focus();
            return;
        }
        var input = Read();
        await Attempt(async () =>
        {
            var onboarding = profile.NeedsOnboarding;
            UserProfile saved;
            if (preview) saved = profile with { Username = name, NeedsOnboarding = false, Details = input };
            else if (onboarding) saved = await api.Post<UserProfile>("api/profiles/onboarding", new OnboardingInput(name, input), session.Token);
            else
            {
                if (name != profile.Username) await api.Send("api/profiles/username", new NameInput(name), false, session.Token);
                saved = await api.Post<UserProfile>("api/profiles", input, session.Token);
            }
            if (ended) return;
            profile = saved;
            if (onboarding) { DialogResult = true; return; }
            Fill();
            Report(T("Сохранено", "Збережено", "Saved"), false);
        });
    }

    /// <summary>
    /// A GIF avatar is validated and sanitized by GifAvatar and sent whole, so it keeps its
    /// animation; any other picture (a GIF cover included) is cropped and sent as JPEG.
    /// </summary>
    async Task Upload(string kind)
    {
        var pick = new OpenFileDialog { Filter = T("Изображения", "Зображення", "Images") + "|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp" };
        if (pick.ShowDialog(this) != true) return;
        var bytes = await File.ReadAllBytesAsync(pick.FileName, session.Token);
        if (kind == "avatar" && GifAvatar.IsGif(bytes)) bytes = GifAvatar.Normalize(bytes);
        else
        {
            var image = new BitmapImage();
            using (var stream = new MemoryStream(bytes)) { image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); }
            var crop = ProfileCropWindow.Create(this, image, kind == "banner", out var cropped);
            if (crop.ShowDialog() != true) return;
            var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
            encoder.Frames.Add(BitmapFrame.Create(cropped()));
            using var output = new MemoryStream();
            encoder.Save(output);
            bytes = output.ToArray();
        }
        if (preview) return;
        await api.UploadProfileImage(kind, bytes, session.Token);
        // The new picture gets a new address, which the profile carries.
        var fresh = await api.Get<UserProfile>("api/profiles/" + profile.Id, session.Token);
        if (ended) return;
        profile = profile with { AvatarUrl = fresh.AvatarUrl, BannerUrl = fresh.BannerUrl };
        await LoadImages();
        Report(T("Изображение обновлено", "Зображення оновлено", "Picture updated"), false);
    }

    async Task LoadImages()
    {
        try
        {
            AvatarAnimation.SetSource(avatar, await ProfileImageCache.LoadAvatar(profile.AvatarUrl, session.Token));
            cover.Source = await ProfileImageCache.Load(profile.BannerUrl, session.Token);
        }
        catch (Exception) when (!session.IsCancellationRequested) { Report(T("Изображения временно недоступны.", "Зображення тимчасово недоступні.", "Pictures are unavailable for now."), true); }
        catch (OperationCanceledException) { }
    }

    async Task LoadBlocked()
    {
        var people = await api.Get<BlockedPerson[]>("api/profiles/blocks", session.Token);
        if (ended) return;
        blocked.Children.Clear();
        if (people.Length == 0) blocked.Children.Add(ProfileVisuals.Text(T("Никого нет", "Нікого немає", "Nobody"), 13, "Text.Muted"));
        foreach (var person in people)
            blocked.Children.Add(Row("@" + person.Username, "", T("Разблокировать", "Розблокувати", "Unblock"), async () =>
            {
                await api.Send("api/profiles/blocks/" + person.Id, null, true, session.Token);
                await LoadBlocked();
            }));
    }

    async Task LoadSecurity()
    {
        var devices = await api.Get<SessionView[]>("api/profiles/sessions", session.Token);
        var log = await api.Get<SecurityEvent[]>("api/profiles/security", session.Token);
        if (ended) return;
        sessions.Children.Clear();
        foreach (var device in devices.OrderByDescending(d => d.Current).ThenByDescending(d => d.LastSeen))
        {
            var detail = $"{device.Version} · {T("активность", "активність", "active")} {When(device.LastSeen)} · {T("до", "до", "until")} {When(device.Expires)}";
            // The current device is left to the sign-out in settings.
            sessions.Children.Add(Row(device.Device + (device.Current ? " · " + T("это устройство", "цей пристрій", "this device") : ""), detail,
                device.Current ? null : T("Завершить", "Завершити", "End"), async () =>
                {
                    await api.Send("api/profiles/sessions/" + Uri.EscapeDataString(device.Id), null, true, session.Token);
                    await LoadSecurity();
                }));
        }
        events.Children.Clear();
        if (log.Length == 0) events.Children.Add(ProfileVisuals.Text(T("Событий нет", "Подій немає", "No events"), 13, "Text.Muted"));
        foreach (var item in log.OrderByDescending(e => e.At))
            events.Children.Add(Row(item.Action, When(item.At), null, null));
    }

    /// <summary>
    /// Linked: the Steam id with its profile link and, where allowed, unlinking. Not linked: the
    /// browser flow — start, open its page, then the code that page shows commits the link.
    /// </summary>
    void RenderSteam()
    {
        steam.Children.Clear();
        steam.Children.Add(ProfileVisuals.FieldLabel("Steam"));
        if (profile.SteamId is { } id && SteamIdentity.IsValid(id))
        {
            steam.Children.Add(ProfileVisuals.SteamLabel(T("Привязан: ", "Прив'язано: ", "Linked: ") + id));
            var actions = new WrapPanel();
            actions.Children.Add(Action("Steam ↗", () => { Process.Start(new ProcessStartInfo($"https://steamcommunity.com/profiles/{id}") { UseShellExecute = true }); return Task.CompletedTask; }));
            if (profile.CanUnlinkSteam)
                actions.Children.Add(Action(T("Отвязать", "Відв'язати", "Unlink"), () => Attempt(async () =>
                {
                    if (!ThemedDialog.Ask(this, T("Отвязать Steam?", "Відв'язати Steam?", "Unlink Steam?"), T("Вход через этот аккаунт Steam станет недоступен.", "Вхід через цей акаунт Steam стане недоступним.", "Signing in with this Steam account will stop working."), T("Отвязать", "Відв'язати", "Unlink"))) return;
                    if (!preview) await api.Send("api/profiles/steam/link", null, true, session.Token);
                    profile = profile with { SteamId = null };
                    RenderSteam();
                })));
            steam.Children.Add(actions);
            return;
        }
        steam.Children.Add(ProfileVisuals.Text(T("Привяжите аккаунт Steam, чтобы входить через него и показывать его в профиле.", "Прив'яжіть акаунт Steam, щоб входити через нього й показувати його в профілі.", "Link a Steam account to sign in with it and show it on your profile."), 13, "Text.Secondary"));
        if (link is null)
        {
            steam.Children.Add(Action(T("Привязать Steam", "Прив'язати Steam", "Link Steam"), () => Attempt(async () =>
            {
                if (preview) return;
                var started = await api.Post<SteamLinkStart>("api/profiles/steam/link", null, session.Token);
                if (ended) return;
                if (!Uri.TryCreate(started.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException(T("Сервер вернул неверный адрес.", "Сервер повернув неправильну адресу.", "The server returned a wrong address."));
                link = started;
                Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
                RenderSteam();
            })));
            return;
        }
        var code = new TextBox { MaxLength = 64 };
        Field(steam, T("Код со страницы в браузере", "Код зі сторінки в браузері", "The code from the browser page"), code);
        var buttons = new WrapPanel();
        buttons.Children.Add(Action(T("Подтвердить", "Підтвердити", "Confirm"), () => Attempt(async () =>
        {
            if (link is not { } current || code.Text.Trim().Length == 0) return;
            var state = await api.Post<SteamLinkState>("api/profiles/steam/link/commit", new SteamLinkCommit(current.Id, current.Secret, code.Text.Trim()), session.Token);
            if (ended) return;
            if (state.Status != "linked" || state.SteamId is null || !SteamIdentity.IsValid(state.SteamId))
            {
                Report(state.Status == "pending" ? T("Сначала завершите вход в Steam в браузере.", "Спочатку завершіть вхід у Steam у браузері.", "Finish signing in to Steam in the browser first.") : T("Не удалось привязать Steam: ", "Не вдалося прив'язати Steam: ", "Steam could not be linked: ") + state.Status, true);
                return;
            }
            link = null;
            profile = profile with { SteamId = state.SteamId };
            RenderSteam();
            Report(T("Steam привязан", "Steam прив'язано", "Steam linked"), false);
        })));
        buttons.Children.Add(Action(T("Отмена", "Скасувати", "Cancel"), () => { CancelLink(); RenderSteam(); return Task.CompletedTask; }));
        steam.Children.Add(buttons);
    }

    /// <summary>Tells the service to drop an unfinished link; failures are ignored.</summary>
    void CancelLink()
    {
        if (link is not { } current) return;
        link = null;
        _ = Task.Run(async () => { try { using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(5)); await api.Send("api/profiles/steam/link/cancel", new SteamLinkProof(current.Id, current.Secret), false, budget.Token); } catch (Exception) { } });
    }

    /// <summary>One service action at a time; its failure is shown under the section.</summary>
    async Task Attempt(Func<Task> work)
    {
        if (busy || ended) return;
        busy = true; save.IsEnabled = false;
        try { await work(); }
        catch (OperationCanceledException) when (session.IsCancellationRequested) { }
        catch (Exception exception) { if (!ended) Report(AppDiagnostics.UserMessage(exception), true); }
        finally { busy = false; save.IsEnabled = true; }
    }

    void Report(string text, bool error)
    {
        status.Text = text;
        status.SetResourceReference(TextBlock.ForegroundProperty, error ? "Status.Danger" : "Status.Success");
    }

    static string When(long seconds) => seconds > 0 ? DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime().ToString("g", CultureInfo.CurrentCulture) : "—";

    static void Field(Panel page, string label, Control input)
    {
        page.Children.Add(ProfileVisuals.FieldLabel(label));
        input.MinHeight = RentaroDesign.Number("Control.Height");
        page.Children.Add(input);
    }

    static void Choices(ComboBox box, string[] items) { foreach (var item in items) box.Items.Add(item); }

    static WrapPanel Checks(Dictionary<string, CheckBox> boxes, string[] codes, string[] labels)
    {
        var panel = new WrapPanel();
        for (var i = 0; i < codes.Length; i++) panel.Children.Add(boxes[codes[i]] = new CheckBox { Content = labels[i], Margin = new Thickness(0, 4, 16, 4) });
        return panel;
    }

    static Button Action(string label, Func<Task> run)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 6, 8, 6), Style = RentaroDesign.Style("Rentaro.Secondary") };
        button.Click += async (_, _) => await run();
        return button;
    }

    /// <summary>A titled row with an optional action button on its right.</summary>
    FrameworkElement Row(string title, string detail, string? action, Func<Task>? run)
    {
        var row = new DockPanel();
        if (action is not null && run is not null)
        {
            var button = Action(action, () => Attempt(run));
            DockPanel.SetDock(button, Dock.Right);
            row.Children.Add(button);
        }
        var text = new StackPanel();
        text.Children.Add(ProfileVisuals.Text(title, 13, "Text.Primary"));
        if (detail.Length > 0) text.Children.Add(ProfileVisuals.Text(detail, 12, "Text.Secondary"));
        row.Children.Add(text);
        var panel = ProfileVisuals.Panel(row, 10);
        panel.Margin = new Thickness(0, 0, 0, 6);
        return panel;
    }
}
