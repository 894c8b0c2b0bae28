/*
 * Shows toast notifications in one host window, treating every title and message as a resource key
 * that is localized just before display. Callers either pass their own title key or let the type
 * pick a generic title key. Nothing appears until SetNotificationManager has been given a host.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using DravaTix.Desktop.Localizations;

namespace DravaTix.Desktop.Services;

public class NotificationService : INotificationService
{
    private WindowNotificationManager? _windowNotificationManager;

    //顯示通知的方法
    private void Notify(Notification notification)
    {
        // A key with no resource entry is shown as written, so plain text also works here.
        notification.Title = LocalizationManager.GetLocalizedString(notification.Title);
        notification.Message = LocalizationManager.GetLocalizedString(notification.Message);
        // Before a host is set, the notification is dropped without error.
        _windowNotificationManager?.Show(notification);
    }

    public void Notify(string title, string message, NotificationType notificationType)
    {
        Notify(new Notification(title, message, notificationType));
    }

    // 重载方法，带默认类型
    public void Notify(string message, NotificationType notificationType)
    {
        // 使用 switch 匹配 notificationType 选择不同的标题
        var title = notificationType switch
        {
            NotificationType.Error => "MessageGenericAlertErrorTitle_Text",
            NotificationType.Warning => "MessageGenericAlertWarningTitle_Text",
            NotificationType.Information => "MessageGenericAlertInfoTitle_Text",
            NotificationType.Success => "MessageGenericAlertSuccessTitle_Text",
            _ => ""
        };
        // Types outside the four cases get an empty title, which localizes to an empty string.
        Notify(title, message, notificationType); // 使用 switch 表达式选择标题
    }

    // 逻辑：确认 _windowNotificationManager 是否创建，如果没有就重新创建。
    public void SetNotificationManager(TopLevel host)
    {
        // Only the first host is ever used, and later calls are ignored.
        if (_windowNotificationManager != null) return; // 如果之前有创建过就离开
        // MaxItems = 1 keeps at most one notification on screen at a time.
        _windowNotificationManager = new WindowNotificationManager(host)
            { Position = NotificationPosition.BottomCenter, MaxItems = 1 };
    }
}
