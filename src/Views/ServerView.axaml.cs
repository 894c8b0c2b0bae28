using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using DravaTix.Desktop.ViewModels;

namespace DravaTix.Desktop.Views;

public partial class ServerView : UserControl
{
    private Vector _savedOffset;

    public ServerView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Lets the view model keep the list's scroll position while it inserts or removes server rows.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is not ServerViewModel vm) return;
        vm.SaveScrollPosition = () => _savedOffset = (NodeList.Scroll as ScrollViewer)?.Offset ?? default;
        // Restored after the next layout, once the list has its new extent.
        vm.RestoreScrollPosition = () => Dispatcher.UIThread.Post(() =>
        {
            if (NodeList.Scroll is ScrollViewer viewer) viewer.Offset = _savedOffset;
        }, DispatcherPriority.Loaded);
    }
}
