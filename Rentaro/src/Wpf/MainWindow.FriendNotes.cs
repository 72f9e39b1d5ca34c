/*
 * Starts the note edit for one person. RunAsync fills a state machine with a new builder, a
 * reference to this request and resumePoint -1. It starts the machine synchronously up to its
 * first pending await and returns the builder's task. IsPersonsNote matches notes whose FriendId
 * is this person's id.
 */
namespace Rentaro.Wpf
{
	public partial class MainWindow
	{
		private sealed partial class FriendNoteRequest
		{
			public MainWindow window;
			public PersonItem person;
			public System.Func<Rentaro.Core.FriendNote, bool> noteFilter;

			[System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.FriendNoteRequest.StateMachine))]
			internal System.Threading.Tasks.Task RunAsync()
			{
				MainWindow.FriendNoteRequest.StateMachine stateMachine = default;
				stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
				stateMachine.request = this;
				stateMachine.resumePoint = -1;
				stateMachine.builder.Start<MainWindow.FriendNoteRequest.StateMachine>(ref stateMachine);
				return stateMachine.builder.Task;
			}

			internal bool IsPersonsNote(Rentaro.Core.FriendNote n)
			{
				return n.FriendId == this.person.Id;
			}
		}
	}
}
