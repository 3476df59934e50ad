/*
 * The tray window that TrayAdmin builds on the loader's UI context runner: an icon in the system
 * tray with a menu whose items call TrayAdmin's Show methods. Each Show method takes the state
 * object of a thread pool callback and is queued there, so the UI thread does not wait for the
 * browser start; TrayAdmin's busy flags keep a second click from queueing it twice.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using ZALRIVO.CS.Core.Interfaces.Loader;

namespace ZALRIVO.CS.TrayAdmin {
    /// <summary>
    /// System tray icon with the admin menu; disposed on the UI thread by TrayAdmin.DoStop.
    /// </summary>
    internal class AdminWin : IDisposable
    {
        private NotifyIcon notifyIcon;
        private ContextMenu menu;
        private Icon icon;

        public AdminWin(ILoader loader, TrayAdmin trayAdmin) {
            menu = new ContextMenu();
            AddItem("Configure", new WaitCallback(trayAdmin.ShowConfigure));
            AddItem("Help", new WaitCallback(trayAdmin.ShowHelp));
            menu.MenuItems.Add("-");
            AddItem("Firm website", new WaitCallback(trayAdmin.ShowFirmWebsite));
            AddItem("Support website", new WaitCallback(trayAdmin.ShowSupportWebsite));

            icon = CreateBlankIcon();
            notifyIcon = new NotifyIcon();
            notifyIcon.Icon = icon;
            notifyIcon.Text = trayAdmin.Name;
            notifyIcon.ContextMenu = menu;
            notifyIcon.Visible = true;
        }

        private void AddItem(string text, WaitCallback show) {
            menu.MenuItems.Add(text, delegate { ThreadPool.QueueUserWorkItem(show); });
        }

        /// <summary>
        /// Placeholder icon: a plain square, drawn in code.
        /// </summary>
        private static Icon CreateBlankIcon() {
            using( Bitmap bmp = new Bitmap(16, 16) ) {
                using( Graphics g = Graphics.FromImage(bmp) ) {
                    g.Clear(Color.SteelBlue);
                }
                return Icon.FromHandle(bmp.GetHicon());
            }
        }

        public void Dispose() {
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
            menu.Dispose();
            icon.Dispose();
        }
    }
}
