/*
 * Keeps an open message context menu tied to the row it was opened for. Handlers close the menu
 * when the window moves, resizes or changes state, or when the row unloads or gets a new data
 * item. They also close it when the list scrolls, when relayout shifts the row, or when the
 * message leaves the list. StillValid is the shared test used by the visibility, layout and
 * collection handlers. OnMenuClosed detaches every handler and clears the menu's references. The
 * file also holds a text filter over reactable messages and a check for the owner's confirmed seat
 * without voice.
 */
namespace Rentaro.Wpf
{
	public partial class MainWindow
	{
		private sealed class MessageMenuWatch
		{
			public MainWindow window;
			public System.Nullable<System.Guid> chatId;
			public System.Nullable<System.Guid> owner;
			public System.Windows.Controls.ListBoxItem row;
			public MessageItem message;
			public System.Windows.Controls.ContextMenu menu;
			/// <summary>
			/// The row's bounds in window coordinates when the menu opened, compared against on
			/// every list layout pass.
			/// </summary>
			public System.Windows.Rect rowBounds;

			internal bool StillValid()
			{
				if (!this.window.IsVisible || this.window.WindowState == System.Windows.WindowState.Minimized || !this.window.MessageList.IsVisible || !this.window.vm.ShowChat)
				{
					return false;
				}
				System.Nullable<System.Guid> shownChat = this.window.currentChat;
				System.Nullable<System.Guid> captured = this.chatId;
				// Two null chat ids count as the same chat; null against a value, or two different
				// values, does not.
				if (!((shownChat.HasValue == captured.HasValue) ? (!shownChat.HasValue || shownChat.GetValueOrDefault() == captured.GetValueOrDefault()) : false))
				{
					return false;
				}
				Rentaro.Core.StateView state = this.window.state;
				bool result;
				if (state == null)
				{
					// With no state loaded the menu stays valid only if it was opened with no
					// owner.
					result = !this.owner.HasValue;
				}
				else
				{
					System.Guid id = state.Me.Id;
					captured = this.owner;
					result = (captured.HasValue && id == captured.GetValueOrDefault());
				}
				// The row must still show the same message, be visible and have a
				// PresentationSource, which it lacks once disconnected from a displayed tree.
				return result && this.row.DataContext == this.message && this.row.IsVisible && System.Windows.PresentationSource.FromVisual(this.row) != null;
			}

			internal void CloseMenu()
			{
				this.menu.IsOpen = false;
			}

			internal void OnWindowMoved(object s, System.EventArgs e)
			{
				this.CloseMenu();
			}

			internal void OnWindowSizeChanged(object s, System.Windows.SizeChangedEventArgs e)
			{
				this.CloseMenu();
			}

			internal void OnVisibilityChanged(object s, System.Windows.DependencyPropertyChangedEventArgs e)
			{
				if (!this.StillValid())
				{
					this.CloseMenu();
				}
			}

			internal void OnRowDataContextChanged(object s, System.Windows.DependencyPropertyChangedEventArgs e)
			{
				this.CloseMenu();
			}

			internal void OnRowUnloaded(object s, System.Windows.RoutedEventArgs e)
			{
				this.CloseMenu();
			}

			internal void OnListLayoutUpdated(object s, System.EventArgs e)
			{
				if (!this.StillValid())
				{
					this.CloseMenu();
					return;
				}
				System.Windows.Rect rect = this.row.TransformToAncestor(this.window).TransformBounds(new System.Windows.Rect(this.row.RenderSize));
				// A 0.5-pixel tolerance per edge absorbs rounding; Y moving from 120.0 to 120.4
				// keeps the menu, 121.0 closes it.
				if (System.Math.Abs(rect.X - this.rowBounds.X) > 0.5 || System.Math.Abs(rect.Y - this.rowBounds.Y) > 0.5 || System.Math.Abs(rect.Width - this.rowBounds.Width) > 0.5 || System.Math.Abs(rect.Height - this.rowBounds.Height) > 0.5)
				{
					this.CloseMenu();
				}
			}

			internal void OnMessagesChanged(object s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
			{
				// Closes the menu when validity fails or when this exact message is no longer in
				// the list, such as after deletion.
				if (!this.StillValid() || !this.window.vm.Messages.Contains(this.message))
				{
					this.CloseMenu();
				}
			}

			internal void OnListScrolled(object s, System.Windows.Controls.ScrollChangedEventArgs e)
			{
				// Only an actual offset change closes the menu; scroll events with zero change,
				// such as extent or viewport updates, leave it open.
				if (e.HorizontalChange != 0.0 || e.VerticalChange != 0.0)
				{
					this.CloseMenu();
				}
			}

			internal void OnMenuClosed(object a, System.Windows.RoutedEventArgs b)
			{
				this.window.LocationChanged -= this.OnWindowMoved;
				this.window.StateChanged -= this.OnWindowMoved;
				this.window.SizeChanged -= this.OnWindowSizeChanged;
				this.window.IsVisibleChanged -= this.OnVisibilityChanged;
				this.window.MessageList.IsVisibleChanged -= this.OnVisibilityChanged;
				this.row.Unloaded -= this.OnRowUnloaded;
				this.row.DataContextChanged -= this.OnRowDataContextChanged;
				this.window.MessageList.LayoutUpdated -= this.OnListLayoutUpdated;
				this.window.vm.Messages.CollectionChanged -= this.OnMessagesChanged;
				// A new delegate for the same method and target compares equal to the one added,
				// so this removes the original handler.
				this.window.MessageList.RemoveHandler(System.Windows.Controls.ScrollViewer.ScrollChangedEvent, new System.Windows.Controls.ScrollChangedEventHandler(this.OnListScrolled));
				// openMessageMenu is cleared only if it still points at this menu, so a newer menu's
				// entry survives.
				if (this.window.openMessageMenu == this.menu)
				{
					this.window.openMessageMenu = null;
				}
				// Clearing these drops the menu's references to the message and row.
				this.menu.DataContext = null;
				this.menu.PlacementTarget = null;
			}
		}

		private sealed class MessageSearchFilter
		{
			public string query;

			internal bool Matches(MessageItem m)
			{
				// Matches only messages that can take reactions, finding the query anywhere in the
				// text and ignoring case; "hello" matches "Say Hello".
				return m.CanReact && m.Text.Contains(this.query, System.StringComparison.OrdinalIgnoreCase);
			}
		}

		private sealed class VoiceOfferCheck
		{
			public System.Nullable<System.Guid> owner;

			internal bool IsOwnSeatWithoutVoice(Rentaro.Core.PlayMember m)
			{
				System.Guid id = m.Id;
				System.Nullable<System.Guid> ownerId = this.owner;
				// A null owner never matches; a member qualifies only when it is the owner's seat,
				// confirmed and without voice.
				return (ownerId.HasValue && id == ownerId.GetValueOrDefault()) && m.Confirmed && !m.Voice;
			}
		}
	}
}
