using DravaTix.Desktop.Enums;

namespace DravaTix.Desktop.ViewModels;

/// <summary>
/// Base of every page the window can show.
/// </summary>
public abstract class PageViewModel : ViewModelBase
{
    protected PageViewModel(PageName pageName)
    {
        PageName = pageName;
    }

    public PageName PageName { get; }
}
