using System.Windows.Threading;

namespace Rentaro.Wpf;

/// <summary>
/// The application ends only when told to (Exit and an applied update close the window, whose
/// Closed ends it), since closing the window only hides it in the tray.
/// </summary>
public partial class App : Application
{
    /// <summary>A fault on the interface thread is shown by the main window instead of ending the program.</summary>
    private void Unhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        if (MainWindow is not Rentaro.Wpf.MainWindow window) return;
        e.Handled = true;
        window.ShowUnexpectedError(AppDiagnostics.UserMessage(e.Exception));
    }
}
