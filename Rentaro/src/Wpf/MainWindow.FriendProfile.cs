/*
 * Shows a user's profile card as a modal dialog. It fetches the profile through an
 * AccountSessionApi bound to the window's lifetime token, or builds a sample profile in preview.
 * It then wires the card's chat, call, note and block actions to a ProfileCardContext. The context
 * holds the profile, a PersonItem made from it and a detached Button whose DataContext is that
 * person. That button lets MainWindow's friend click handlers run with it as sender. The session
 * is disposed when the dialog closes or the request fails.
 */
namespace Rentaro.Wpf
{
	public partial class MainWindow
	{
		private sealed class UserProfileRequest
		{
			public MainWindow mainWindow;
			public System.Guid userId;
			public string username;
			public System.Func<Rentaro.Core.Person, bool> userFilter;

			internal async System.Threading.Tasks.Task ShowAsync()
			{
				MainWindow.ProfileCardContext context = new MainWindow.ProfileCardContext();
				context.request = this;
				// The session lives for this one card; it is disposed in the outer finally whether
				// the request succeeds, fails or is cancelled.
				context.account = new AccountSessionApi(this.mainWindow.api, this.mainWindow.lifetime.Token);
				try
				{
					Rentaro.Core.UserProfile result;
					// Preview builds the profile locally with fixed sample text. It flags whether
					// it is the signed-in user and whether the id is in the loaded friends list.
					if (this.mainWindow.preview)
					{
						System.Guid id = this.userId;
						string name = this.username;
						bool needsOnboarding = false;
						Rentaro.Core.ProfileInput input = new Rentaro.Core.ProfileInput("", "Всегда рад хорошей компании.", "unspecified", "#5865F2", "friends", "friends", true, true, true, null, null, false);
						Rentaro.Core.StateView state = this.mainWindow.state;
						bool me;
						if (state == null)
						{
							me = false;
						}
						else
						{
							me = (state.Me.Id == this.userId);
						}
						Rentaro.Core.StateView friendsState = this.mainWindow.state;
						bool friend;
						if (friendsState == null)
						{
							friend = false;
						}
						else
						{
							Rentaro.Core.Person[] friends = friendsState.Friends;
							System.Func<Rentaro.Core.Person, bool> predicate;
							if ((predicate = this.userFilter) == null)
							{
								// The IsUser delegate is created once and cached in userFilter for
								// later calls.
								predicate = (this.userFilter = new System.Func<Rentaro.Core.Person, bool>(this.IsUser));
							}
							friend = System.Linq.Enumerable.Any<Rentaro.Core.Person>(friends, predicate);
						}
						result = new Rentaro.Core.UserProfile(id, name, needsOnboarding, input, null, null, me, friend, null, true, null);
					}
					else
					{
						// Fetches the profile from api/profiles/{user id}.
						result = await context.account.Get<Rentaro.Core.UserProfile>("api/profiles/" + this.userId.ToString());
					}
					context.profile = result;
					System.Guid profileId = context.profile.Id;
					string profileName = context.profile.Username;
					Rentaro.Core.StateView onlineState = this.mainWindow.state;
					bool online;
					if (onlineState == null)
					{
						online = false;
					}
					else
					{
						// Online is true only when the user is in the friends list and that entry
						// is online, so a non-friend always shows as offline.
						online = System.Linq.Enumerable.Any<Rentaro.Core.Person>(onlineState.Friends, new System.Func<Rentaro.Core.Person, bool>(context.IsOnlineFriend));
					}
					context.person = new PersonItem(new Rentaro.Core.Person(profileId, profileName, online, context.profile.AvatarUrl, "online", null, null), "");
					System.Windows.Controls.Button button = new System.Windows.Controls.Button();
					button.DataContext = context.person;
					context.button = button;
					System.Windows.Window window = ProfileCard.Create(this.mainWindow, context.profile, new System.Action(context.OpenChat), new System.Action(context.StartCall), new System.Action(context.EditNote), new System.Action(context.Block));
					// The shade is lifted in finally, so it is removed even if the dialog throws.
					this.mainWindow.SetShade(true);
					try
					{
						window.ShowDialog();
					}
					finally
					{
						this.mainWindow.SetShade(false);
					}
				}
				catch (System.OperationCanceledException) when (!context.account.IsCurrent)
				{
				}
				finally
				{
					if (context.account != null)
					{
						context.account.Dispose();
					}
				}
			}

			internal bool IsUser(Rentaro.Core.Person f)
			{
				return f.Id == this.userId;
			}
		}

		private sealed class ProfileCardContext
		{
			public AccountSessionApi account;
			public Rentaro.Core.UserProfile profile;
			public System.Windows.Controls.Button button;
			public PersonItem person;
			public MainWindow.UserProfileRequest request;
			public System.Func<System.Threading.Tasks.Task> blockAction;

			internal bool IsOnlineFriend(Rentaro.Core.Person f)
			{
				return f.Id == this.profile.Id && f.Online;
			}

			internal void OpenChat()
			{
				// Runs only in preview or while the session that loaded the card is still current,
				// so a stale card does nothing.
				if (this.request.mainWindow.preview || this.account.IsCurrent)
				{
					this.request.mainWindow.FriendChat_Click(this.button, new System.Windows.RoutedEventArgs());
				}
			}

			internal void StartCall()
			{
				if (this.request.mainWindow.preview || this.account.IsCurrent)
				{
					this.request.mainWindow.FriendCall_Click(this.button, new System.Windows.RoutedEventArgs());
				}
			}

			/// <summary>
			/// As async void, any exception from the note edit is raised on the UI thread's context
			/// rather than returned to the card.
			/// </summary>
			internal async void EditNote()
			{
				if (this.request.mainWindow.preview || this.account.IsCurrent)
				{
					await this.request.mainWindow.EditFriendNote(this.person);
				}
			}

			internal async void Block()
			{
				MainWindow mainWindow = this.request.mainWindow;
				System.Func<System.Threading.Tasks.Task> func;
				if ((func = this.blockAction) == null)
				{
					// BlockAsync is wrapped in a delegate once and cached in blockAction.
					func = (this.blockAction = new System.Func<System.Threading.Tasks.Task>(this.BlockAsync));
				}
				await mainWindow.Run(func);
			}

			internal async System.Threading.Tasks.Task BlockAsync()
			{
				// Declining the confirmation returns before any request is made.
				if (!ThemedDialog.Confirm(this.request.mainWindow, UiText.Translate("Заблокировать @") + this.person.Name + "?", UiText.Translate("Он не сможет отправлять вам заявки и звонить."), UiText.Translate("Заблокировать"), UiText.Translate("Отмена")))
				{
					return;
				}
				if (!this.request.mainWindow.preview)
				{
					// Sends a null body to api/profiles/blocks/{person id}; in preview only the
					// confirmation is shown.
					await this.account.Send("api/profiles/blocks/" + this.person.Id.ToString(), null, false);
				}
			}
		}
	}
}
