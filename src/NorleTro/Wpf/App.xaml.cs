/*
 * Starts the application by installing a handler for unhandled dispatcher exceptions and then
 * opening the login window as the first window.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Views;

namespace NorleTro.Wpf;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Last-resort net so a stray exception can't kill the whole process.
        DispatcherUnhandledException += OnUnhandled;

        var login = new LoginWindow();
        login.Show();
    }

    private void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps the process alive, and the message is shown in an
        // error dialog owned by MainWindow.
        e.Handled = true;
        FsDialog.Error(MainWindow,
            "Something went wrong",
            string.Concat(e.Exception.Message, "\n\nThe app is still running. " +
                "If this keeps happening, sign out and back in."));
    }

    public static void ExitApp()
    {
        // Shuts down the current application, which ends the process.
        Current.Shutdown();
    }
}
