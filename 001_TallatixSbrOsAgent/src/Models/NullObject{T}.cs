/*
 * Wraps one value and reports whether that value is null.
 */
namespace Tallatix.Sbr.OsAgent.Models;

public class NullObject<T>
{
    public NullObject(T value)
    {
        Value = value;
    }

    public T Value { get; }

    /// <summary>
    /// Always false when T is a non-nullable value type.
    /// </summary>
    public bool IsNull => Value == null;
}
