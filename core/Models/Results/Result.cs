/*
 * A backend answer's typed data; Data is the type's default, such as null, when absent.
 */
namespace ZalvaviaVPNLite.Core.Models.Results;

public class Result<T> : Base.Result
{
    public T Data { get; set; } = default!;
}
