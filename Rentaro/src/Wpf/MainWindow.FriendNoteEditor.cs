/*
 * Edits a friend's note as a resumable state machine. It shades the main window and shows the note
 * dialog prefilled with the saved note. Unless the dialog returns null or preview is on, it posts
 * the text to the friend's note endpoint, reloads api/state and refreshes the window. resumePoint
 * records progress: -1 while running from the start, 0 while waiting on the send, 1 while waiting
 * on the state reload, -2 once finished. An await that is not already complete stores its awaiter
 * and returns, and the next MoveNext picks it up in the matching branch.
 */
namespace Rentaro.Wpf
{
	public partial class MainWindow
	{
		private sealed partial class FriendNoteEditor
		{
			[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
			internal struct StateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
			{
				public int resumePoint;
				public System.Runtime.CompilerServices.AsyncTaskMethodBuilder builder;
				public MainWindow.FriendNoteEditor editor;
				/// <summary>
				/// Holds the pending send awaiter between suspending and resuming; it is reset to
				/// default once taken back.
				/// </summary>
				private System.Runtime.CompilerServices.TaskAwaiter pendingSend;
				private System.Runtime.CompilerServices.TaskAwaiter<Rentaro.Core.StateView> pendingState;
				void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
				{
					int resume = this.resumePoint;
					MainWindow.FriendNoteEditor editor = this.editor;
					try
					{
						System.Runtime.CompilerServices.TaskAwaiter<Rentaro.Core.StateView> stateAwaiter;
						// resume 1 continues after the state reload, 0 continues after the send,
						// and any other value starts from the beginning.
						if (resume != 1)
						{
							System.Runtime.CompilerServices.TaskAwaiter sendAwaiter;
							if (resume != 0)
							{
								// The shade goes up before the saved note is read, so the dialog
								// opens over a dimmed window.
								editor.window.SetShade(true);
								string note;
								try
								{
									MainWindow mainWindow = editor.window;
									string name = editor.person.Name;
									Rentaro.Core.StateView state = editor.window.state;
									string savedNote;
									if (state == null)
									{
										savedNote = null;
									}
									else
									{
										Rentaro.Core.PrivatePreferences preferences = state.Preferences;
										if (preferences == null)
										{
											savedNote = null;
										}
										else
										{
											Rentaro.Core.FriendNote[] notes = preferences.Notes;
											System.Func<Rentaro.Core.FriendNote, bool> func;
											// The filter lambda is created once and cached on the
											// editor, then reused on later runs; it matches notes
											// by FriendId.
											if ((func = editor.noteFilter) == null)
											{
												func = (editor.noteFilter = ((Rentaro.Core.FriendNote n) => n.FriendId == editor.person.Id));
											}
											// A missing state, preferences object or matching note
											// all yield null, which becomes an empty prefill
											// below.
											savedNote = System.Linq.Enumerable.FirstOrDefault<Rentaro.Core.FriendNote>(notes, func)?.Text;
										}
									}
									string noteText = savedNote ?? "";
									note = ThemedDialog.FriendNote(mainWindow, name, noteText);
								}
								finally
								{
									// On this path resume is -1, so the shade is always lifted, even if
									// the dialog throws.
									if (resume < 0)
									{
										editor.window.SetShade(false);
									}
								}
								// Null from the dialog is taken as nothing to save. In preview the
								// text is never sent. Both paths complete the task successfully.
								if (note == null || editor.window.preview)
								{
									this.resumePoint = -2;
									this.builder.SetResult();
									return;
								}
								// Builds a path such as api/friends/{friend id}/note from the
								// person's Guid.
								sendAwaiter = editor.window.api.Send(string.Concat(new string[]
								{
									"api/friends/",
									editor.person.Id.ToString(),
									"/",
									"note"
								}), new Rentaro.Core.NoteInput(note), false, default(System.Threading.CancellationToken)).GetAwaiter();
								if (!sendAwaiter.IsCompleted)
								{
									resume = this.resumePoint = 0;
									this.pendingSend = sendAwaiter;
									// Passing the machine by ref lets the builder keep it and call
									// MoveNext again when the send finishes.
									this.builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, MainWindow.FriendNoteEditor.StateMachine>(ref sendAwaiter, ref this);
									return;
								}
							}
							else
							{
								sendAwaiter = this.pendingSend;
								this.pendingSend = default(System.Runtime.CompilerServices.TaskAwaiter);
								resume = this.resumePoint = -1;
							}
							// GetResult rethrows a failed send, so the state reload is skipped and
							// the exception goes to the catch below.
							sendAwaiter.GetResult();
							stateAwaiter = editor.window.api.Get<Rentaro.Core.StateView>("api/state", default(System.Threading.CancellationToken)).GetAwaiter();
							if (!stateAwaiter.IsCompleted)
							{
								resume = this.resumePoint = 1;
								this.pendingState = stateAwaiter;
								this.builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<Rentaro.Core.StateView>, MainWindow.FriendNoteEditor.StateMachine>(ref stateAwaiter, ref this);
								return;
							}
						}
						else
						{
							stateAwaiter = this.pendingState;
							this.pendingState = default(System.Runtime.CompilerServices.TaskAwaiter<Rentaro.Core.StateView>);
							resume = this.resumePoint = -1;
						}
						Rentaro.Core.StateView result = stateAwaiter.GetResult();
						// The reloaded state is stored on the window before RefreshState, so the
						// refresh and later readers see the same object.
						editor.window.state = result;
						editor.window.RefreshState(editor.window.state);
					}
					catch (System.Exception exception)
					{
						// Any failure from the dialog, send or reload marks the machine finished
						// and faults its task instead of throwing to the caller.
						this.resumePoint = -2;
						this.builder.SetException(exception);
						return;
					}
					this.resumePoint = -2;
					this.builder.SetResult();
				}
				[System.Diagnostics.DebuggerHidden]
				void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
				{
					// Forwards to the builder, which uses it when the machine is moved off the
					// stack at its first real suspension.
					this.builder.SetStateMachine(stateMachine);
				}
			}
		}
	}
}
