/*
 * Keeps an in-memory history of notifications and can also show each one as a tray balloon with a
 * sound. ShowToast records every entry, newest first, on the UI dispatcher, so views bound to
 * History can be updated from any thread. Unless quiet is set, it then shows a balloon when a tray
 * icon has been assigned and plays the notification sound. TrayIcon is set from outside the class,
 * and while it is null only the history and the sound are affected.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;
using OverlayApp.Models;

namespace OverlayApp.Services
{
    public class NotificationService
    {
        private static NotificationService? _instance;
        public static NotificationService Instance => _instance ??= new NotificationService();

        public TaskbarIcon? TrayIcon { get; set; }
        public ObservableCollection<AppNotification> History { get; private set; } = new();

        private NotificationService() { }

        public void ShowToast(string title, string message, string icon = "ℹ️", bool quiet = false)
        {
            // Invoke blocks until the insert has run on the UI thread, because controls bound to
            // an ObservableCollection expect its changes to happen there.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Inserting at index 0 puts the newest notification at the front of History.
                History.Insert(0, new AppNotification
                {
                    Title = title,
                    Message = message,
                    Timestamp = DateTime.Now,
                    Icon = icon
                });
            });

            if (!quiet)
            {
                if (TrayIcon != null)
                {
                    TrayIcon.ShowBalloonTip(title, message, BalloonIcon.Info);
                }
                
                // Play sound explicitly from SoundManager
                App.SoundManager?.PlayNotification();
            }
        }
    }
}
