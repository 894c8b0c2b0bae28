using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using DravaTix.Desktop.ViewModels;

namespace DravaTix.Desktop;

/// <summary>
/// Shows a page view model with the view of the same name under Views.
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        var name = param!.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);
        return type is null ? new TextBlock { Text = "Not Found: " + name } : (Control)Activator.CreateInstance(type)!;
    }

    public bool Match(object? data) => data is PageViewModel;
}
