/*
 * Declares asynchronous dialog display and closing, each optionally targeted by an identifier
 * string.
 */
using System.Threading.Tasks;

namespace DravaTix.Desktop.Services;

public interface IDialogService
{
    Task ShowDialogAsync(object content, string? identifier = null, bool isPriority = false);
    void Close(string? identifier = null);
}
