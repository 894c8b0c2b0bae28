/*
 * Code-behind of the region settings page; it only loads the XAML.
 */
using Avalonia.Controls;

namespace DravaTix.Desktop.Views.Pages.Settings;

public partial class RegionView : UserControl
{
    public RegionView()
    {
        InitializeComponent();
    }
}
