/*
 * Holds one combo box entry as a pair of an integer value and its display text.
 */
namespace DravaTix.Desktop.Models;
public class ComboBoxItemData
{
    public ComboBoxItemData(int value, string content)
    {
        Value = value;
        Content = content;
    }
    public int Value { get; set; }
    public string Content { get; set; }
}
