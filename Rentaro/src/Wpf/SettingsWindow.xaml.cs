/*
 * Runs a settings dialog that edits a Settings object as a draft. The constructor and the
 * Initialize methods fill the controls from stored values and take a snapshot of them. Routed
 * handlers on SettingsRoot then compare every edit against that snapshot, and nothing is written
 * back until SaveChanges passes its checks. A microphone test creates a MicrophoneMonitor on
 * demand, and a DispatcherTimer polls its level and quality into the meter and the feedback texts.
 * Shortcut recording captures the next key or mouse button while recordingInput is set. Presence
 * changes are awaited through SavePresenceRequested before local settings are saved, and the
 * session flags stop deferred work once the window has ended.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Shell;
using NAudio.CoreAudioApi;
using Rentaro.Desktop;
using System.Text.Json;
using System.Reflection;
using System.Windows.Input;
using System.Windows.Documents;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Rentaro.Core;
using System.Windows.Shapes;
using Keys = System.Windows.Forms.Keys;


namespace Rentaro.Wpf {
    public partial class SettingsWindow : Window {
        /// <summary>
        /// Three-entry noise picker that takes the place of the hidden NoiseEnabled check box.
        /// Index 0 means off, index 1 standard and index 2 the "deepfilter" mode, as DraftAudio
        /// maps it.
        /// </summary>
        private readonly ComboBox noiseMode = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
        /// <summary>
        /// Stays collapsed until a monitor exists; UpdateAudioFeedback fills it from the monitor's
        /// quality on every meter tick.
        /// </summary>
        private readonly TextBlock qualityFeedback = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        /// <summary>
        /// Shown only for the enhanced noise filter states; otherwise UpdateAudioFeedback keeps it
        /// collapsed and empty.
        /// </summary>
        private readonly TextBlock noiseFeedback = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };

        private readonly ComboBox interfaceDensity = new() { MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left };
        /// <summary>
        /// Limited to whole sizes from 12 to 18 by the snap-to-tick settings, and the stored value
        /// is clamped into this range before it is shown.
        /// </summary>
        private readonly Slider chatFontSize = new() { Minimum = 12, Maximum = 18, TickFrequency = 1, IsSnapToTickEnabled = true, Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly CheckBox reduceMotion = new();
        /// <summary>
        /// Maps each input passed to AddInlineError to the message block inserted below its row;
        /// only these inputs can show an inline message.
        /// </summary>
        private readonly Dictionary<Control, TextBlock> fieldErrors = new();
        private readonly List<SettingSearchEntry> searchEntries = new();
        /// <summary>
        /// Parallel to originalValues: entry i of originalValues is ControlValue of entry i here at
        /// the last baseline. Both arrays are empty until InitializeWorkflow runs, which keeps
        /// HasPendingChanges false in the meantime.
        /// </summary>
        private Control[] draftControls = Array.Empty<Control>();
        private object[] originalValues = Array.Empty<object>();
        /// <summary>
        /// The shortcuts live in fields rather than in controls, so their baseline is kept here
        /// apart from the control snapshot.
        /// </summary>
        private Keys originalShortcut;
        private Keys originalPushShortcut;
        /// <summary>
        /// Lets the next Close pass SettingsClosing without a prompt; it is set after a successful
        /// save or a discard choice.
        /// </summary>
        private bool closeApproved;
        /// <summary>
        /// Set while a save-or-discard prompt is queued or open, so a second close attempt is
        /// cancelled instead of stacking another prompt.
        /// </summary>
        private bool closePromptActive;
        /// <summary>
        /// Read by ShowSection to skip the reveal animation when NavigateTo asks for an instant
        /// switch.
        /// </summary>
        private bool suppressSectionMotion;
        private readonly Rentaro.Desktop.Settings settings;
        private readonly bool preview;
        private bool inCall;
        private Keys shortcut;
        private Keys pushShortcut;
        /// <summary>
        /// False while the constructor fills controls and while a reset restores them, so those
        /// programmatic changes neither count as edits nor reach UpdateAudioOptions.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Non-null only while a shortcut is being recorded; it tells CaptureShortcut which of the
        /// two shortcuts receives the result.
        /// </summary>
        private TextBox recordingInput;
        /// <summary>
        /// Records the button pressed during recording, so only the release of that same button
        /// commits the combination captured at press time.
        /// </summary>
        private MouseButton? recordingMouseButton;
        private Keys pendingMouseShortcut;
        /// <summary>
        /// Presence baseline, taken after any server presence has overridden the local values;
        /// DraftPresence and SaveChanges compare against these rather than against settings.
        /// </summary>
        private readonly bool initialDnd;
        private readonly bool initialSchedule;
        private readonly string initialQuietStart;
        private readonly string initialQuietEnd;
        /// <summary>
        /// Exists only during a manual microphone test; it is null otherwise, and the meter then
        /// falls back to LiveLevel.
        /// </summary>
        private MicrophoneMonitor monitor;
        private readonly CallSounds previewSounds;
        /// <summary>
        /// Polls the level roughly twelve times a second while the audio section is active.
        /// </summary>
        private readonly DispatcherTimer meter = new() { Interval = TimeSpan.FromMilliseconds(80) };
        /// <summary>
        /// Cancelled by EndSession or when the window closes; work that outlives the window can
        /// observe it through SessionCancellation.
        /// </summary>
        private readonly CancellationTokenSource sessionLifetime = new();
        private readonly ComboBox interfaceLanguage = new() { MinHeight = RentaroDesign.Number("Control.Height"), MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left };
        private bool sessionEnded;
        /// <summary>
        /// Blocks a second save, disables Save and Reset, and makes SettingsClosing cancel any
        /// close while true.
        /// </summary>
        private bool saving;
        private bool presenceSaving;
        /// <summary>
        /// Each name is a key in settings.Sounds and is also turned into control names, so
        /// "incoming" leads to IncomingSoundEnabled and IncomingSoundVolume.
        /// </summary>
        private static readonly string[] SoundNames = ["incoming", "outgoing", "connected", "ended", "message"];
        private void InitializeAudioEnhancements() {
            var noiseRow = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            noiseRow.Children.Add(ProfileVisuals.Text(SettingsStrings.Get("noise"), 13, "Text.Primary"));
            foreach (var key in new[] { "noiseOff", "noiseStandard", "noiseEnhanced" }) noiseMode.Items.Add(SettingsStrings.Get(key));
            // NoiseSuppression false gives 0; true with mode "deepfilter" gives 2; true with any
            // other mode gives 1.
            noiseMode.SelectedIndex = !settings.NoiseSuppression ? 0 : settings.NoiseSuppressionMode == "deepfilter" ? 2 : 1;
            noiseMode.SelectionChanged += (_, _) => {
                // Keeps the hidden check box in step with the picker. NoiseEnabled is not in
                // draftControls, so only the picker index decides whether the draft has changed.
                NoiseEnabled.IsChecked = noiseMode.SelectedIndex > 0;
                UpdateAudioOptions();
            };
            AutomationProperties.SetName(noiseMode, SettingsStrings.Get("noise"));
            noiseRow.Children.Add(noiseMode);
            noiseRow.Children.Add(ProfileVisuals.Text(SettingsStrings.Get("noiseHint"), 12, "Text.Secondary"));
            int noiseIndex = AudioSection.Children.IndexOf(NoiseEnabled);
            // The new row goes at the old check box position, so the picker appears where the
            // check box used to be.
            AudioSection.Children.Insert(noiseIndex, noiseRow);
            NoiseEnabled.Visibility = Visibility.Collapsed;
            // After the insert the old check box sits at noiseIndex + 1, so noiseIndex + 2 is
            // whatever followed it originally; that element is hidden only when it is a TextBlock.
            if (noiseIndex + 2 < AudioSection.Children.Count && AudioSection.Children[noiseIndex + 2] is TextBlock oldHint)
                oldHint.Visibility = Visibility.Collapsed;
            qualityFeedback.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
            noiseFeedback.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
            AutomationProperties.SetLiveSetting(qualityFeedback, AutomationLiveSetting.Polite);
            AutomationProperties.SetLiveSetting(noiseFeedback, AutomationLiveSetting.Polite);
            // The feedback lines appear under the test hint only when that hint sits in a
            // StackPanel; otherwise they are never added to the tree.
            if (TestHint.Parent is StackPanel meterPanel) {
                meterPanel.Children.Add(qualityFeedback);
                meterPanel.Children.Add(noiseFeedback);
            }
        }

        /// <summary>
        /// Called on each meter tick and from StopTest. With no monitor both lines collapse, so the
        /// feedback disappears as soon as a test stops.
        /// </summary>
        private void UpdateAudioFeedback() {
            if (monitor == null) {
                qualityFeedback.Visibility = noiseFeedback.Visibility = Visibility.Collapsed;
                return;
            }
            // Any quality value not listed, such as the state before enough audio has arrived,
            // shows the neutral listening text.
            string key = monitor.Quality switch {
                MicrophoneQuality.NoSignal => "qualityNoSignal",
                MicrophoneQuality.TooQuiet => "qualityQuiet",
                MicrophoneQuality.Clipping => "qualityClipping",
                MicrophoneQuality.Good => "qualityGood",
                _ => "qualityListening"
            };
            qualityFeedback.Text = SettingsStrings.Get(key);
            qualityFeedback.Visibility = Visibility.Visible;
            // The colour follows the quality: clipping uses the warning brush, a good signal the
            // success brush, and everything else the secondary text brush.
            qualityFeedback.SetResourceReference(TextBlock.ForegroundProperty,
                monitor.Quality == MicrophoneQuality.Clipping ? "Status.Warning" :
                monitor.Quality == MicrophoneQuality.Good ? "Status.Success" : "Text.Secondary");
            // Only the three enhanced-filter states produce a message; the null key collapses the
            // line for every other state.
            string noiseKey = monitor.NoiseStatus switch {
                NoiseFilterStatus.PreparingEnhanced => "enhancedPreparing",
                NoiseFilterStatus.Enhanced => "enhancedActive",
                NoiseFilterStatus.EnhancedUnavailable => "enhancedUnavailable",
                _ => null
            };
            noiseFeedback.Text = noiseKey == null ? "" : SettingsStrings.Get(noiseKey);
            noiseFeedback.Visibility = noiseKey == null ? Visibility.Collapsed : Visibility.Visible;
            noiseFeedback.SetResourceReference(TextBlock.ForegroundProperty,
                monitor.NoiseStatus == NoiseFilterStatus.EnhancedUnavailable ? "Status.Warning" : "Text.Secondary");
        }

        public event Action AppearanceChanged;
        /// <summary>
        /// False before the window is initialized or before a snapshot exists. Otherwise either
        /// shortcut differing, or any control value differing, counts as a change. SequenceEqual
        /// compares the boxed values with Equals, so moving a slider from 50 to 60 and back to 50
        /// makes the draft unchanged again.
        /// </summary>
        internal bool HasPendingChanges {
            get {
                return initialized && originalValues.Length > 0 &&
                    (shortcut != originalShortcut || pushShortcut != originalPushShortcut || !draftControls.Select(ControlValue).SequenceEqual(originalValues));
            }
        }

        /// <summary>
        /// The order matters here. The appearance and noise controls must exist before
        /// draftControls lists them, the snapshot must be taken before the change handlers are
        /// attached, and the inline error blocks need the visual tree already built.
        /// </summary>
        private void InitializeWorkflow() {
            SettingsSearchHint.Text = SettingsStrings.Get("search");
            AutomationProperties.SetName(SettingsSearch, SettingsStrings.Get("search"));
            ResetChanges.Content = SettingsStrings.Get("reset");
            InitializeAppearanceSettings();
            InitializeAudioEnhancements();
            // This order defines the snapshot order. Listing a control here is enough for both
            // change tracking and Reset, as long as ControlValue and RestoreControl handle its
            // type.
            draftControls = [Microphone, Speakers, InputGain, OutputVolume, InputMode, ActivationThreshold, noiseMode, StartMuted, MessagesEnabled,
                FriendsOnlineEnabled, IncomingEnabled, MissedEnabled, HidePreview, SilenceCurrent, DndEnabled, DndSchedule, QuietFrom, QuietTo,
                CallSoundsEnabled, IncomingSoundEnabled, OutgoingSoundEnabled, ConnectedSoundEnabled, EndedSoundEnabled, MessageSoundEnabled,
                IncomingSoundVolume, OutgoingSoundVolume, ConnectedSoundVolume, EndedSoundVolume, MessageSoundVolume, DetectGames, ShareGame, Autostart,
                interfaceLanguage, interfaceDensity, chatFontSize, reduceMotion];
            originalValues = draftControls.Select(ControlValue).ToArray();
            originalShortcut = shortcut;
            originalPushShortcut = pushShortcut;
            // Only these four inputs get inline error messages; other validation failures use only
            // ErrorText.
            foreach (var input in new Control[] { QuietFrom, QuietTo, ShortcutInput, PushShortcutInput }) AddInlineError(input);
            // Handlers on the root catch bubbling events from every descendant, including controls
            // that are not in draftControls, so any edit anywhere refreshes the Save and Reset
            // state.
            SettingsRoot.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(DraftChanged));
            SettingsRoot.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(DraftChanged));
            SettingsRoot.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(DraftChanged));
            SettingsRoot.AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(DraftChanged));
            SettingsRoot.AddHandler(RangeBase.ValueChangedEvent, new RoutedPropertyChangedEventHandler<double>(DraftChanged));
            Closing += SettingsClosing;
            // Losing activation cancels recording, so a key pressed in another application is
            // never waited for.
            Deactivated += (_, _) => { if (recordingInput != null) EndShortcutRecording(); };
            PreviewMouseDown += RecordMouseDown;
            PreviewMouseUp += RecordMouseUp;
            // Runs before the focused control sees the key, so while recording every key goes to
            // RecordKey, including Escape and Ctrl+F.
            PreviewKeyDown += (_, e) => {
                if (recordingInput != null) { RecordKey(e); return; }
                // Matches only Ctrl alone with F; Ctrl+Shift+F is not handled here.
                if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control) {
                    SettingsSearch.Focus();
                    SettingsSearch.SelectAll();
                    e.Handled = true;
                } else if (e.Key == Key.Escape) {
                    if (SettingsSearch.Text.Length > 0) {
                        SettingsSearch.Clear();
                        SettingsSearch.Focus();
                    } else Close();
                    e.Handled = true;
                }
            };
            BuildSearchIndex();
            RefreshDraftState();
        }

        /// <summary>
        /// Returns a boxed string, bool?, int or double depending on the control type, and null for
        /// any other type. A CheckBox is matched as a ToggleButton and a ComboBox as a Selector.
        /// </summary>
        private static object ControlValue(Control control) {
            return control switch {
                TextBox input => input.Text,
                ToggleButton input => input.IsChecked,
                Selector input => input.SelectedIndex,
                RangeBase input => input.Value,
                _ => null
            };
        }

        /// <summary>
        /// The casts mirror ControlValue, so values must come from that method. Setting these
        /// properties raises the same change events a user edit would, which is why
        /// ResetChanges_Click clears initialized first.
        /// </summary>
        private static void RestoreControl(Control control, object value) {
            switch (control) {
                case TextBox input: input.Text = (string)value ?? ""; break;
                case ToggleButton input: input.IsChecked = (bool?)value; break;
                case Selector input: input.SelectedIndex = (int)value; break;
                case RangeBase input: input.Value = (double)value; break;
            }
        }

        /// <summary>
        /// The inline message is cleared only for the control that raised the event. The summary
        /// ErrorText is cleared once no inline message remains visible, so any edit to a flagged
        /// field also removes a summary-only error.
        /// </summary>
        private void DraftChanged(object sender, RoutedEventArgs e) {
            if (!initialized) return;
            if (e.OriginalSource is Control control && fieldErrors.TryGetValue(control, out var error)) {
                DesignState.SetError(control, false);
                error.Text = "";
                error.Visibility = Visibility.Collapsed;
                if (fieldErrors.Values.All(item => item.Visibility != Visibility.Visible)) ErrorText.Text = "";
            }
            RefreshDraftState();
        }

        private void RefreshDraftState() {
            var dirty = HasPendingChanges;
            // Save and Reset are enabled only when something differs and no save is running.
            SaveSettings.IsEnabled = !saving && dirty;
            ResetChanges.IsEnabled = !saving && dirty;
            DraftHint.Text = SettingsStrings.Get(saving ? "saving" : dirty ? "dirty" : "clean");
            // ErrorText visibility follows its text, so callers only set the text and then call
            // this.
            ErrorText.Visibility = string.IsNullOrWhiteSpace(ErrorText.Text) ? Visibility.Collapsed : Visibility.Visible;
            DesignState.SetLoading(SaveSettings, saving);
        }

        /// <summary>
        /// Ignored during a save. The test is stopped before the restore so the monitor does not
        /// react to each restored value. The finally block restores initialized even if a restore
        /// throws, then applies the restored audio options once.
        /// </summary>
        private void ResetChanges_Click(object sender, RoutedEventArgs e) {
            if (saving) return;
            StopTest();
            initialized = false;
            try {
                for (int index = 0; index < draftControls.Length; index++) RestoreControl(draftControls[index], originalValues[index]);
                shortcut = originalShortcut;
                pushShortcut = originalPushShortcut;
                EndShortcutRecording();
                ClearValidation();
            } finally {
                initialized = true;
                UpdateAudioOptions();
                RefreshDraftState();
            }
            // StopTest also stopped the meter; during a call with the audio section visible it
            // must run again to show the live level.
            if (inCall && AudioSection.Visibility == Visibility.Visible) meter.Start();
            // Set after RefreshDraftState has written its status text, so the reset confirmation
            // replaces it.
            DraftHint.Text = SettingsStrings.Get("resetDone");
        }

        private void ClearValidation() {
            ErrorText.Text = "";
            foreach (var error in fieldErrors) {
                var (input, text) = error;
                DesignState.SetError(input, false);
                text.Text = "";
                text.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Walks up the tree until the parent is a vertical StackPanel, so the message sits below
        /// the whole row. For example, a horizontal row holding a shortcut box and its button gets
        /// the message under both. If there is no such ancestor, nothing is registered.
        /// </summary>
        private void AddInlineError(Control input) {
            FrameworkElement anchor = input;
            while (anchor.Parent is FrameworkElement parent && (parent is not StackPanel stack || stack.Orientation != Orientation.Vertical))
                anchor = parent;
            if (anchor.Parent is not StackPanel panel) return;
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = RentaroDesign.Number("Font.Meta"), Margin = new Thickness(0, 5, 0, 8), Visibility = Visibility.Collapsed };
            text.SetResourceReference(TextBlock.ForegroundProperty, "Status.Danger");
            AutomationProperties.SetLiveSetting(text, AutomationLiveSetting.Polite);
            // Inserted directly after the row, so it appears between this row and the next one.
            panel.Children.Insert(panel.Children.IndexOf(anchor) + 1, text);
            fieldErrors[input] = text;
        }

        /// <summary>
        /// Clears earlier errors first, so only one field is flagged at a time, then switches to
        /// its section without animation and focuses it.
        /// </summary>
        private void ValidationError(Control input, string section, string message) {
            ClearValidation();
            ErrorText.Text = message;
            DesignState.SetError(input, true);
            if (fieldErrors.TryGetValue(input, out var error)) {
                error.Text = message;
                error.Visibility = Visibility.Visible;
            }
            NavigateTo(section, input, false);
            RefreshDraftState();
        }

        /// <summary>
        /// The animation flag is reset in finally even if ShowSection throws. Focus is deferred to
        /// Loaded priority, so the newly shown section has been laid out before BringIntoView runs;
        /// it is skipped if the session ends in between.
        /// </summary>
        private void NavigateTo(string section, Control target, bool animate = true) {
            suppressSectionMotion = !animate;
            try { ShowSection(section); } finally { suppressSectionMotion = false; }
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => {
                if (!SessionActive) return;
                target.BringIntoView();
                target.Focus();
                if (target is TextBox input) input.SelectAll();
            });
        }

        /// <summary>
        /// An ended session or an approved close passes at once. A close during saving or while a
        /// prompt is pending is cancelled. With unsaved changes the close is cancelled and the
        /// prompt runs after this handler returns. "save" closes through SaveChanges, "discard"
        /// sets closeApproved so the second Close passes, and "continue" leaves the window open.
        /// </summary>
        private void SettingsClosing(object sender, System.ComponentModel.CancelEventArgs e) {
            if (sessionEnded || closeApproved) return;
            if (saving || presenceSaving || closePromptActive) { e.Cancel = true; return; }
            if (!HasPendingChanges) return;
            e.Cancel = true;
            closePromptActive = true;
            Dispatcher.BeginInvoke(async () => {
                try {
                    if (!SessionActive) return;
                    var choice = AskSaveChanges();
                    if (!SessionActive) return;
                    if (choice == "save") await SaveChanges();
                    else if (choice == "discard") { closeApproved = true; Close(); }
                } finally { closePromptActive = false; }
            });
        }

        /// <summary>
        /// Shows a modal dialog and returns "save", "continue" or "discard". Closing the dialog
        /// from the title bar, or pressing Escape through the cancel button, leaves the default
        /// "continue".
        /// </summary>
        private string AskSaveChanges() {
            var dialog = new Window {
                Owner = this,
                Title = SettingsStrings.Get("closeTitle"),
                Width = 400,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            RentaroDesign.Apply(dialog);
            ProfileVisuals.Chrome(dialog);
            var panel = new StackPanel { Margin = new Thickness(20) };
            dialog.Content = panel;
            panel.Children.Add(new TextBlock { Text = dialog.Title, FontSize = RentaroDesign.Number("Font.Section"), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            panel.Children.Add(new TextBlock { Text = SettingsStrings.Get("closeHint"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });
            string result = "continue";
            foreach (var (key, style) in new[] { ("saveClose", "Rentaro.Primary"), ("continue", "Rentaro.Secondary"), ("discard", "Rentaro.Ghost") }) {
                var button = new Button { Content = SettingsStrings.Get(key), Style = RentaroDesign.Style(style), Margin = new Thickness(0, 4, 0, 4), IsCancel = key == "continue" };
                // The "saveClose" key is reported as "save"; the other two keys are returned
                // unchanged.
                button.Click += (_, _) => { result = key == "saveClose" ? "save" : key; dialog.Close(); };
                panel.Children.Add(button);
            }
            dialog.ShowDialog();
            return result;
        }

        /// <summary>
        /// Builds the appearance block from code and inserts it into the app section. The controls
        /// it sets up are listed in draftControls afterwards, so their values here become part of
        /// the baseline.
        /// </summary>
        private void InitializeAppearanceSettings() {
            var appearance = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
            appearance.Children.Add(ProfileVisuals.Text(SettingsStrings.Get("appearance"), RentaroDesign.Number("Font.Section"), "Text.Primary"));
            appearance.Children.Add(ProfileVisuals.Text(SettingsStrings.Get("appearanceHint"), 12, "Text.Secondary"));

            appearance.Children.Add(ProfileVisuals.Text(SettingsStrings.Get("density"), 13, "Text.Primary"));
            interfaceDensity.Items.Add(SettingsStrings.Get("compact"));
            interfaceDensity.Items.Add(SettingsStrings.Get("comfortable"));
            interfaceDensity.SelectedIndex = settings.InterfaceDensity == "comfortable" ? 1 : 0;
            AutomationProperties.SetName(interfaceDensity, SettingsStrings.Get("density"));
            appearance.Children.Add(interfaceDensity);

            appearance.Children.Add(ProfileVisuals.Text(SettingsStrings.Get("chatText"), 13, "Text.Primary"));
            var sizeRow = new StackPanel { Orientation = Orientation.Horizontal };
            sizeRow.Children.Add(chatFontSize);
            var sizeLabel = ProfileVisuals.Text("", 12, "Text.Secondary");
            sizeLabel.Margin = new Thickness(12, 0, 0, 0);
            sizeRow.Children.Add(sizeLabel);
            appearance.Children.Add(sizeRow);
            var sample = ProfileVisuals.Text(SettingsStrings.Get("chatSample"), 13, "Text.Primary");
            sample.Margin = new Thickness(0, 8, 0, 14);
            appearance.Children.Add(sample);
            // A non-finite stored size falls back to 13 and is then clamped, so 20 becomes 18 and
            // 10 becomes 12.
            chatFontSize.Value = Math.Clamp(double.IsFinite(settings.ChatFontSize) ? settings.ChatFontSize : 13, 12, 18);
            // Keeps the preview sentence and the number label in step with the slider; for example
            // 15 shows the sample at size 15 with the label "15".
            void UpdateSizeSample() {
                sample.FontSize = chatFontSize.Value;
                sizeLabel.Text = chatFontSize.Value.ToString("0");
            }
            chatFontSize.ValueChanged += (_, _) => UpdateSizeSample();
            UpdateSizeSample();
            AutomationProperties.SetName(chatFontSize, SettingsStrings.Get("chatText"));
            reduceMotion.Content = SettingsStrings.Get("reduceMotion");
            reduceMotion.IsChecked = settings.ReduceMotion;
            appearance.Children.Add(reduceMotion);
            appearance.Children.Add(ProfileVisuals.Text(SettingsStrings.Get("motionHint"), 12, "Text.Secondary"));
            // Inserted at position 4, or at the end when the section has fewer children. The
            // constructor has already inserted the language row at position 2, and that row is
            // counted here.
            AppSection.Children.Insert(Math.Min(4, AppSection.Children.Count), appearance);
        }

        /// <summary>
        /// Each entry's search terms combine the localized terms for its key with fixed extra
        /// words, so a query can match words other than the visible label. Entries are searched in
        /// this order, which also orders the results.
        /// </summary>
        private void BuildSearchIndex() {
            void add(string section, string key, Control target, string aliases = "")
                => searchEntries.Add(new(section, SettingsStrings.Get(key), target, SettingsStrings.SearchTerms(key) + " " + aliases));
            add("audio", "microphone", Microphone, "input capture device мікрофон микрофон устройство");
            add("audio", "speakers", Speakers, "speaker headphones наушники навушники колонки");
            add("audio", "inputGain", InputGain);
            add("audio", "outputVolume", OutputVolume);
            add("audio", "inputMode", InputMode, "push to talk ptt голос активация активація");
            // Points at the mode picker rather than the threshold slider, because the threshold
            // panel is hidden unless voice activation is selected.
            add("audio", "threshold", InputMode);
            add("audio", "noise", noiseMode, "deepfilternet3 rnnoise denoise");
            add("audio", "micTest", TestMic, "check voice перевірка голос");
            add("audio", "startMuted", StartMuted);
            add("hotkeys", "muteShortcut", ShortcutInput, "мышь миша mouse");
            add("hotkeys", "pushShortcut", PushShortcutInput, "ptt push to talk мышь миша mouse");
            add("notifications", "quietHours", DndSchedule, "quiet hours dnd сон расписание розклад");
            // These check boxes are indexed by their displayed content, used both as label and as
            // search terms.
            foreach (var item in new[] { MessagesEnabled, FriendsOnlineEnabled, IncomingEnabled, MissedEnabled, HidePreview, SilenceCurrent, DndEnabled })
                searchEntries.Add(new("notifications", item.Content?.ToString() ?? "", item, item.Content?.ToString() ?? ""));
            foreach (var item in new[] { CallSoundsEnabled, IncomingSoundEnabled, OutgoingSoundEnabled, ConnectedSoundEnabled, EndedSoundEnabled, MessageSoundEnabled })
                searchEntries.Add(new("sounds", item.Content?.ToString() ?? "", item, item.Content?.ToString() ?? ""));
            add("app", "language", interfaceLanguage);
            add("app", "density", interfaceDensity);
            add("app", "chatText", chatFontSize, "font размер шрифт текст розмір");
            add("app", "reduceMotion", reduceMotion, "animation анимация анімація");
            add("app", "games", DetectGames);
            add("app", "autostart", Autostart);
        }

        private void SettingsSearch_Changed(object sender, TextChangedEventArgs e) {
            // The handler can run before SettingsSearchResults is connected during
            // InitializeComponent; it does nothing until then.
            if (SettingsSearchResults == null) return;
            SettingsSearchHint.Visibility = SettingsSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            SettingsSearchResults.Children.Clear();
            SearchFeedback.Text = "";
            SearchFeedback.Visibility = Visibility.Collapsed;
            // Every space-separated word must appear somewhere in an entry's terms, ignoring case.
            // For example "push talk" matches the push shortcut entry, while "push volume" matches
            // nothing. At most the first eight matches are shown.
            var words = SettingsSearch.Text.Trim()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            SettingsSearchResultsHost.Visibility = words.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (words.Length == 0) return;
            var matches = searchEntries
                .Where(item => words.All(word => item.Terms.Contains(word, StringComparison.OrdinalIgnoreCase)))
                .Take(8).ToArray();
            if (matches.Length == 0) {
                SettingsSearchResults.Children.Add(ProfileVisuals.Text(SettingsStrings.Get("noResults"), 12, "Text.Secondary"));
                return;
            }
            foreach (var item in matches) {
                var button = new Button {
                    Content = item.Label + " · " + SettingsStrings.Get(item.Section),
                    Style = RentaroDesign.Style("Rentaro.Ghost"),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 1, 0, 1),
                    Padding = new Thickness(8, 5, 8, 5)
                };
                button.Click += (_, _) => OpenSearchResult(item);
                SettingsSearchResults.Children.Add(button);
            }
        }

        /// <summary>
        /// Feedback is set after NavigateTo because ShowSection collapses SearchFeedback.
        /// </summary>
        private void OpenSearchResult(SettingSearchEntry entry) {
            SettingsSearch.Clear();
            NavigateTo(entry.Section, entry.Target);
            SearchFeedback.Text = SettingsStrings.Get(entry.Section) + " → " + entry.Label;
            SearchFeedback.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Down moves focus to the first result and Enter activates it by raising its Click event;
        /// both do nothing when no result button exists.
        /// </summary>
        private void SettingsSearch_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key is not (Key.Down or Key.Enter)) return;
            var first = SettingsSearchResults.Children.OfType<Button>().FirstOrDefault();
            if (first == null) return;
            if (e.Key == Key.Down) first.Focus(); else first.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            e.Handled = true;
        }

        private sealed record SettingSearchEntry(string Section, string Label, Control Target, string Terms);

        /// <summary>
        /// The combo box shows ToString, that is the device name. A null Id stands for the system
        /// default device and is stored as such.
        /// </summary>
        private sealed record DeviceChoice(string Id, string Name) {
            public override string ToString() => Name;
        }

        /// <summary>
        /// Invoked with true when recording starts and with false when it ends, but the false call
        /// happens only if recording was actually active.
        /// </summary>
        internal Action<bool> ShortcutRecordingChanged { get; set; }
        internal bool RecordingShortcut { get { return recordingInput != null; } }
        public bool LanguageChanged { get; private set; }
        public CancellationToken SessionCancellation { get { return sessionLifetime.Token; } }
        public Func<bool> SessionIsCurrent { get; set; }
        /// <summary>
        /// False once the window has ended, or when SessionIsCurrent reports false; an unset
        /// SessionIsCurrent counts as current.
        /// </summary>
        private bool SessionActive { get { return !sessionEnded && (SessionIsCurrent?.Invoke() ?? true); } }

        /// <summary>
        /// Sets sessionEnded before Close, so SettingsClosing returns at once without a prompt and
        /// deferred callbacks stop. Repeated calls do nothing.
        /// </summary>
        public void EndSession() {
            if (sessionEnded) return;
            sessionEnded = true;
            sessionLifetime.Cancel();
            Close();
        }

        /// <summary>
        /// Checked only for the mute shortcut, and only at save time.
        /// </summary>
        public Func<Keys, bool> ValidateShortcut { get; set; }
        /// <summary>
        /// Supplies the meter level whenever no manual test monitor exists.
        /// </summary>
        public Func<float> LiveLevel { get; set; }
        /// <summary>
        /// Awaited before any local setting is written; if it throws, the save stops with an error
        /// message.
        /// </summary>
        public Func<PresenceInput, Task> SavePresenceRequested { get; set; }
        public event Func<Task> RenameRequested;
        public event Func<Task> LogoutRequested;

        /// <summary>
        /// Every control assignment in here happens while initialized is false, so none of it
        /// counts as an edit; the snapshot is taken at the end through InitializeWorkflow.
        /// </summary>
        public SettingsWindow(Rentaro.Desktop.Settings settings, bool preview, bool inCall) {
            this.settings = settings;
            this.preview = preview;
            this.inCall = inCall;
            shortcut = settings.MuteShortcut;
            pushShortcut = settings.PushToTalkShortcut;
            previewSounds = new CallSounds(settings);
            InitializeComponent();
            SettingsRoot.SizeChanged += (_, _) => UpdateCorners();
            StateChanged += (_, _) => UpdateCorners();
            var version = typeof(MainWindow).Assembly.GetName().Version.ToString(3);
            VersionLabel.Text = "Dranodex " + version;
            FooterVersionLabel.Text = UiText.Translate("Версия ") + version;
            var languageRow = new StackPanel { Margin = new Thickness(0, 12, 0, 12) };
            languageRow.Children.Add(new TextBlock {
                Text = UiText.Translate("Язык приложения"),
                FontSize = RentaroDesign.Number("Font.Body"),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            });
            // Each item keeps its language tag in Tag, which SaveChanges reads back.
            foreach (var language in new[] { ("ru", "Русский"), ("uk", "Українська"), ("en", "English") }) {
                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                panel.Children.Add(LanguageFlag(language.Item1));
                panel.Children.Add(new TextBlock { Text = language.Item2, VerticalAlignment = VerticalAlignment.Center });
                interfaceLanguage.Items.Add(new ComboBoxItem { Tag = language.Item1, Content = panel });
            }
            // Any stored value other than "uk" or "en", including null, selects the first entry.
            interfaceLanguage.SelectedIndex = settings.InterfaceLanguage switch { "uk" => 1, "en" => 2, _ => 0 };
            AutomationProperties.SetName(interfaceLanguage, UiText.Translate("Язык приложения"));
            languageRow.Children.Add(interfaceLanguage);
            var languageHint = new TextBlock {
                Text = UiText.Translate("После сохранения Rentaro автоматически перезапустится."),
                FontSize = 12,
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            languageHint.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
            languageRow.Children.Add(languageHint);
            AppSection.Children.Insert(2, languageRow);
            Populate(Microphone, DataFlow.Capture, settings.Microphone);
            Populate(Speakers, DataFlow.Render, settings.Speakers);
            // Stored volumes are fractions and the sliders use percentages, so 0.75 shows as 75;
            // saving divides by 100 again.
            OutputVolume.Value = settings.Volume * 100;
            InputGain.Value = settings.MicrophoneGain * 100;
            // The enum value is used directly as the index; DraftAudio casts the index back, so
            // the item order must match VoiceInputMode.
            InputMode.SelectedIndex = (int)settings.VoiceMode;
            ActivationThreshold.Value = settings.ActivationThresholdDb;
            NoiseEnabled.IsChecked = settings.NoiseSuppression;
            StartMuted.IsChecked = settings.StartMuted;
            DetectGames.IsChecked = settings.DetectRunningGames;
            ShareGame.IsChecked = settings.ShareGameActivity;
            Autostart.IsChecked = settings.Autostart;
            RefreshShortcutInputs();
            FriendsOnlineEnabled.IsChecked = settings.NotifyFriendsOnline;
            MessagesEnabled.IsChecked = settings.NotifyMessages;
            IncomingEnabled.IsChecked = settings.NotifyIncomingCalls;
            MissedEnabled.IsChecked = settings.NotifyMissedCalls;
            HidePreview.IsChecked = settings.HideNotificationText;
            SilenceCurrent.IsChecked = settings.SilenceOpenChat;
            DndEnabled.IsChecked = settings.DoNotDisturb;
            DndSchedule.IsChecked = settings.QuietSchedule;
            QuietFrom.Text = settings.QuietStart;
            QuietTo.Text = settings.QuietEnd;
            // A saved server presence takes priority over the local do-not-disturb fields.
            // Do-not-disturb counts as on only when the mode is "dnd" and Until is 0 or still in
            // the future; an Until one hour in the past leaves it unchecked.
            if (settings.ServerPresence is { } savedPresence) {
                DndEnabled.IsChecked = savedPresence.Mode == "dnd" && (savedPresence.Until == 0 || savedPresence.Until > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                DndSchedule.IsChecked = savedPresence.Schedule;
                QuietFrom.Text = savedPresence.QuietStart;
                QuietTo.Text = savedPresence.QuietEnd;
            }
            // The baseline is taken after the override, so the presence draft compares against
            // what is shown.
            initialDnd = DndEnabled.IsChecked == true;
            initialSchedule = DndSchedule.IsChecked == true;
            initialQuietStart = QuietFrom.Text;
            initialQuietEnd = QuietTo.Text;
            CallSoundsEnabled.IsChecked = settings.CallSounds;
            foreach (var name in SoundNames) {
                var sound = NotificationPolicy.Sound(settings, name);
                SoundCheck(name).IsChecked = sound.Enabled;
                SoundSlider(name).Value = sound.Volume * 100;
            }
            // During a call the test button is disabled and the meter starts at once with
            // LiveLevel, since no monitor exists.
            if (inCall) {
                TestMic.IsEnabled = false;
                TestHint.Text = UiText.Translate("Индикатор показывает текущий микрофон. Прослушивание доступно после звонка.");
                meter.Start();
            }
            if (preview) TestHint.Text = UiText.Translate("В предпросмотре микрофон не включается.");
            meter.Tick += (_, _) => {
                // The monitor only exists while the user explicitly tests the
                // microphone. Outside a manual test, show the engine's
                // microphone peak.
                float level = monitor?.Peak ?? LiveLevel?.Invoke() ?? 0;
                // The bar width is the level clamped to 0..1 times the parent's width; a level of
                // 0.5 in a 240-wide parent gives 120.
                MicLevel.Width = Math.Clamp(level, 0, 1) * Math.Max(0, MicLevel.Parent is not FrameworkElement meterParent ? 0 : meterParent.ActualWidth);
                // Converts an amplitude to decibels with 20·log10, so 0.5 shows "-6" and 0.1 shows
                // "-20". Levels at or below 0.0001 show a dash instead of the logarithm.
                MeterText.Text = (level <= 0.0001 ? "—" : $"{20 * Math.Log10(level):0}") + " " + UiText.Translate("дБ");
                UpdateAudioFeedback();
            };
            // Runs while initialized is still false, so the snapshot records the loaded values and
            // the setup itself is not seen as edits.
            InitializeWorkflow();
            // The window may close without EndSession, so this repeats its bookkeeping and also
            // releases the test monitor and the preview sounds.
            Closed += (_, _) => {
                sessionEnded = true;
                sessionLifetime.Cancel();
                StopTest();
                previewSounds.Dispose();
            };
            // Set last, after which one UpdateAudioOptions call applies the threshold visibility
            // and the mode hint for the loaded values.
            initialized = true;
            UpdateAudioOptions();
            RefreshDraftState();
        }

        /// <summary>
        /// Maximized windows get square corners and no border. Otherwise the radius is 10 and
        /// content is clipped with a radius one smaller, 9, so it stays inside the border. The clip
        /// is skipped until the root has a size.
        /// </summary>
        private void UpdateCorners() {
            int radius = WindowState == WindowState.Maximized ? 0 : 10;
            SettingsShell.CornerRadius = new CornerRadius(radius);
            SettingsShell.BorderThickness = new Thickness(radius == 0 ? 0 : 1);
            WindowChrome.GetWindowChrome(this).CornerRadius = new CornerRadius(radius);
            if (SettingsRoot.ActualWidth > 0 && SettingsRoot.ActualHeight > 0) {
                var clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, SettingsRoot.ActualWidth, SettingsRoot.ActualHeight), Math.Max(0, radius - 1), Math.Max(0, radius - 1));
                clip.Freeze();
                SettingsRoot.Clip = clip;
            }
        }

        /// <summary>
        /// Does nothing when the state is unchanged. Any running test is stopped either way; the
        /// meter restarts only when a call begins while the audio section is visible.
        /// </summary>
        public void SetCallActive(bool active) {
            if (inCall == active) return;
            inCall = active;
            StopTest();
            TestMic.IsEnabled = !active;
            TestHint.Text = active ? UiText.Translate("Индикатор показывает текущий микрофон. Прослушивание доступно после звонка.")
                : UiText.Translate("Нажмите «Проверить», чтобы включить локальную проверку.");
            if (active && AudioSection.Visibility == Visibility.Visible) meter.Start();
        }

        /// <summary>
        /// The default entry with a null Id comes first and stays selected when the stored ID is
        /// not found or when enumeration throws. Each device is disposed after its ID and name are
        /// copied, so the combo box holds only strings.
        /// </summary>
        private static void Populate(ComboBox box, DataFlow flow, string selected) {
            box.Items.Add(new DeviceChoice(null, UiText.Translate("По умолчанию")));
            box.SelectedIndex = 0;
            try {
                using var enumerator = new MMDeviceEnumerator();
                foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active)) {
                    using (device) {
                        var choice = new DeviceChoice(device.ID, device.FriendlyName);
                        box.Items.Add(choice);
                        if (device.ID == selected) box.SelectedItem = choice;
                    }
                }
            } catch (Exception ex) { AppDiagnostics.Record(ex); }
        }

        /// <summary>
        /// Leaving the hotkeys section cancels recording. Exactly one panel is shown and its tab
        /// highlighted; a name matching no section collapses them all. The search is cleared, and
        /// the view scrolls back to the top.
        /// </summary>
        public void ShowSection(string section) {
            if (section != "hotkeys" && recordingInput != null) EndShortcutRecording();
            foreach (var (name, panel, tab) in new[] {
                ("audio", AudioSection, AudioTab), ("hotkeys", HotkeySection, HotkeyTab),
                ("notifications", NotificationsSection, NotificationsTab), ("sounds", SoundsSection, SoundsTab),
                ("app", AppSection, AppTab)})
            {
                var wasVisible = panel.IsVisible;
                panel.Visibility = section == name ? Visibility.Visible : Visibility.Collapsed;
                tab.Background = section == name ? (Brush)FindResource("Accent.Selected") : Brushes.Transparent;
                // The reveal runs only for a panel that was hidden, while the window is visible
                // and motion is not suppressed.
                if (section == name && !wasVisible && IsVisible && !suppressSectionMotion) UiMotion.Reveal(panel, 160);
            }
            SettingsSearch.Clear();
            SearchFeedback.Visibility = Visibility.Collapsed;
            // Leaving audio stops the test and the meter; entering audio during a call restarts
            // the meter for the live level.
            if (section != "audio") StopTest(); else if (inCall) meter.Start();
            if (section != "sounds") previewSounds.Stop();
            SettingsScroll.ScrollToTop();
        }

        private void Audio_Click(object sender, RoutedEventArgs e) => ShowSection("audio");
        private void Hotkeys_Click(object sender, RoutedEventArgs e) => ShowSection("hotkeys");
        private void App_Click(object sender, RoutedEventArgs e) => ShowSection("app");
        /// <summary>
        /// The sender's Tag must hold one of the section names used by ShowSection.
        /// </summary>
        private void ExtraSection_Click(object sender, RoutedEventArgs e) => ShowSection((string)((FrameworkElement)sender).Tag);
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
        private void RecordShortcut_Click(object sender, RoutedEventArgs e) => BeginShortcutRecording(ShortcutInput);
        private void RecordPushShortcut_Click(object sender, RoutedEventArgs e) => BeginShortcutRecording(PushShortcutInput);

        /// <summary>
        /// Changes only the draft value; it is stored only on save. EndShortcutRecording refreshes
        /// the shown text even when no recording is active.
        /// </summary>
        private void ResetShortcut_Click(object sender, RoutedEventArgs e) {
            shortcut = Keys.Control | Keys.Shift | Keys.M;
            EndShortcutRecording();
        }

        private void RefreshShortcutInputs() {
            ShortcutInput.Text = MicrophoneShortcut.Describe(shortcut, UiText.Translate);
            PushShortcutInput.Text = MicrophoneShortcut.Describe(pushShortcut, UiText.Translate);
        }

        /// <summary>
        /// The prompt text stays until EndShortcutRecording rewrites both boxes from the shortcut
        /// fields.
        /// </summary>
        private void BeginShortcutRecording(TextBox input) {
            recordingInput = input;
            ShortcutRecordingChanged?.Invoke(true);
            input.Focus();
            input.Text = UiText.Translate("Ожидание ввода…");
        }

        /// <summary>
        /// Mouse capture is released only when a button press set it on the recording box. Both
        /// boxes are always redrawn, but the notification fires only if recording was active.
        /// </summary>
        private void EndShortcutRecording() {
            bool wasRecording = recordingInput != null;
            if (recordingMouseButton != null && Mouse.Captured == recordingInput) Mouse.Capture(null);
            recordingMouseButton = null;
            recordingInput = null;
            RefreshShortcutInputs();
            if (wasRecording) ShortcutRecordingChanged?.Invoke(false);
        }

        /// <summary>
        /// Reads the live modifier state, so holding Ctrl and Alt while pressing X gives X with
        /// Control and Alt. Only Control, Shift and Alt are added.
        /// </summary>
        private static Keys WithModifiers(Keys key) {
            var modifiers = Keyboard.Modifiers;
            if (modifiers.HasFlag(ModifierKeys.Control)) key |= Keys.Control;
            if (modifiers.HasFlag(ModifierKeys.Shift)) key |= Keys.Shift;
            if (modifiers.HasFlag(ModifierKeys.Alt)) key |= Keys.Alt;
            return key;
        }

        /// <summary>
        /// A combination that fails its check is ignored and recording continues, waiting for the
        /// next input. The push shortcut uses the push-to-talk check and the mute shortcut the
        /// microphone check. UpdateAudioOptions refreshes the mode hint, which names the push
        /// shortcut.
        /// </summary>
        private void CaptureShortcut(Keys combination) {
            if (recordingInput == PushShortcutInput) {
                if (!PushToTalk.Valid(combination)) return;
                pushShortcut = combination;
            } else {
                if (!Rentaro.Desktop.MicrophoneShortcut.Valid(combination)) return;
                shortcut = combination;
            }
            EndShortcutRecording();
            UpdateAudioOptions();
        }

        /// <summary>
        /// Alt combinations arrive as Key.System with the real key in SystemKey. Escape cancels,
        /// keys are ignored while a mouse button is held, and Backspace clears only the mute
        /// shortcut. Other keys become virtual-key codes, which Keys uses directly, so Ctrl+K gives
        /// K with Control.
        /// </summary>
        private void RecordKey(KeyEventArgs e) {
            e.Handled = true;
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Escape) { EndShortcutRecording(); return; }
            if (recordingMouseButton != null) return;
            if (key == Key.Back && recordingInput == ShortcutInput) {
                shortcut = Keys.None;
                EndShortcutRecording();
                return;
            }
            CaptureShortcut(WithModifiers((Keys)KeyInterop.VirtualKeyFromKey(key)));
        }

        /// <summary>
        /// Marked handled so the press does not also act on the control beneath. A second button
        /// while one is held is ignored. Modifiers are read at press time, so Shift with XButton1
        /// gives XButton1 with Shift. Capture keeps the release coming to this window even outside
        /// it.
        /// </summary>
        private void RecordMouseDown(object sender, MouseButtonEventArgs e) {
            if (recordingInput == null) return;
            e.Handled = true;
            if (recordingMouseButton != null) return;
            var button = e.ChangedButton switch {
                MouseButton.Left => Keys.LButton,
                MouseButton.Right => Keys.RButton,
                MouseButton.Middle => Keys.MButton,
                MouseButton.XButton1 => Keys.XButton1,
                MouseButton.XButton2 => Keys.XButton2,
                _ => Keys.None
            };
            if (button == Keys.None) return;
            recordingMouseButton = e.ChangedButton;
            pendingMouseShortcut = WithModifiers(button);
            Mouse.Capture(recordingInput);
        }

        /// <summary>
        /// Only the release of the held button commits. Capture and the held button are cleared
        /// before CaptureShortcut, so a rejected combination leaves recording open.
        /// </summary>
        private void RecordMouseUp(object sender, MouseButtonEventArgs e) {
            if (recordingMouseButton != e.ChangedButton) return;
            e.Handled = true;
            // The button is released first, so a rejected one leaves recording ready for the next input.
            if (Mouse.Captured == recordingInput) Mouse.Capture(null);
            recordingMouseButton = null;
            CaptureShortcut(pendingMouseShortcut);
        }

        /// <summary>
        /// Gain becomes a fraction, so 150 gives 1.5. A missing selection of -1 is treated as mode
        /// 0. The noise mode string is "standard" whenever the picker is not on the enhanced entry,
        /// including off.
        /// </summary>
        private MicrophoneOptions DraftAudio() => new((float)InputGain.Value / 100, (VoiceInputMode)Math.Max(0, InputMode.SelectedIndex), (float)ActivationThreshold.Value, noiseMode.SelectedIndex > 0, noiseMode.SelectedIndex == 2 ? "deepfilter" : "standard");

        private void AudioOption_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdateAudioOptions();
        private void AudioMode_Changed(object sender, SelectionChangedEventArgs e) => UpdateAudioOptions();
        private void AudioOption_Click(object sender, RoutedEventArgs e) => UpdateAudioOptions();

        /// <summary>
        /// Ignored until initialized. The threshold panel is shown only for the voice-activation
        /// index, and a running test monitor gets the draft options at once, so the test reflects
        /// edits before they are saved.
        /// </summary>
        private void UpdateAudioOptions() {
            if (!initialized) return;
            ThresholdPanel.Visibility = InputMode.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            ModeHint.Text = InputMode.SelectedIndex switch {
                1 => UiText.Translate("Голос передаётся, пока удерживается ") + MicrophoneShortcut.Describe(pushShortcut, UiText.Translate) + UiText.Translate(". Назначение — в горячих клавишах."),
                2 => UiText.Translate("Микрофон включается, когда голос громче выбранного порога."),
                _ => UiText.Translate("Микрофон передаёт звук, пока вы не выключите его кнопкой.")
            };
            if (monitor != null) {
                monitor.Options = DraftAudio();
                monitor.Listen = ListenTest.IsChecked == true;
            }
        }

        /// <summary>
        /// Builds the control name from the sound name, so it needs a non-empty name that matches
        /// an element defined in the window.
        /// </summary>
        private CheckBox SoundCheck(string name) {
            char first = char.ToUpperInvariant(name[0]);
            return (CheckBox)FindName(first + name[1..] + "SoundEnabled");
        }
        private Slider SoundSlider(string name) {
            char first = char.ToUpperInvariant(name[0]);
            return (Slider)FindName(first + name[1..] + "SoundVolume");
        }

        /// <summary>
        /// The sender's Tag holds the sound name. The preview uses the slider volume even when that
        /// sound is switched off.
        /// </summary>
        private void PreviewSound_Click(object sender, RoutedEventArgs e) {
            string name = (string)((FrameworkElement)sender).Tag;
            previewSounds.Preview(name, (float)SoundSlider(name).Value / 100);
        }

        /// <summary>
        /// Returns null when no presence field changed from its baseline. The base is the server
        /// presence or one built from local settings with no expiry and no skip. Schedule edits
        /// replace the schedule fields and reset SkipUntil. Turning do-not-disturb on gives "dnd"
        /// with Until 0; turning it off from "dnd" gives "online" with Until 0 and a SkipUntil from
        /// PresencePolicy.
        /// </summary>
        private PresenceInput DraftPresence() {
            bool draftDnd = DndEnabled.IsChecked == true;
            bool draftSchedule = DndSchedule.IsChecked == true;
            bool manualChanged = draftDnd != initialDnd;
            bool scheduleChanged = draftSchedule != initialSchedule ||
                QuietFrom.Text != initialQuietStart || QuietTo.Text != initialQuietEnd;
            if (!manualChanged && !scheduleChanged) return null;

            var current = settings.ServerPresence ?? new PresenceInput(
                settings.DoNotDisturb ? "dnd" : "online",
                0,
                settings.QuietSchedule,
                settings.QuietStart,
                settings.QuietEnd,
                PresenceTimeZones.CanonicalId(TimeZoneInfo.Local.Id),
                0);
            var next = current;
            if (scheduleChanged) next = next with {
                Schedule = draftSchedule,
                QuietStart = QuietFrom.Text,
                QuietEnd = QuietTo.Text,
                TimeZone = PresenceTimeZones.CanonicalId(TimeZoneInfo.Local.Id),
                SkipUntil = 0
            };
            if (manualChanged) {
                next = next with {
                    Mode = draftDnd ? "dnd" : current.Mode == "dnd" ? "online" : current.Mode,
                    Until = draftDnd || current.Mode == "dnd" ? 0 : current.Until
                };
                if (!draftDnd && current.Mode == "dnd")
                    next = next with { SkipUntil = PresencePolicy.SkipCurrentSchedule(next, DateTimeOffset.UtcNow) };
            }
            // Record equality compares every member, so a draft that produces the same values as
            // the current presence sends nothing.
            return next == current ? null : next;
        }

        private async void Save_Click(object sender, RoutedEventArgs e) {
            await SaveChanges();
        }

        /// <summary>
        /// The checks run in order: push shortcut, quiet times, mute shortcut, language restart
        /// confirmation, presence upload, then local save. Any failure returns early and leaves the
        /// window open with the draft. The finally block always clears saving. On success the
        /// baseline is updated and the window closes.
        /// </summary>
        private async Task SaveChanges() {
            if (saving || !SessionActive) return;
            saving = true;
            ClearValidation();
            RefreshDraftState();
            try {
                // Rejects a mouse push shortcut whose button matches the mute shortcut's key when
                // the mute flags contain all the push flags. For example, push XButton1 with mute
                // Ctrl+XButton1 is rejected, because pressing the mute combination also holds
                // every part of the push one.
                bool holdMouseBinding = MicrophoneShortcut.IsMouseButton(pushShortcut) &&
                    (pushShortcut & Keys.KeyCode) == (shortcut & Keys.KeyCode) && (shortcut & pushShortcut) == pushShortcut;
                if (!PushToTalk.Valid(pushShortcut) || pushShortcut == shortcut || holdMouseBinding) {
                    ValidationError(PushShortcutInput, "hotkeys", UiText.Translate("Для передачи голоса выберите другое сочетание."));
                    return;
                }
                // The same comparison DraftPresence makes; invalid quiet times are accepted when
                // no presence field was touched.
                bool presenceDraftChanged = (DndEnabled.IsChecked == true) != initialDnd || (DndSchedule.IsChecked == true) != initialSchedule ||
                    QuietFrom.Text != initialQuietStart || QuietTo.Text != initialQuietEnd;
                if (presenceDraftChanged && (!NotificationPolicy.ValidTime(QuietFrom.Text) || !NotificationPolicy.ValidTime(QuietTo.Text))) {
                    // Flags the start field when it is invalid, otherwise the end field.
                    ValidationError(!NotificationPolicy.ValidTime(QuietFrom.Text) ? QuietFrom : QuietTo,
                        "notifications", UiText.Translate("Укажите время в формате ЧЧ:ММ, например 22:00."));
                    return;
                }
                if (ValidateShortcut != null && !ValidateShortcut(shortcut)) {
                    ValidationError(ShortcutInput, "hotkeys", UiText.Translate("Это сочетание занято. Выберите другое."));
                    return;
                }
                // A missing selection or Tag falls back to "ru".
                string selectedLanguage = (interfaceLanguage.SelectedItem as ComboBoxItem)?.Tag as string ?? "ru";
                // In preview a language change never counts.
                bool languageChanged = !preview && selectedLanguage != settings.InterfaceLanguage;
                // Asks only during a call; declining returns before anything is saved.
                if (languageChanged && inCall && !ThemedDialog.Confirm(this,
                    UiText.Translate("Перезапустить Rentaro?"),
                    UiText.Translate("Для смены языка приложение перезапустится, и текущий звонок завершится."),
                    UiText.Translate("Перезапустить"), UiText.Translate("Отмена"))) return;
                var nextPresence = DraftPresence();
                // Root input is disabled while the upload is awaited. A failure shows the message
                // in the notifications section and returns before any local setting is written. An
                // ended session stops here without touching settings.
                if (nextPresence != null && SavePresenceRequested != null) {
                    presenceSaving = true;
                    SettingsRoot.IsEnabled = false;
                    try {
                        await SavePresenceRequested(nextPresence);
                        if (!SessionActive) return;
                        settings.ServerPresence = nextPresence;
                    } catch (Exception ex) {
                        ErrorText.Text = UiText.Translate("Не удалось сохранить статус и расписание. ") + AppDiagnostics.UserMessage(ex);
                        ShowSection("notifications");
                        return;
                    } finally {
                        presenceSaving = false;
                        SettingsRoot.IsEnabled = true;
                    }
                }
                if (!SessionActive) return;

                // Preview writes nothing back but still resets the baseline and closes like a real
                // save.
                if (!preview) {
                    settings.MuteShortcut = shortcut;
                    settings.PushToTalkShortcut = pushShortcut;
                    settings.Microphone = ((DeviceChoice)Microphone.SelectedItem).Id;
                    settings.Speakers = ((DeviceChoice)Speakers.SelectedItem).Id;
                    settings.Volume = (float)OutputVolume.Value / 100;
                    var audio = DraftAudio();
                    settings.MicrophoneGain = audio.Gain;
                    settings.VoiceMode = audio.Mode;
                    settings.ActivationThresholdDb = audio.ThresholdDb;
                    settings.NoiseSuppression = audio.NoiseSuppression;
                    settings.NoiseSuppressionMode = audio.NoiseSuppressionMode;
                    settings.StartMuted = StartMuted.IsChecked == true;
                    settings.NotifyFriendsOnline = FriendsOnlineEnabled.IsChecked == true;
                    settings.NotifyMessages = MessagesEnabled.IsChecked == true;
                    settings.NotifyIncomingCalls = IncomingEnabled.IsChecked == true;
                    settings.NotifyMissedCalls = MissedEnabled.IsChecked == true;
                    settings.HideNotificationText = HidePreview.IsChecked == true;
                    settings.SilenceOpenChat = SilenceCurrent.IsChecked == true;
                    settings.DoNotDisturb = DndEnabled.IsChecked == true;
                    settings.QuietSchedule = DndSchedule.IsChecked == true;
                    settings.QuietStart = QuietFrom.Text;
                    settings.QuietEnd = QuietTo.Text;
                    settings.CallSounds = CallSoundsEnabled.IsChecked == true;
                    foreach (var name in SoundNames)
                        settings.Sounds[name] = new SoundPreference(SoundCheck(name).IsChecked == true, (float)SoundSlider(name).Value / 100);
                    settings.InterfaceLanguage = selectedLanguage;
                    settings.InterfaceDensity = interfaceDensity.SelectedIndex == 1 ? "comfortable" : "compact";
                    settings.ChatFontSize = chatFontSize.Value;
                    settings.ReduceMotion = reduceMotion.IsChecked == true;
                    settings.DetectRunningGames = DetectGames.IsChecked == true;
                    settings.ShareGameActivity = ShareGame.IsChecked == true;
                    // Autostart is changed only when the value differs from the stored one.
                    if (settings.Autostart != (Autostart.IsChecked == true)) settings.SetAutostart(Autostart.IsChecked == true);
                    settings.Save();
                    // Set only here, after a successful local save.
                    LanguageChanged = languageChanged;
                    AppearanceChanged?.Invoke();
                }
                // The new baseline makes HasPendingChanges false, and closeApproved lets this
                // Close skip the prompt.
                originalValues = draftControls.Select(ControlValue).ToArray();
                originalShortcut = shortcut;
                originalPushShortcut = pushShortcut;
                closeApproved = true;
                Close();
            } catch (Exception ex) {
                // Any other failure shows its message; the draft stays in place and saving is
                // cleared in finally.
                ErrorText.Text = AppDiagnostics.UserMessage(ex);
            } finally {
                saving = false;
                RefreshDraftState();
            }
        }

        /// <summary>
        /// Draws a 24×16 badge for a language tag. "uk" gets two 8-high stripes and "ru" three
        /// stripes of 16/3 each. Any other tag gets a filled background with diagonal and straight
        /// crosses, each stroked wide and then narrower on top.
        /// </summary>
        internal static FrameworkElement LanguageFlag(string language) {
            var canvas = new Canvas { Width = 24, Height = 16, Margin = new Thickness(0, 0, 9, 0), ClipToBounds = true, VerticalAlignment = VerticalAlignment.Center };
            void add(double top, double height, string color) {
                var stripe = new System.Windows.Shapes.Rectangle { Width = 24, Height = height, Fill = (Brush)new BrushConverter().ConvertFromString(color) };
                Canvas.SetTop(stripe, top);
                canvas.Children.Add(stripe);
            }
            if (language == "uk") { add(0, 8, "#0057B7"); add(8, 8, "#FFD700"); }
            else if (language == "ru") { add(0, 5.333333333333333, "#FFFFFF"); add(5.333333333333333, 5.333333333333333, "#0039A6"); add(10.666666666666666, 5.333333333333333, "#D52B1E"); }
            else {
                add(0, 16, "#012169");
                foreach (var (data, color, width) in new[] {
                    ("M0,0 L24,16 M24,0 L0,16", "#FFFFFF", 3.5), ("M0,0 L24,16 M24,0 L0,16", "#C8102E", 1.3),
                    ("M12,0 L12,16 M0,8 L24,8", "#FFFFFF", 5.0), ("M12,0 L12,16 M0,8 L24,8", "#C8102E", 2.7)
                }) canvas.Children.Add(new System.Windows.Shapes.Path {
                    Data = Geometry.Parse(data),
                    Stroke = (Brush)new BrushConverter().ConvertFromString(color),
                    StrokeThickness = width
                });
            }
            return canvas;
        }

        /// <summary>
        /// Does nothing when the session has ended or nobody handles the event.
        /// </summary>
        private async void Rename_Click(object sender, RoutedEventArgs e) {
            if (SessionActive && RenameRequested != null) await RenameRequested();
        }

        /// <summary>
        /// With unsaved changes the user is asked first: "continue" aborts, "save" proceeds only if
        /// SaveChanges closed the window, and "discard" closes without saving. The logout handler
        /// is awaited after the window has closed.
        /// </summary>
        private async void Logout_Click(object sender, RoutedEventArgs e) {
            if (!SessionActive || saving) return;
            if (HasPendingChanges) {
                var choice = AskSaveChanges();
                if (!SessionActive || choice == "continue") return;
                if (choice == "save") {
                    await SaveChanges();
                    if (!closeApproved) return;
                } else {
                    closeApproved = true;
                    Close();
                }
            } else {
                closeApproved = true;
                Close();
            }
            if (LogoutRequested != null) await LogoutRequested();
        }

        /// <summary>
        /// Toggles the test: a second click stops it. Preview never opens devices. The monitor is
        /// kept in a local so an error from an earlier, already replaced monitor is ignored. Errors
        /// are handled on the dispatcher, and a failure while opening resets the UI through
        /// StopTest.
        /// </summary>
        private void TestMic_Click(object sender, RoutedEventArgs e) {
            if (preview) {
                TestHint.Text = UiText.Translate("Предпросмотр: микрофон не включён.");
                return;
            }
            if (monitor != null) { StopTest(); return; }
            try {
                monitor = new MicrophoneMonitor(DraftAudio(),
                    ((DeviceChoice)Microphone.SelectedItem).Id,
                    ((DeviceChoice)Speakers.SelectedItem).Id);
                var testing = monitor;
                monitor.Error += ex => Dispatcher.BeginInvoke(() => {
                    if (monitor != testing) return;
                    StopTest();
                    TestHint.Text = UiText.Translate("Проверка остановлена: проверьте подключение устройств.");
                    AppDiagnostics.Record(ex);
                });
                monitor.Listen = ListenTest.IsChecked == true;
                monitor.Start();
                meter.Start();
                ListenTest.IsEnabled = true;
                TestMic.Content = UiText.Translate("Остановить");
                TestHint.Text = UiText.Translate("Проверка работает локально. В режиме удержания клавиша здесь не требуется.");
            } catch (Exception ex) {
                StopTest();
                TestHint.Text = UiText.Translate("Не удалось открыть устройства. Проверьте доступ и подключение.");
                AppDiagnostics.Record(ex);
            }
        }

        /// <summary>
        /// Clears the field before disposing, so a late error from the old monitor fails the
        /// identity check in its handler. It also works when no test runs: disposal is skipped, and
        /// the meter and test controls are reset anyway.
        /// </summary>
        private void StopTest() {
            meter.Stop();
            var current = monitor;
            monitor = null;
            current?.Dispose();
            MicLevel.Width = 0;
            MeterText.Text = UiText.Translate("— дБ");
            ListenTest.IsEnabled = false;
            ListenTest.IsChecked = false;
            TestMic.Content = UiText.Translate("Проверить");
            UpdateAudioFeedback();
        }
    }
}
