/*
 * Keeps a tray icon with a context menu alive while the WinForms message loop runs. Its two menu
 * items either open the given URL in the default browser or end the loop.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace TrackingEngineTrayApplication
{
    internal class TrackingEngineApplicationContext : ApplicationContext
    {
        //readonly fields
        private readonly NotifyIcon _trayIcon;
        private readonly Uri _appUrl;

        public TrackingEngineApplicationContext(Uri appUrl)
        {
            _appUrl = appUrl;

            // The icon is taken from the running executable's own file.
            _trayIcon = new NotifyIcon
            {
                Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location),
                ContextMenu = new ContextMenu(new[]
                {
                    new MenuItem("Open PTZ Camera Audio Tracker", OpenBrowser), 
                    new MenuItem("Exit", Exit)
                }),
                Text = "PTZ Camera Audio Tracker", 
                Visible = true 
            }; 
        }

        void Exit(object sender, EventArgs e)
        {
            //hide tray icon, otherwise it will remain shown until user mouses over it
            _trayIcon.Visible = false;
            // Ending the message loop lets Application.Run in Program return, and its finally
            // block then stops the web process.
            Application.Exit();
        }

        void OpenBrowser(object sender, EventArgs e)
        {
            // UseShellExecute makes the OS open the URL with the default browser instead of
            // treating it as a program to run.
            Process.Start(new ProcessStartInfo(_appUrl.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
