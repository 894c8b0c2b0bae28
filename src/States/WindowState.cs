/*
 * Tracks the current page and whether the window is hidden in the tray, raising PropertyChanged
 * for bindings. Page changes go through SetCurrentPage, which can also push the new page onto a
 * history stack.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DravaTix.Desktop.Enums;
using DravaTix.Desktop.ViewModels;
using ReactiveUI;

namespace DravaTix.Desktop.States;

public class WindowState : IWindowState, INotifyPropertyChanged
{
    private PageName? _currentPage;
    private bool _isMinimizedToTray;


    public PageName? CurrentPage
    {
        get => _currentPage;
        // This setter raises PropertyChanged even when the value is unchanged.
        private set
        {
            _currentPage = value;
            OnPropertyChanged(nameof(CurrentPage));
        }
    }

    public bool IsMinimizedToTray
    {
        get => _isMinimizedToTray;
        set
        {
            _isMinimizedToTray = value;
            OnPropertyChanged(nameof(IsMinimizedToTray));
        }
    }

    // 堆疊來保存歷史記錄
    public Stack<PageName> PageHistory { get; } = [];

    /// <summary>
    /// Pushes to history only if addToHistory is true, the new page is not null and it differs from
    /// the previous one. For example, A then A pushes once, and A then null pushes nothing.
    /// </summary>
    public void SetCurrentPage(PageName? pageName, bool addToHistory = true)
    {
        var previousPage = CurrentPage; // 保存之前的页面
        CurrentPage = pageName; // 切换到新页面

        // 如果需要添加到历史记录并且页面发生了变化
        if (addToHistory && CurrentPage != null && CurrentPage != previousPage)
        {
            PageHistory.Push(CurrentPage.Value);
        }
    }

    // 觸發屬性改變事件
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns false and raises no event when the value is equal. Otherwise it stores the value,
    /// notifies, and returns true.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
