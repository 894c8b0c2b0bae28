/*
 * Puts text on a window's clipboard and then shows a localized success notification.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input.Platform;
using Avalonia.Threading;

namespace DravaTix.Desktop.Services;

public class CopyService : ICopyService
{
    private readonly INotificationService _notificationService;

    public CopyService(INotificationService notificationService)
    {
        _notificationService = notificationService;
    }

    public async Task<bool> OnCopyAsync(Window window, string content)
    {
        // Without a window or a clipboard it returns false and shows no notification.
        if (window?.Clipboard == null) return false;
        await window.Clipboard.SetTextAsync(content);

        // This is a resource key; NotificationService localizes it and picks the success title.
        _notificationService.Notify("MessageCopyTextSuccess_Text", NotificationType.Success);
        return true;
    }
}
