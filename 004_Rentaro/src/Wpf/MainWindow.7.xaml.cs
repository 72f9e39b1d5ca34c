using System.Windows;

namespace Rentaro.Wpf
{
    public partial class MainWindow : Window
    {
        private async void AcceptFriend_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks from elements whose DataContext is not a PersonItem.
            if ((sender as FrameworkElement)?.DataContext is not PersonItem person)
                return;
            await RespondToFriend(person, true);
        }
    }
}
