/*
 * Holds small helper objects for MainWindow, each carrying captured values in public fields. One
 * tests notification preferences by chat id. Another rechecks, after an asynchronous gap, that an
 * incoming-call acceptance still applies to the same session, token, user and unjoined call. The
 * dialog capture finds open dialogs by their localized title, writes PNG screenshots of them into
 * a directory and closes them with a false result.
 */
namespace Rentaro.Wpf
{
	public partial class MainWindow
	{
		private sealed class ChatPreferenceMatch
		{
			public System.Guid id;

			/// <summary>
			/// True when the preference's ChatId equals the captured id, for use as a lookup
			/// predicate.
			/// </summary>
			internal bool IsForChat(Rentaro.Core.ChatNotificationPreference p)
			{
				return p.ChatId == this.id;
			}
		}

		private sealed class AcceptanceReview
		{
			public System.Threading.CancellationToken ct;
			public MainWindow window;
			public CallSession operation;
			public string token;
			public System.Guid actor;
			public Rentaro.Core.CallView call;

			/// <summary>
			/// Fails fast in a fixed order: cancellation, window disposed, exiting or updating, a
			/// different incomingSession instance, or a changed API token. Then the signed-in user
			/// must still be the captured actor. There must be a call that is not yet joined. Only
			/// then are the call ids compared.
			/// </summary>
			internal bool StillCurrent()
			{
				// The token test uses string equality, so a null captured token matches only a
				// null current token.
				if (this.ct.IsCancellationRequested || this.window.disposed || this.window.exiting || this.window.updating || this.window.incomingSession != this.operation || !(this.window.api.Token == this.token))
				{
					return false;
				}
				Rentaro.Core.StateView current = this.window.state;
				bool sameActor;
				// With no state loaded there is no user to compare, so the acceptance is treated
				// as stale.
				if (current == null)
				{
					sameActor = false;
				}
				else
				{
					sameActor = (current.Me.Id == this.actor);
				}
				if (!sameActor)
				{
					return false;
				}
				Rentaro.Core.CallView call = this.window.state.Call;
				if (call == null || call.Joined)
				{
					return false;
				}
				return call.Id == this.call.Id;
			}

			/// <summary>
			/// Compares a chat summary's id with the call id, so the chat belonging to a call is
			/// found by the call's own Guid.
			/// </summary>
			internal bool IsCallChat(Rentaro.Core.ChatSummary c)
			{
				return c.Id == this.call.Id;
			}
		}

		private sealed class DialogCapture
		{
			/// <summary>
			/// Folder for the PNG files; File.Create overwrites a file of the same name.
			/// </summary>
			public string directory;

			internal void CaptureInvite()
			{
				// Single throws unless exactly one open window has the dialog's title in the
				// interface language, so the match breaks if the dialog title text changes.
				System.Windows.Window window = System.Linq.Enumerable.Single<System.Windows.Window>(System.Linq.Enumerable.Cast<System.Windows.Window>(System.Windows.Application.Current.Windows), (System.Windows.Window w) => w.Title == Text("Пригласить в разговор", "Запросити до розмови", "Invite to the call"));
				MainWindow.Capture(window, System.IO.Path.Combine(this.directory, "Rentaro-WPF-invite.png"));
				// Setting DialogResult to false ends the modal dialog once its screenshot is
				// saved.
				window.DialogResult = new bool?(false);
			}

			internal void CaptureNotifications()
			{
				System.Windows.Window window = System.Linq.Enumerable.Single<System.Windows.Window>(System.Linq.Enumerable.Cast<System.Windows.Window>(System.Windows.Application.Current.Windows), (System.Windows.Window w) => w.Title == Text("Уведомления чата", "Сповіщення чату", "Chat notifications"));
				MainWindow.Capture(window, System.IO.Path.Combine(this.directory, "Rentaro-WPF-chat-notifications.png"));
				// This assumes the dialog content is a panel holding exactly one ComboBox. Any
				// other layout throws.
				System.Windows.Controls.ComboBox comboBox = System.Linq.Enumerable.Single<System.Windows.Controls.ComboBox>(System.Linq.Enumerable.OfType<System.Windows.Controls.ComboBox>(((System.Windows.Controls.Panel)window.Content).Children));
				// The empty Invoke at ApplicationIdle blocks until the dispatcher has run
				// higher-priority work such as layout and rendering, so the opened popup exists
				// and has a size before it is captured.
				comboBox.IsDropDownOpen = true;
				window.Dispatcher.Invoke(delegate
				{
				}, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
				// PART_Popup is the ComboBox template's popup. Its content lives in a separate
				// popup window, so it is rendered on its own rather than appearing in the dialog
				// screenshot.
				System.Windows.Controls.Primitives.Popup popup = (System.Windows.Controls.Primitives.Popup)comboBox.Template.FindName("PART_Popup", comboBox);
				System.Windows.FrameworkElement popupContent = (System.Windows.FrameworkElement)popup.Child;
				popupContent.UpdateLayout();
				// Size is truncated to whole pixels at 96 DPI, so a width of 180.6 renders as 180.
				System.Windows.Media.Imaging.RenderTargetBitmap renderTargetBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)popupContent.ActualWidth, (int)popupContent.ActualHeight, 96.0, 96.0, System.Windows.Media.PixelFormats.Pbgra32);
				renderTargetBitmap.Render(popupContent);
				System.Windows.Media.Imaging.PngBitmapEncoder pngBitmapEncoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
				pngBitmapEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderTargetBitmap));
				using (System.IO.FileStream fileStream = System.IO.File.Create(System.IO.Path.Combine(this.directory, "Rentaro-WPF-notification-options.png")))
				{
					pngBitmapEncoder.Save(fileStream);
				}
				// The dropdown is closed before the dialog so the popup does not outlive its owner
				// window.
				comboBox.IsDropDownOpen = false;
				window.DialogResult = new bool?(false);
			}
		}
	}
}
