/*
 * Flattens a tree depth-first in pre-order: each item is yielded before its descendants, and a
 * null children result marks a leaf. The selector is invoked twice for each item that has
 * children.
 */
namespace Tallatix.Sbr.OsAgent.Infrastructure.Extensions;

public static class IEnumerableExtensions
{
    public static IEnumerable<T> GetObjectRecursive<T>(this IEnumerable<T> objects, Func<T, IEnumerable<T>?> childrenSelector)
    {
        foreach (var item in objects)
        {
            yield return item;
            if (childrenSelector(item) is not null)
            {
                foreach (var child in childrenSelector(item)!.GetObjectRecursive(childrenSelector))
                {
                    yield return child;
                }
            }
        }
    }
}
