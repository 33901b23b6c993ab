// Stand-in for Hardcodet.NotifyIcon.Wpf's TaskbarIcon (the package is not served here).
// It hands the tray icon on to the served H.NotifyIcon.Wpf and maps ShowBalloonTip onto its
// ShowNotification.
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification;

public enum BalloonIcon
{
    Info
}

public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    public TaskbarIcon()
    {
        // An icon made in code (not placed in XAML) shows only once it is created explicitly.
        ForceCreate(false);
    }

    public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
    {
        ShowNotification(title, message, symbol switch
        {
            BalloonIcon.Info => NotificationIcon.Info,
            _ => NotificationIcon.None
        });
    }
}
