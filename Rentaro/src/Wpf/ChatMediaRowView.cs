/*
 * Lays out one row of chat media as three equal-width cards, each a thumbnail button over a sender
 * and date caption. Whenever the DataContext changes or the control loads, it throws away the
 * previous cards and builds new ones. Each card asks the row's owner to open the item when clicked
 * and to load its thumbnail. Thumbnail loads share one token linked to the owner's cancellation,
 * so a rebuild or an unload cancels the loads still pending from the previous build.
 */
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Rentaro.Wpf;

internal sealed class ChatMediaRowView : Grid
{
	/// <summary>
	/// Token source for the current build's thumbnail loads. It is null when no cards exist and is
	/// replaced on every rebuild.
	/// </summary>
	private CancellationTokenSource? loading;

    public ChatMediaRowView()
    {
        // Fixed three star columns; card i is placed in column i.
        for (var i = 0; i < 3; i++) ColumnDefinitions.Add(new ColumnDefinition {
            Width = new GridLength(1, GridUnitType.Star) });
        // Rebuild returns early until the control is loaded, so a DataContext set before loading
        // is built by the Loaded handler.
        DataContextChanged += (_, _) => Rebuild();
        Loaded += (_, _) => Rebuild();
        Unloaded += (_, _) => {
			loading?.Cancel();
			loading?.Dispose();
			loading = null;
			Children.Clear();
		};
    }

    private void Rebuild()
    {
        // Cancel the previous build's loads before removing its cards.
        loading?.Cancel();
        loading?.Dispose();
        loading = null;
        Children.Clear();
        // Builds nothing when not loaded, when the DataContext is not a MediaRow, or when the
        // owner is already cancelled.
        if (!IsLoaded || DataContext is not ChatMediaView.MediaRow row
            || row.Owner.Cancellation.IsCancellationRequested) return;
        // Linked, so either the owner's cancellation or the next Rebuild or Unloaded cancels these
        // loads.
        loading = CancellationTokenSource.CreateLinkedTokenSource(row.Owner.Cancellation);
        for (var i = 0; i < row.Items.Length; i++)
        {
            var item = row.Items[i];
			var card = new Grid { Margin = new Thickness(4) };
			card.RowDefinitions.Add(new RowDefinition { Height = new GridLength(136) });
			card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			var content = new Grid { ClipToBounds = true };
			content.SetResourceReference(Panel.BackgroundProperty, "Surface.Elevated");
			// The icon is added before the image, so the image draws on top of it and the icon
			// shows through only while the image is empty.
			content.Children.Add(ChatMediaView.MediaIcon("image", 24, "Text.Muted"));
			var image = new Image { Stretch = Stretch.UniformToFill,
				Margin = new Thickness(3) };
			content.Children.Add(image);
			// Previews cannot be clicked while the owner is in preview mode.
			var preview = new Button {
				Content = content,
				Padding = new Thickness(0),
				HorizontalContentAlignment = HorizontalAlignment.Stretch,
				VerticalContentAlignment = VerticalAlignment.Stretch,
				IsEnabled = !row.Owner.Preview,
				ToolTip = item.Sender + " · " + item.At.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)
			};
			preview.SetResourceReference(StyleProperty, "SurfaceButton");
			AutomationProperties.SetName(preview, UiText.Translate("Открыть изображение") + " · " + item.Sender);
			// item is declared inside the loop, so each handler opens its own item.
			preview.Click += (_, _) => row.Owner.Open(item);
			card.Children.Add(preview);
			var meta = new TextBlock {
				Text = item.Sender + " · " + item.At.ToLocalTime().ToString("d",
					System.Globalization.CultureInfo.CurrentCulture),
				FontSize = 12,
				Margin = new Thickness(3, 6, 3, 6),
				TextTrimming = TextTrimming.CharacterEllipsis
			};
			meta.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
			Grid.SetRow(meta, 1);
			card.Children.Add(meta);
			Grid.SetColumn(card, i);
			Children.Add(card);
			row.Owner.LoadThumbnail(image, item, loading.Token);
        }
    }
}
