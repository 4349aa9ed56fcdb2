/*
 * Yields the source items with the element between each adjacent pair, so [a, b, c] with x gives
 * a, x, b, x, c, and an empty source yields nothing.
 */
namespace Obratia.Stanza.Helpers;

public static class EnumerableExt
{
    public static IEnumerable<T> Intersperse<T>(this IEnumerable<T> source, T element)
    {
        using var e = source.GetEnumerator();

        if (!e.MoveNext())
        {
            yield break;
        }

        yield return e.Current;

        while (e.MoveNext())
        {
            yield return element;
            yield return e.Current;
        }
    }
}
