/*
 * Contract for copying content within a given window, reporting success through the returned task.
 */
using System.Threading.Tasks;
using Avalonia.Controls;

namespace DravaTix.Desktop.Services;

public interface ICopyService
{
    Task<bool> OnCopyAsync(Window window, string content);
}
