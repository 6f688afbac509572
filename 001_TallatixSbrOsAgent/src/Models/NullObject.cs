/*
 * Holds either a value, or an original value with its exception; IsNull tests only Value, not
 * Exception.
 */
namespace Tallatix.Sbr.OsAgent.Models;

public class NullObject<T, TOriginal>
{
	public T? Value { get; }
	public TOriginal? OriginalValue { get; }
	public Exception? Exception { get; }

	public NullObject(T? value)
	{
		Value = value;
	}

	public NullObject(TOriginal? originalValue, Exception exception)
	{
		OriginalValue = originalValue;
		Exception = exception;
	}

	public bool IsNull => Value == null;
}
