/*
 * Holds one list box entry as a pair of an integer value and its display text.
 */
namespace DravaTix.Desktop.Models;

public class ListBoxItemData
{
    public ListBoxItemData(int  value, string content)
    {
        Value = value;
        Content = content;
    }
    public int Value { get; set; }
    public string Content { get; set; }
}
