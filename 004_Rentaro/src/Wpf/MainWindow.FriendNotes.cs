namespace Rentaro.Wpf
{
	public partial class MainWindow
	{
		private sealed partial class gi
		{
			public MainWindow bpi;
			public PersonItem person;
			public System.Func<Rentaro.Core.FriendNote, bool> bpj;

			/// <summary>
			/// Starts the note-editing flow. The task completes after the save and state reload, or
			/// at once if the dialog is cancelled or in preview.
			/// </summary>
			[System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.gi.wy))]
			internal System.Threading.Tasks.Task bpk()
			{
				MainWindow.gi.wy stateMachine = default;
				stateMachine.eon = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
				stateMachine.eoo = this;
				stateMachine.eom = -1;
				stateMachine.eon.Start<MainWindow.gi.wy>(ref stateMachine);
				return stateMachine.eon.Task;
			}

			internal bool bpl(Rentaro.Core.FriendNote n)
			{
				return n.FriendId == this.person.Id;
			}
		}
	}
}
