namespace Rentaro.Wpf
{
	public partial class MainWindow
	{
		/// <summary>
		/// Watches one open message context menu and closes it when the window, chat, user, row or
		/// list it was opened for changes.
		/// </summary>
		private sealed class fs
		{
			public MainWindow bng;
			public System.Nullable<System.Guid> chatId;
			public System.Nullable<System.Guid> owner;
			public System.Windows.Controls.ListBoxItem row;
			public MessageItem message;
			public System.Windows.Controls.ContextMenu menu;
			public System.Windows.Rect rowBounds;

			/// <summary>
			/// True while the menu still fits the screen: the window is visible and not minimized,
			/// the chat is shown, the chat and user are the same, and the row is still bound to the
			/// message and attached to a presentation source.
			/// </summary>
			internal bool bnh()
			{
				if (!this.bng.IsVisible || this.bng.WindowState == System.Windows.WindowState.Minimized || !this.bng.MessageList.IsVisible || !this.bng.vm.ShowChat)
				{
					return false;
				}
				System.Nullable<System.Guid> nullable = this.bng.currentChat;
				System.Nullable<System.Guid> nullable2 = this.chatId;
				// Two null chat ids count as equal. A null never equals a value.
				if (!((nullable.HasValue == nullable2.HasValue) ? (!nullable.HasValue || nullable.GetValueOrDefault() == nullable2.GetValueOrDefault()) : false))
				{
					return false;
				}
				Rentaro.Core.StateView state = this.bng.state;
				bool result;
				if (state == null)
				{
					// With no state, the menu stays valid only if it was opened with no owner.
					result = !this.owner.HasValue;
				}
				else
				{
					System.Guid id = state.Me.Id;
					nullable2 = this.owner;
					result = (nullable2.HasValue && id == nullable2.GetValueOrDefault());
				}
				return result && this.row.DataContext == this.message && this.row.IsVisible && System.Windows.PresentationSource.FromVisual(this.row) != null;
			}

			internal void bni()
			{
				this.menu.IsOpen = false;
			}

			internal void bnj(object s, System.EventArgs e)
			{
				this.bni();
			}

			internal void bnk(object s, System.Windows.SizeChangedEventArgs e)
			{
				this.bni();
			}

			internal void bnl(object s, System.Windows.DependencyPropertyChangedEventArgs e)
			{
				if (!this.bnh())
				{
					this.bni();
				}
			}

			internal void bnm(object s, System.Windows.DependencyPropertyChangedEventArgs e)
			{
				this.bni();
			}

			internal void bnn(object s, System.Windows.RoutedEventArgs e)
			{
				this.bni();
			}

			internal void bno(object s, System.EventArgs e)
			{
				if (!this.bnh())
				{
					this.bni();
					return;
				}
				System.Windows.Rect rect = this.row.TransformToAncestor(this.bng).TransformBounds(new System.Windows.Rect(this.row.RenderSize));
				// Shifts of half a pixel or less are ignored so layout rounding does not close the
				// menu. A move from Y 100.0 to 100.4 keeps it open.
				if (System.Math.Abs(rect.X - this.rowBounds.X) > 0.5 || System.Math.Abs(rect.Y - this.rowBounds.Y) > 0.5 || System.Math.Abs(rect.Width - this.rowBounds.Width) > 0.5 || System.Math.Abs(rect.Height - this.rowBounds.Height) > 0.5)
				{
					this.bni();
				}
			}

			internal void bnp(object s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
			{
				if (!this.bnh() || !this.bng.vm.Messages.Contains(this.message))
				{
					this.bni();
				}
			}

			internal void bnq(object s, System.Windows.Controls.ScrollChangedEventArgs e)
			{
				// ScrollChanged also fires for extent or viewport changes with no offset change.
				// Those leave the menu open.
				if (e.HorizontalChange != 0.0 || e.VerticalChange != 0.0)
				{
					this.bni();
				}
			}

			/// <summary>
			/// Detaches every handler hooked for this menu, so the window, list and collection stop
			/// calling into it, then clears the menu's links to the row.
			/// </summary>
			internal void bnr(object a, System.Windows.RoutedEventArgs b)
			{
				this.bng.LocationChanged -= this.bnj;
				this.bng.StateChanged -= this.bnj;
				this.bng.SizeChanged -= this.bnk;
				this.bng.IsVisibleChanged -= this.bnl;
				this.bng.MessageList.IsVisibleChanged -= this.bnl;
				this.row.Unloaded -= this.bnn;
				this.row.DataContextChanged -= this.bnm;
				this.bng.MessageList.LayoutUpdated -= this.bno;
				this.bng.vm.Messages.CollectionChanged -= this.bnp;
				this.bng.MessageList.RemoveHandler(System.Windows.Controls.ScrollViewer.ScrollChangedEvent, new System.Windows.Controls.ScrollChangedEventHandler(this.bnq));
				// evaluatedMenu is cleared only if it still points at this menu, so a newer menu's
				// entry survives.
				if (this.bng.evaluatedMenu == this.menu)
				{
					this.bng.evaluatedMenu = null;
				}
				this.menu.DataContext = null;
				this.menu.PlacementTarget = null;
			}
		}

		private sealed class ga
		{
			public string query;

			internal bool bog(MessageItem m)
			{
				return m.CanReact && m.Text.Contains(this.query, System.StringComparison.OrdinalIgnoreCase);
			}
		}

		private sealed class gf
		{
			public System.Nullable<System.Guid> owner;

			internal bool bou(Rentaro.Core.PlayMember m)
			{
				System.Guid id = m.Id;
				System.Nullable<System.Guid> nullable = this.owner;
				// A null owner matches no member. Otherwise the member must have the owner id, be
				// confirmed, and not be on voice.
				return (nullable.HasValue && id == nullable.GetValueOrDefault()) && m.Confirmed && !m.Voice;
			}
		}
	}
}
