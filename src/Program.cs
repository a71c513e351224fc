/*
 * Entry point of a tray-only Windows Forms app: it configures logging, shows a notify icon with an
 * Exit menu, starts the service and runs a message loop with no form. ShowError, reached through
 * the service's critical action, swaps the icon and tooltip to show a failure. Exit stops the
 * service, hides the icon and ends the loop.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace QuaroDex
{
    class Program
    {
        private static readonly IService Service = new Service();
        private static readonly NotifyIcon TrayIcon = new NotifyIcon();
        /// <summary>
        /// Set by ShowError; SetTrayIcon then leaves the error icon in place.
        /// </summary>
        private static bool gotCriticalError = false;

        static void Main(string[] args)
        {
            Logger.SetLogWriter(new LogWriterFactory().Create(), true);
            Logger.Write("**********************");
            Logger.Write("Starting QuaroDex");

            SetTrayIcon();
            CreateTrayIconAndMenu();

            Service.Start();

            // Blocks on the message loop until Application.Exit is called from the Exit menu item.
            Application.Run();
        }

        internal static void ShowError(Exception exception)
        {
            gotCriticalError = true;

            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaroDex.FenlarioError.ico");
            if (stream != null)
                TrayIcon.Icon = new System.Drawing.Icon(stream);

            // NotifyIcon.Text rejects text longer than 63 characters, so the message is cut to
            // that length.
            TrayIcon.Text = $"Got an exception: {exception.Message}".Truncate(63);
        }

        private static void CreateTrayIconAndMenu()
        {
            var contextMenu = new ContextMenu();
            contextMenu.MenuItems.Add("Exit", OnTrayMenuExitClick);

            TrayIcon.Text = "Fenlario CC Agent App";
            TrayIcon.ContextMenu = contextMenu;
            TrayIcon.Visible = true;
        }

        private static void SetTrayIcon()
        {
            if (gotCriticalError)
                return;

            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaroDex.Fenlario.ico");
            if (stream != null)
                TrayIcon.Icon = new System.Drawing.Icon(stream);
        }

        private static void OnTrayMenuExitClick(object sender, EventArgs e)
        {
            Logger.Write("Stopping QuaroDex");

            Service.Stop();

            TrayIcon.Visible = false;
            Application.Exit();
        }
    }
}
