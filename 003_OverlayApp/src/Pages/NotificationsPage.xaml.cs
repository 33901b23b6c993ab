/*
 * Shows the shared notification history in the page's list and keeps the empty-state text visible
 * only while that history has no entries.
 */
using System.Windows;
using System.Windows.Controls;
using OverlayApp.Models;
using OverlayApp.Services;

namespace OverlayApp.Pages;

public partial class NotificationsPage : Page
{
    public NotificationsPage()
    {
        InitializeComponent();

        var history = NotificationService.Instance.History;
        NotificationList.ItemsSource = history;

        // Show/hide empty state
        if (history.Count == 0)
            EmptyText.Visibility = Visibility.Visible;

        // Rechecks the count after every change to the history, so the empty text collapses when
        // an entry arrives and reappears once the last one is gone.
        history.CollectionChanged += (s, e) =>
        {
            EmptyText.Visibility = history.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        };
    }
}
