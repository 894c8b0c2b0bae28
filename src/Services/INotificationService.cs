/*
 * Contract for notifications, with or without a title, shown on the TopLevel given to
 * SetNotificationManager; MainWindow passes itself.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;

namespace DravaTix.Desktop.Services;

public interface INotificationService
{
    void Notify(string title, string message, NotificationType notificationType);
    void Notify(string message, NotificationType notificationType);
    void SetNotificationManager(TopLevel host);
}
