/*
 * A popup opens above an anchor control and shows the user's own profile: a cover, an avatar
 * badge, a display name and the @handle, with actions to edit the profile, pick a presence status
 * and copy the handle. The constructor builds the whole visual tree. The edit and status actions
 * close the popup first and then await the caller's delegates. The avatar starts loading at
 * construction, while the banner and real name arrive later through Apply. Both image loads share
 * one token source that is cancelled on close, so late results are dropped.
 */
using System.Windows.Shapes;

namespace Rentaro.Wpf;
internal sealed class OwnProfilePopup : Popup
{
 /// <summary>
 /// The images source is cancelled once, in Closed. After that, Apply returns early and pending
 /// loads skip assigning their images.
 /// </summary>
 readonly StackPanel body; readonly Image avatar, cover; readonly TextBlock name, username; readonly CancellationTokenSource images = new();
 public CancellationToken Cancellation => images.Token;
 public OwnProfilePopup(FrameworkElement anchor, string handle, string avatarUrl, string presence, Func<Task> edit, Func<string, int, Task> change)
 {
  body = new StackPanel { Margin = new(14, 0, 14, 14) };
  avatar = new Image { Stretch = Stretch.UniformToFill }; cover = new Image { Height = 92, Stretch = Stretch.UniformToFill };
  name = ProfileVisuals.Text("", RentaroDesign.Number("Font.Section"), "Text.Primary"); username = ProfileVisuals.Text("", 12, "Text.Secondary");
  PlacementTarget = anchor; Placement = PlacementMode.Top; VerticalOffset = -8; StaysOpen = false; AllowsTransparency = true;
  var stack = new StackPanel(); stack.Children.Add(ProfileVisuals.Cover(cover)); stack.Children.Add(body);
   // The initial is the handle's first character uppercased, or "M" for a null or empty handle.
   // The -28 top margin pulls the 72-unit badge up over the 92-high cover.
   var badge = ProfileVisuals.Avatar(avatar, string.IsNullOrEmpty(handle) ? "M" : handle[..1].ToUpperInvariant(), 72); badge.Margin = new(0,-28,0,6); body.Children.Add(badge);
  EmojiText.SetText(name,handle);
  username.Text = "@" + handle; body.Children.Add(name); body.Children.Add(username);
  // Run closes the popup before awaiting, so the edit delegate runs after the popup is already
  // gone.
  async void Run(Func<Task> action) { IsOpen = false; await action(); }
  var actions = new StackPanel(); actions.Margin = new(0, 10, 0, 0); body.Children.Add(actions);
  var editButton = Item(UiText.Translate("Редактировать профиль"), "user", () => Run(edit));
  var choices = new StackPanel { Visibility = Visibility.Collapsed, Margin = new(8, 0, 0, 4) };
  // This button only toggles the collapsed choices list and leaves the popup open.
  var presenceButton = Item(presence + "  ›", "clock", () => choices.Visibility = choices.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible);
  // Item puts the icon at index 0 of the row, so removing it makes room for the coloured status
  // dot.
  var presenceRow = (StackPanel)presenceButton.Content; presenceRow.Children.RemoveAt(0);
   // The colour comes from matching the presence text's prefix against translated labels. Text
   // that matches none of them falls through to Status.Success.
   var color = presence.StartsWith(UiText.Translate("Не беспокоить")) ? "Status.Danger" : presence.StartsWith(UiText.Translate("Нет на месте")) ? "Status.Warning" : presence.StartsWith(UiText.Translate("Невидимый")) ? "Text.Muted" : "Status.Success"; presenceRow.Children.Insert(0,new Ellipse { Width = 9, Height = 9, Fill = ProfileVisuals.Brush(color), Margin = new(4,0,14,0), VerticalAlignment = VerticalAlignment.Center });
  // Item added the edit and presence buttons first, so the choices list sits directly under the
  // presence button.
  actions.Children.Add(choices);
  // Each tuple holds a label, a status code and an hour count. The timed dnd entries pass 1 or 8,
  // and every other entry passes 0.
  foreach (var option in new[] { ("В сети", "online", 0), ("Нет на месте", "away", 0), ("Невидимый", "invisible", 0), ("Не беспокоить · 1 час", "dnd", 1), ("Не беспокоить · 8 часов", "dnd", 8), ("Не беспокоить · до отключения", "dnd", 0) })
   {
    var item = new Button { Content = UiText.Translate(option.Item1), MinHeight = RentaroDesign.Number("Control.Icon"), HorizontalContentAlignment = HorizontalAlignment.Left }; item.SetResourceReference(StyleProperty,"Rentaro.Ghost");
    // The foreach variable is fresh on each iteration, so each button sends its own code and
    // hours.
    async void Change(object? s,RoutedEventArgs e) { IsOpen = false; await change(option.Item2, option.Item3); }
    item.Click += Change; choices.Children.Add(item);
   }
  var copyFeedback = ProfileVisuals.Text("", 12, "Status.Success");
  copyFeedback.Visibility = Visibility.Collapsed;
  // Polite live setting lets screen readers announce the feedback text after a copy.
  AutomationProperties.SetLiveSetting(copyFeedback, AutomationLiveSetting.Polite);
  void Copy()
  {
   try
   {
    Clipboard.SetText("@" + handle);
    copyFeedback.SetResourceReference(TextBlock.ForegroundProperty,"Status.Success");
    copyFeedback.Text = ProfileStrings.Get("copied");
   }
   catch (Exception exception)
   {
    copyFeedback.SetResourceReference(TextBlock.ForegroundProperty,"Status.Danger");
    copyFeedback.Text = Rentaro.Desktop.AppDiagnostics.UserMessage(exception);
   }
   copyFeedback.Visibility = Visibility.Visible;
  }
  // The returned button is unused because Item already appended it. The feedback line goes right
  // below it.
  Item(UiText.Translate("Скопировать ник"), "hash", Copy); actions.Children.Add(copyFeedback);
  // Height is capped at the work area minus 80, but never below 240; for example, a 1040 work area
  // gives 960.
  var popup = ProfileVisuals.Panel(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = Math.Max(240,SystemParameters.WorkArea.Height-80) }, 0); popup.Width = 288;
  popup.Focusable = true;
  Child = popup;
  // Tab cycles within the popup rather than leaving it.
  KeyboardNavigation.SetTabNavigation(popup, KeyboardNavigationMode.Cycle);
  popup.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { IsOpen = false; e.Handled = true; } };
 Window? owner = Window.GetWindow(anchor);
 // The deactivation handler is attached on open and detached on close, so it lives only while the
 // popup is shown.
 Opened += (_, _) => { editButton.Focus(); if (owner != null) owner.Deactivated += CloseOnDeactivate; };
 // LoadAvatar starts without being awaited. Closing returns focus to the anchor.
 Closed += (_, _) => { images.Cancel(); if (owner != null) owner.Deactivated -= CloseOnDeactivate; anchor.Focus(); }; LoadAvatar(avatarUrl);
 // Each call appends its button to actions, so the order of calls sets the order of rows.
 Button Item(string text, string icon, Action run)
 {
  var row = new StackPanel { Orientation = Orientation.Horizontal }; var glyph = ProfileVisuals.Icon(icon, 17); glyph.Margin = new(0, 0, 10, 0); row.Children.Add(glyph);
  var label = ProfileVisuals.Text(text, 13, "Text.Primary"); label.Margin = new(0); row.Children.Add(label);
  var button = new Button { Content = row, HorizontalContentAlignment = HorizontalAlignment.Left, MinHeight = RentaroDesign.Number("Control.Height"), Margin = new(0, 2, 0, 2) }; button.SetResourceReference(StyleProperty,"Rentaro.Ghost");
  AutomationProperties.SetName(button,text);
  button.Click += (_, _) => run(); actions.Children.Add(button);
  return button;
 }
 }
 /// <summary>
 /// Every failure is swallowed, leaving the avatar blank.
 /// </summary>
 async Task LoadAvatar(string url) { try { var image=await ProfileImageCache.LoadAvatar(url, images.Token); if(!images.IsCancellationRequested)AvatarAnimation.SetSource(avatar,image); } catch (OperationCanceledException) { } catch { } }
 /// <summary>
 /// The name uses RealName unless it is null or whitespace, and falls back to Username.
 /// </summary>
 public async Task Apply(Rentaro.Core.UserProfile profile) { if (images.IsCancellationRequested) return; EmojiText.SetText(name, string.IsNullOrWhiteSpace(profile.Details.RealName) ? profile.Username : profile.Details.RealName); try { var image = await ProfileImageCache.Load(profile.BannerUrl, images.Token); if (!images.IsCancellationRequested) cover.Source = image; } catch (OperationCanceledException) { } catch { } }
 void CloseOnDeactivate(object? sender, EventArgs e) => IsOpen = false;
}
