/*
 * Shows any exception that reaches the UI dispatcher unhandled in an error message box, then marks
 * it handled so the application keeps running.
 */
using System.Windows;

namespace CalvaVo.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show(
                args.Exception.Message,
                "CalvaVo", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };
    }
}
