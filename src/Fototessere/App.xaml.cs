using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;

namespace Fototessere
{
    public partial class App : Application
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private const int SW_RESTORE = 9;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Prevent multiple instances of the app
            var currentProcess = Process.GetCurrentProcess();
            Process? existingInstance = null;
            foreach (var p in Process.GetProcessesByName(currentProcess.ProcessName))
            {
                if (p.Id != currentProcess.Id)
                {
                    try
                    {
                        if (p.MainWindowHandle != IntPtr.Zero)
                        {
                            existingInstance = p;
                            break;
                        }
                    }
                    catch { }
                }
            }

            if (existingInstance != null)
            {
                // Focus the existing window
                ShowWindow(existingInstance.MainWindowHandle, SW_RESTORE);
                SetForegroundWindow(existingInstance.MainWindowHandle);

                MessageBox.Show("Idento is already running. The existing window will be brought to the front.",
                              "Idento Already Running",
                              MessageBoxButton.OK,
                              MessageBoxImage.Information);

                Shutdown();
                return;
            }

            CrashReporting.CrashReporter.RegisterGlobalHandlers(this);
            base.OnStartup(e);
        }
    }

    public partial class App : System.Windows.Application
    {

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.8.0")]
        public void InitializeComponent()
        {
            StartupUri = new Uri(AppResources.Strings.g(), UriKind.Relative);
        }

        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.8.0")]
        public static void Main()
        {
            Fototessere.App app = new Fototessere.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
