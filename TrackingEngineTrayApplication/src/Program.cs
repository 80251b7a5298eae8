using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using TrackingEngineTrayApplication.Configuration;

namespace TrackingEngineTrayApplication
{
    static class Program
    {
        private static string _cmdArguments = ".\\TrackingEngineWebApi.exe";
        private static string _workingDirectory = ".\\";
        private static Uri _appUri = new Uri("http://localhost:80");
        private static Process _process;
        private const string AppIdentifier = "08F27784-14E4-4790-809A-8A971632B39E";

        [STAThread]
        private static void Main()
        {
            // Read the ports before the mutex check, so a second instance opens the same page the
            // running one serves.
            DetermineAppConfiguration();

            //single instance application check via a global synchronization primative (the mutex)
            using (var mutex = new Mutex(true, AppIdentifier, out var createdNew))
            {
                // Another instance already holds the mutex. Only open the browser page, and do not
                // start a second service.
                if (!createdNew)
                {
                    Process.Start(new ProcessStartInfo(_appUri.AbsoluteUri) { UseShellExecute = true });
                    return;
                }

                // The mutex stays owned until the tray app ends, so the single instance check
                // holds for the whole run.
                RunApplication();
            }
        }

        private static void DetermineAppConfiguration()
        {
            if (Debugger.IsAttached)
            {
                // Set on this process before the service is started, so the child process inherits
                // it.
                Environment.SetEnvironmentVariable(
                    "ASPNETCORE_ENVIRONMENT", 
                    "Development");

                _workingDirectory = @"..\..\..\..\TrackingEngineWebApi\bin\Debug\net6.0\";
                _cmdArguments = Path.Combine(_workingDirectory, @".\TrackingEngineWebApi.exe");
                _appUri = new Uri("http://localhost:3000");
            }

            if (!Debugger.IsAttached)
            {
                var configurationPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    @"Selnevel\PTZ Camera Audio Tracker\appsettings.json");

                var configurationReader = new ConfigurationReader(configurationPath);

                if (configurationReader.TryGetHttpsPort(out var httpsPort))
                {
                    _appUri = new Uri($"https://localhost:{httpsPort}/index.html");
                }
                else
                {
                    if (configurationReader.TryGetHttpPort(out var httpPort))
                    {
                        _appUri = new Uri($"http://localhost:{httpPort}/index.html");
                    }
                }
            }
        }

        private static void RunApplication() 
        {
            //these events are needed to shut down the application gracefully when the machine is turned off
            SystemEvents.SessionEnding += SystemEvents_SessionEnding;
            SystemEvents.SessionEnded += SystemEvents_SessionEnded;

            //this event ensures that that the tray app is shut down if Unhandled exception occurs
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            _process = new Process();
            _process.StartInfo = new ProcessStartInfo(_cmdArguments)
            {
                UseShellExecute = false,
                CreateNoWindow = !Debugger.IsAttached,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = _workingDirectory,
                Arguments = $"/trayAppPid={Process.GetCurrentProcess().Id}"
            };
            // Without this, Exited is never raised.
            _process.EnableRaisingEvents = true;
            // Any exit of the service ends the tray app with an error message.
            _process.Exited += _process_Exited;

            try
            {
                _process.Start();
                // Gives the service a second to start listening before the browser asks for the
                // page.
                System.Threading.Thread.Sleep(1000);
                Process.Start(new ProcessStartInfo(_appUri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // Returns before the tray icon or the message loop exists.
                NotifyUserOfFatalException($"Cannot start the PTZ Camera Audio Tracker");
                return;
            }

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new TrackingEngineApplicationContext(_appUri));
            }
            finally
            {
                // Runs however the message loop ends: through the Exit menu, a session end or a
                // crash handler, so the service does not outlive the tray app.
                if (!_process.HasExited)
                {
                    _process.Kill();
                }
            }
        }

        private static void _process_Exited(object sender, EventArgs e)
        {
            NotifyUserOfFatalException("An error has occurred - the PTZ Camera Audio Tracker will now shut down");
            Application.Exit();
        }

        //this method is needed to let the shutdown process continue normally, use this method to do operations if needed when the os is shutting down
        private static void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            e.Cancel = false;
        }

        //this method is needed to shut down the application gracefully when the machine is turned off
        private static void SystemEvents_SessionEnded(object sender, SessionEndedEventArgs e)
        {
            Application.Exit();
        }

        private static void NotifyUserOfFatalException(string message)
        {
            // Modal: blocks the calling thread until the user presses OK.
            MessageBox.Show(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                NotifyUserOfFatalException("An error has occurred - the PTZ Camera Audio Tracker will now shut down");

                // _process is still null if the exception happens before RunApplication creates
                // it.
                if (_process != null && !_process.HasExited)
                {
                    _process.Kill();
                }
            }
            catch (Exception)
            {
                //this is why the event handler is needed - if something occurs in the ui lib, want to gracefull shut down, but
                //getting in this state is fairly rare
            }
            finally
            {
                Application.Exit();
            }
        }
    }
}
