/*
 * Pairs a value with an exception; any non-null exception marks the result as failed.
 */
namespace Tallatix.Sbr.OsAgent.Models;

public class ExceptionObject<T>
{
	public T Value { get; }
	public Exception Exception { get; }

	public bool IsFailed => Exception != null;

	public ExceptionObject(T value, Exception exception)
	{
		Value = value;
		Exception = exception;
	}
}
