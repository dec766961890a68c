namespace CleanArchitecture.Application.Common.Models;

/// <summary>
/// The result of a service call: its data, whether it succeeded, and the errors when it did not.
/// </summary>
public class Response<T>
{
    public Response()
    {
        Succeeded = true;
    }

    public Response(T data) : this(data, true)
    {
    }

    /// <summary>
    /// The optional errors also keep a call with a target-typed <c>new() { ... }</c> list bound to
    /// the errors constructor below.
    /// </summary>
    public Response(T data, bool succeeded, List<string>? errors = null)
    {
        Data = data;
        Succeeded = succeeded;
        ErrorList = errors ?? new();
    }

    public Response(T data, List<string> errors)
    {
        Data = data;
        ErrorList = errors;
    }

    public T Data { get; set; }
    public bool Succeeded { get; set; }
    public List<string> ErrorList { get; set; } = new();
}
