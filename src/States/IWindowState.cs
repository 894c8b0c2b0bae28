/*
 * Navigation and tray state that MainWindow follows through PropertyChanged. The tests show which
 * SetCurrentPage calls push onto PageHistory.
 */
using System.Collections.Generic;
using System.ComponentModel;
using DravaTix.Desktop.Enums;

namespace DravaTix.Desktop.States;

public interface IWindowState : INotifyPropertyChanged
{
    PageName? CurrentPage { get; }
    bool IsMinimizedToTray { get; set; }
    Stack<PageName> PageHistory { get; }
    void SetCurrentPage(PageName? pageName, bool addToHistory = true);
}
