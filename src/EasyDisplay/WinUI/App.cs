/*
 * Starts the WinUI app, creates and shows the main window, and appends timestamped lines to a log
 * file next to the executable. The constructor hooks XAML, app-domain and unobserved-task
 * exceptions so each kind lands in that log.
 */
using System;
using System.IO;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace EasyDisplay.WinUI
{
    public partial class App : Application, IXamlMetadataProvider
    {
        public static void Log(string message)
        {
            // Write errors such as a locked file are swallowed, so logging never throws into its
            // callers, including the exception handlers.
            try
            {
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "easydisplay.log"),
                    System.DateTime.Now.ToString("HH:mm:ss") + " " + message + System.Environment.NewLine);
            }
            catch { }
        }

        public App()
        {
            this.InitializeComponent();
            this.UnhandledException += (_, e) =>
            {
                Log("UNHANDLED: " + e.Exception);
                // Leaving Handled false lets the XAML exception still end the app after it is
                // logged.
                e.Handled = false;
            };
            AppDomain.CurrentDomain.UnhandledException += (_, e) => Log("DOMAIN: " + e.ExceptionObject);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => Log("TASK: " + e.Exception);
            Log("App constructed");
        }

        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            try
            {
                Log("OnLaunched");
                _window = new MainWindow();
                _window.Activate();
                Log("Window activated");
            }
            catch (Exception e)
            {
                Log("OnLaunched failed: " + e);
                // A bare throw keeps the original stack, so launch failures still surface after
                // logging.
                throw;
            }
        }

        private Microsoft.UI.Xaml.Window _window;
    }
}
