using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelmeNix.Utils
{
    /// <summary>
    /// The protections' balloon notices, each from its own tray icon.
    /// </summary>
    public static class TrayNotification
    {
        public static void Show(string title, string message)
        {
            var icon = new Icon("logo.ico");
            var notifyIcon = new NotifyIcon();
            notifyIcon.Icon = icon;
            notifyIcon.Text = Const.programName;
            notifyIcon.Visible = true;
            notifyIcon.BalloonTipText = message;
            notifyIcon.BalloonTipTitle = title;
            notifyIcon.ShowBalloonTip(3000); // Show the notification for 3 seconds
            // Both go once those 3 seconds are up: disposed at once, the tray icon took its balloon
            // with it.
            Task.Delay(3000).ContinueWith(_ =>
            {
                notifyIcon.Dispose();
                icon.Dispose();
            });
        }
    }
}
