/*
 * Shows the chosen game on a button and opens a popup under it with a search box and a list of
 * matching games; picking a row sets the selection and closes the popup. SetGames supplies the
 * game array and an initial selection. SelectedGameId checks each value against that array,
 * redraws the button and raises SelectionChanged. Filter rebuilds the rows from the search text on
 * every change and keeps one row selected whenever rows exist, which Enter commits. Closing the
 * popup clears the search, so each opening starts from the full list.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using System.Windows.Media.Animation;
using Rentaro.Core;

namespace Rentaro.Wpf;

/// <summary>Single-select game dropdown with local search.</summary>
public sealed class GamePicker : UserControl
{
    readonly Button trigger = new()
    {
        Padding = new Thickness(10, 4, 10, 4),
        HorizontalContentAlignment = HorizontalAlignment.Stretch
    };
    readonly Popup popup = new()
    {
        StaysOpen = false,
        Placement = PlacementMode.Bottom,
        AllowsTransparency = true,
        VerticalOffset = 6
    };
    readonly TextBox search = new()
    {
        VerticalContentAlignment = VerticalAlignment.Center,
        Margin = new Thickness(10)
    };
    readonly ListBox list = new()
    {
        MaxHeight = 288,
        BorderThickness = new Thickness(0),
        Margin = new Thickness(4, 0, 4, 4)
    };
    readonly TextBlock empty = new()
    {
        Text = UiText.Translate("Ничего не найдено"),
        Margin = new Thickness(14),
        Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// Replaced as a whole by SetGames and never changed in place. It is the set that selections
    /// are checked against.
    /// </summary>
    PlayGame[] games = Array.Empty<PlayGame>();
    /// <summary>
    /// Written only by the SelectedGameId setter, so it is null or an id that was in games when it
    /// was set.
    /// </summary>
    string? selected;

    public event EventHandler? SelectionChanged;

    public string? SelectedGameId
    {
        get => selected;
        set
        {
            // An id missing from games becomes null: setting "x" when no game has that id clears
            // the selection. The event fires on every set, even when the value is unchanged.
            selected = games.Any(game => game.Id == value) ? value : null;
            RenderSelection();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string SearchQuery
    {
        get => search.Text;
        // Writing through the TextBox raises TextChanged, so the placeholder and the rows update
        // as if the user had typed.
        set => search.Text = value;
    }

    /// <summary>
    /// Counts the rows left by the last Filter, not every game.
    /// </summary>
    public int VisibleGameCount => list.Items.Count;
    public bool IsDropDownOpen => popup.IsOpen;
    /// <summary>
    /// Both calls build new icon elements through GameArtwork.Icon, so the button and the rows show
    /// the current artwork.
    /// </summary>
    public void RefreshArtwork()
    {
        RenderSelection();
        Filter();
    }

    public GamePicker()
    {
        // Only the button is Content; the popup stays outside the tree and is placed under the
        // button through PlacementTarget. Colours and heights use resource references, so they
        // follow changes to those resources.
        Content = trigger;
        trigger.SetResourceReference(StyleProperty, "SurfaceButton");
        trigger.SetResourceReference(HeightProperty, "Control.Height");
        search.SetResourceReference(HeightProperty, "Control.Height");
        AutomationProperties.SetName(trigger, UiText.Translate("Выбрать игру"));
        AutomationProperties.SetHelpText(trigger, UiText.Translate("Выпадающий список с поиском. Выберите одну игру."));
        AutomationProperties.SetName(search, UiText.Translate("Поиск игры"));
        AutomationProperties.SetName(list, UiText.Translate("Игры"));
        search.SetResourceReference(ForegroundProperty, "Text.Primary");
        search.SetResourceReference(TextBoxBase.CaretBrushProperty, "Text.Primary");
        search.SetResourceReference(TextBoxBase.SelectionBrushProperty, "Accent.Primary");
        var searchField = new Grid();
        searchField.Children.Add(search);
        // A placeholder laid over the search box in the same Grid. It is not hit-testable, so
        // clicks reach the box underneath.
        var hint = new TextBlock
        {
            Text = UiText.Translate("Поиск игры…"),
            IsHitTestVisible = false,
            Margin = new Thickness(22, 0, 22, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        hint.SetResourceReference(ForegroundProperty, "Text.Muted");
        searchField.Children.Add(hint);
        var content = new StackPanel();
        content.Children.Add(searchField);
        content.Children.Add(list);
        content.Children.Add(empty);
        var menu = new Border
        {
            Child = content,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1)
        };
        menu.SetResourceReference(Border.BackgroundProperty, "Surface.Default");
        menu.SetResourceReference(Border.BorderBrushProperty, "Border.Interactive");
        list.SetResourceReference(BackgroundProperty, "Surface.Default");
        popup.Child = menu;
        popup.PlacementTarget = trigger;
        trigger.Click += (_, _) =>
        {
            if (popup.IsOpen)
            {
                popup.IsOpen = false;
            }
            else
            {
                Open();
            }
        };
        trigger.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Down or Key.F4)
            {
                Open();
                e.Handled = true;
            }
        };
        search.TextChanged += (_, _) =>
        {
            hint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            Filter();
        };
        search.PreviewKeyDown += (_, e) =>
        {
            // Down moves focus to the first row and replaces any existing row selection with it.
            // The cast holds because Filter adds ListBoxItem objects as the items themselves.
            if (e.Key == Key.Down && list.Items.Count > 0)
            {
                list.SelectedIndex = 0;
                list.Focus();
                ((ListBoxItem)list.Items[0]!).Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                Commit();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        };
        list.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Commit();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        };
        list.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // Maps the clicked element to its row. Presses that resolve to no ListBoxItem do
            // nothing.
            if (ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) is ListBoxItem item)
            {
                list.SelectedItem = item;
                Commit();
            }
        };
        // While the menu is open a press on the trigger only closes it: the trigger takes no
        // click, which would open the menu again.
        popup.Opened += (_, _) => trigger.IsHitTestVisible = false;
        popup.Closed += (_, _) =>
        {
            // Clearing the text raises TextChanged, which shows the placeholder again and
            // refilters.
            search.Text = "";
            trigger.IsHitTestVisible = true;
        };
        Unloaded += (_, _) =>
        {
            // Keeps the popup from staying open after the control leaves the tree or becomes
            // disabled.
            popup.IsOpen = false;
        };
        IsEnabledChanged += (_, _) =>
        {
            if (!IsEnabled)
            {
                popup.IsOpen = false;
            }
        };
        // With no games yet, this shows the placeholder text and an empty icon.
        RenderSelection();
    }

    public void SetGames(PlayGame[] values, string? selection)
    {
        popup.IsOpen = false;
        // Must come before the next line, because the setter checks the selection against games.
        games = values;
        SelectedGameId = selection;
        Filter();
    }

    /// <summary>Opens the menu and moves focus to the search box.</summary>
    public void Open()
    {
        if (!IsEnabled)
        {
            return;
        }
        // The popup is at least 280 wide and otherwise matches the control: a 200-wide control
        // gets a 280 popup, a 400-wide one gets 400.
        popup.Width = Math.Max(280, ActualWidth);
        // Rebuilds the rows so they reflect the current games and selection before the popup
        // shows.
        Filter();
        popup.IsOpen = true;
        search.Focus();
        Keyboard.Focus(search);
    }

    /// <summary>Closes the menu and leaves focus on the trigger.</summary>
    public void Close()
    {
        popup.IsOpen = false;
        trigger.Focus();
    }

    void Commit()
    {
        // Reads the game id from the row's Tag. With no selected row, as when nothing matches,
        // nothing happens and the popup stays open.
        if (list.SelectedItem is ListBoxItem { Tag: string id })
        {
            SelectedGameId = id;
            Close();
        }
    }

    void Filter()
    {
        // Rows are rebuilt from scratch, and clearing drops the selection, so SelectedIndex is -1
        // until a row is selected below.
        list.Items.Clear();
        // After trimming, a blank query matches every game, because Contains with an empty string
        // is true.
        var query = search.Text.Trim();
        foreach (var game in games.Where(g =>
            g.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || g.Id.Contains(query, StringComparison.OrdinalIgnoreCase)))
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(GameArtwork.Icon(game.Id, 28));
            row.Children.Add(new TextBlock { Text = game.Name, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 8, 0) });
            var item = new ListBoxItem
            {
                Content = row,
                Tag = game.Id,
                Padding = new Thickness(8, 6, 8, 6),
                MinHeight = 42
            };
            AutomationProperties.SetName(item, game.Name);
            list.Items.Add(item);
            if (game.Id == selected)
            {
                // Highlights the committed game when it is among the matches.
                list.SelectedItem = item;
            }
        }
        // If the selected game is filtered out, the first match is highlighted instead, so Enter
        // commits that one.
        if (list.SelectedIndex < 0 && list.Items.Count > 0)
        {
            list.SelectedIndex = 0;
        }
        empty.Visibility = list.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void RenderSelection()
    {
        // Null when nothing is selected; the button then shows the prompt text and an icon for a
        // null id.
        var current = games.FirstOrDefault(game => game.Id == selected);
        var row = new DockPanel { LastChildFill = true };
        var chevron = new Path
        {
            Width = 12,
            Height = 7,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            IsHitTestVisible = false
        };
        chevron.SetResourceReference(Path.DataProperty, "Icon.ChevronDown");
        chevron.SetResourceReference(Shape.StrokeProperty, "Text.Secondary");
        AutomationProperties.SetAutomationId(chevron, "GamePickerChevron");
        // The DockPanel docks children in the order they are added, and LastChildFill gives the
        // remaining middle space to the name. The name is trimmed with an ellipsis.
        DockPanel.SetDock(chevron, Dock.Right);
        row.Children.Add(chevron);
        var icon = GameArtwork.Icon(current?.Id, 24);
        icon.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(new TextBlock
        {
            Text = current?.Name ?? UiText.Translate("Выберите игру"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        trigger.Content = row;
        // Screen readers hear the chosen game's name, or the prompt to choose a game when there is
        // none.
        AutomationProperties.SetName(trigger, current == null ? UiText.Translate("Выбрать игру") : UiText.Translate("Игра: ") + current.Name);
    }
}
