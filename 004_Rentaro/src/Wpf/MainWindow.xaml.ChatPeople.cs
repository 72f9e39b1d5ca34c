namespace Rentaro.Wpf
{
	public partial class MainWindow
	{
		private sealed partial class ff
		{
			[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
			internal struct wn : System.Runtime.CompilerServices.IAsyncStateMachine
			{
				/// <summary>
				/// Resume point: -1 while running, 0 while waiting on the note save, 1 while
				/// waiting on the state reload, -2 when finished.
				/// </summary>
				public int emp;
				public System.Runtime.CompilerServices.AsyncTaskMethodBuilder emq;
				public MainWindow.ff emr;
				private System.Runtime.CompilerServices.TaskAwaiter pendingSend;
				private System.Runtime.CompilerServices.TaskAwaiter<Rentaro.Core.StateView> pendingState;
				void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
				{
					int a = this.emp;
					MainWindow.ff b = this.emr;
					try
					{
						System.Runtime.CompilerServices.TaskAwaiter<Rentaro.Core.StateView> stateAwaiter;
						if (a != 1)
						{
							System.Runtime.CompilerServices.TaskAwaiter sendAwaiter;
							if (a != 0)
							{
								b.blv.SetShade(true);
								string c;
								try
								{
									MainWindow mainWindow = b.blv;
									string name = b.person.Name;
									Rentaro.Core.StateView state = b.blv.state;
									string text;
									if (state == null)
									{
										text = null;
									}
									else
									{
										Rentaro.Core.PrivatePreferences preferences = state.Preferences;
										if (preferences == null)
										{
											text = null;
										}
										else
										{
											Rentaro.Core.FriendNote[] notes = preferences.Notes;
											System.Func<Rentaro.Core.FriendNote, bool> func;
											if ((func = b.blx) == null)
											{
												// The predicate is cached on the closure so later
												// runs reuse one delegate.
												func = (b.blx = ((Rentaro.Core.FriendNote n) => n.FriendId == b.person.Id));
											}
											text = System.Linq.Enumerable.FirstOrDefault<Rentaro.Core.FriendNote>(notes, func)?.Text;
										}
									}
									// A friend with no note, or a window with no state or
									// preferences, opens the dialog with empty text.
									string text2 = text ?? "";
									c = ThemedDialog.FriendNote(mainWindow, name, text2);
								}
								finally
								{
									// On this path a is -1, so the shade is always lifted, even if
									// the dialog throws.
									if (a < 0)
									{
										b.blv.SetShade(false);
									}
								}
								// Null means the dialog was cancelled. In preview nothing is sent.
								// Both cases finish without calling the server.
								if (c == null || b.blv.preview)
								{
									this.emp = -2;
									this.emq.SetResult();
									return;
								}
								// For example, friend id X gives "api/friends/X/note".
								sendAwaiter = b.blv.api.Send(string.Concat(new string[]
								{
									"api/friends/",
									b.person.Id.ToString(),
									"/",
									"note"
								}), new Rentaro.Core.NoteInput(c), false, default(System.Threading.CancellationToken)).GetAwaiter();
								if (!sendAwaiter.IsCompleted)
								{
									int num = 0;
									a = num;
									this.emp = num;
									this.pendingSend = sendAwaiter;
									this.emq.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, MainWindow.ff.wn>(ref sendAwaiter, ref this);
									return;
								}
							}
							else
							{
								sendAwaiter = this.pendingSend;
								this.pendingSend = default(System.Runtime.CompilerServices.TaskAwaiter);
								int num = -1;
								a = num;
								this.emp = num;
							}
							sendAwaiter.GetResult();
							// State is fetched again only after the save succeeds, so RefreshState
							// shows the stored note.
							stateAwaiter = b.blv.api.Get<Rentaro.Core.StateView>("api/state", default(System.Threading.CancellationToken)).GetAwaiter();
							if (!stateAwaiter.IsCompleted)
							{
								int num = 1;
								a = num;
								this.emp = num;
								this.pendingState = stateAwaiter;
								this.emq.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<Rentaro.Core.StateView>, MainWindow.ff.wn>(ref stateAwaiter, ref this);
								return;
							}
						}
						else
						{
							stateAwaiter = this.pendingState;
							this.pendingState = default(System.Runtime.CompilerServices.TaskAwaiter<Rentaro.Core.StateView>);
							int num = -1;
							a = num;
							this.emp = num;
						}
						Rentaro.Core.StateView result = stateAwaiter.GetResult();
						b.blv.state = result;
						b.blv.RefreshState(b.blv.state);
					}
					catch (System.Exception exception)
					{
						// Failures from the dialog, Send or Get fault the returned task rather
						// than escaping MoveNext.
						this.emp = -2;
						this.emq.SetException(exception);
						return;
					}
					this.emp = -2;
					this.emq.SetResult();
				}
				[System.Diagnostics.DebuggerHidden]
				void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
				{
					this.emq.SetStateMachine(stateMachine);
				}
			}
		}
	}
}
