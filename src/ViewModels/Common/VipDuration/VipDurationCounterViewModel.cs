/*
 * Holds one duration cell, with its numeric value and its zero-padded display text, and raises
 * change notifications for both.
 */
using ReactiveUI;

namespace DravaTix.Desktop.ViewModels.Common.VipDuration;

public class VipDurationCounterViewModel : ViewModelBase
{
    private int _value;
    private string _displayValue;

    public int Value
    {
        get => _value;
        set => this.RaiseAndSetIfChanged(ref _value, value);
    }

    public string DisplayValue
    {
        get => _displayValue;
        set => this.RaiseAndSetIfChanged(ref _displayValue, value);
    }
}
