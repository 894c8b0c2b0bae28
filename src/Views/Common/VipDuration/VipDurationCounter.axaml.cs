using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DravaTix.Desktop.Views.Common.VipDuration;

public partial class VipDurationCounter : UserControl
{
    /// <summary>
    /// Loads the paired AXAML; the text binds to DisplayValue from the inherited DataContext.
    /// </summary>
    public VipDurationCounter()
    {
        InitializeComponent();
    }
}
