/*
 * The static constructor runs before startup and uses a semaphore named after the assembly to
 * detect another running copy. If it finds one, it warns, brings that copy's main window forward
 * and exits with code -2. Otherwise OnStartup builds the application list view model and shows the
 * main window on its dashboard URL, bound to that model.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows;
using Launcher.Model;
using Launcher.ViewModel;

namespace Launcher
{
    public partial class App : Application
    {
        /// <summary>
        /// Held in a static field, so the semaphore handle stays open and its name stays taken for
        /// as long as this process runs.
        /// </summary>
        private static readonly Semaphore _singleInstanceWatcher; 
        private static readonly bool _createdNew;

        static App() 
        {
            try
            {
                _singleInstanceWatcher = new Semaphore(0, 1, Assembly.GetExecutingAssembly().GetName().Name, out _createdNew);

                if (!_createdNew)
                {
                    Process current = Process.GetCurrentProcess();
                    // If the semaphore already exists but no other process with this name is
                    // found, start-up continues. Any exception in this check is swallowed, and
                    // start-up continues in that case too.
                    foreach (Process process in Process.GetProcessesByName(current.ProcessName))
                    {
                        if (process.Id != current.Id)
                        {
                            MessageBox.Show("The launcher is already running.", "Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
                            BrowserFunctions.SetForegroundWindow(process.MainWindowHandle);
                            Environment.Exit(-2);
                        }
                    }
                }
            }
            catch
            {
            }

        }

        protected override void OnStartup( StartupEventArgs e )
        {
            base.OnStartup(e);
            ApplicationListViewModel applicationMain = new ApplicationListViewModel();

            bool valid = true;

            if (valid)
            {
                MainWindow main = new MainWindow(applicationMain.SystemConfiguation.DashboardURL);
                main.DataContext = applicationMain;
                main.SetScreenStartPosition(true);

                main.Show();
            }
            else
            {
                MessageBox.Show("You do not have the required licence to run this software!", "Invalid Licence", MessageBoxButton.OK, MessageBoxImage.Error);
                App.Current.Shutdown();
            }
        }
    }
}
