/*
 * Lists every declared enum member whose bits are all set in the value. A zero-valued member
 * always matches, because HasFlag with zero is true.
 */
namespace Tallatix.Sbr.OsAgent.Infrastructure.Extensions;

public static class EnumExtensions
{
    public static IEnumerable<T> GetFlags<T>(this T e) where T : struct, Enum
    {
        var flags = Enum.GetValues<T>();

        foreach (var flag in flags)
        {
            if (e.HasFlag(flag))
            {
                yield return flag;
            }
        }
    }
}
