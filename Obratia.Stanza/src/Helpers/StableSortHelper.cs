/*
 * Sorts a span or list in place while keeping equal items in their input order. Each item is
 * paired with its original index, and the pairs are sorted with a comparer that falls back to the
 * index on ties, carrying the items along with them. The extension method takes a Comparison
 * delegate, and the generic class uses T's own CompareTo. Both borrow the pair buffer from the
 * shared ArrayPool and hand it back in a finally block.
 */
using System.Buffers;
using System.Runtime.InteropServices;

namespace Obratia.Stanza.Helpers;

/// <summary>
/// Provide stable, fast sorting capability for algorithms that are okay
/// being "disqualified" when they return equivalent sort keys
/// 
/// The default implementation of sort in .net is not stable, and operates
/// by return 0 if one object is not greater than another.  Switching to
/// IComparable may support some basic sorts, but is not ideal.
/// 
/// -https://learn.microsoft.com/en-us/dotnet/api/system.array.sort?redirectedfrom=MSDN#System_Array_Sort_System_Array_System_Collections_IComparer_
/// -https://stackoverflow.com/questions/1678898/why-isnt-array-sort-stable (other other answers/versions in .net)
/// </summary>
public static class StableSortHelper
{
	/// <summary>
	/// Wraps the caller's delegate so that ties fall back to input position, then sorts the span in
	/// place.
	/// </summary>
	public static void StableSort<T>(this Span<T> values, Comparison<T> comparison)
	{
		StableSort(values, new StabilizingComparer<T>(comparison));
	}

	/// <summary>
	/// Rent may return an array longer than values, so only the first values.Length slots are
	/// filled and sorted, and slots past that are never read; an empty span changes nothing.
	/// </summary>
	private static void StableSort<T>(Span<T> values, StabilizingComparer<T> comparer)
	{
		// This is only a reference, so returning doesn't mean that the pool can give our reference out
		var fixedValues = ArrayPool<KeyValuePair<int, T>>.Shared.Rent(values.Length);
		try
		{
			// Initialize our pair list with Key=index, Value=the unsorted item, note that
			// we use a KVP array instead of a list, because list will always Resize when over capacity;
			// whereas ArrayPool has been configured to never resize.  The result here is that list
			// would allocate the full 'pool size' instead of using its pooled memory.
			for (var i = 0; i < values.Length; i++)
			{
				// Keys run from 0 to Length-1 and are all distinct, which lets the comparer treat
				// two different pairs as equal only when they are the same slot.
				fixedValues[i] = new(i, values[i]);
			}

			// Sort the pairs array (which reorders it), with Value as the control, but using Key as
			// the tie-breaker, such that the input list is then converted to sorted and stable order.  Note
			// that we pass in a limited length span that is EXACTLY the size of our values array.
			var pairsSpan = fixedValues.AsSpan(0, values.Length);
			// Span.Sort with an items span reorders values in lockstep with the pairs, which is
			// how the sorted order reaches the caller. For example, sorting [b1, a, b2] by letter
			// builds the pairs (0,b1), (1,a), (2,b2); b1 and b2 tie, index 0 precedes 2, and the
			// result is [a, b1, b2].
			pairsSpan.Sort(values, comparer);
		}
		finally
		{
			// We return the array to the pool even though we don't replace it with new values.
			ArrayPool<KeyValuePair<int, T>>.Shared.Return(fixedValues);
		}
	}

	private sealed class StabilizingComparer<T> : IComparer<KeyValuePair<int, T>>
	{
		private readonly Comparison<T> _comparison;
		public StabilizingComparer(Comparison<T> comparison)
		{
			_comparison = comparison;
		}

		public int Compare(KeyValuePair<int, T> x, KeyValuePair<int, T> y)
		{
			// The caller's comparison must be consistent (antisymmetric and transitive), or the
			// sort order is undefined even with the index tie-break.
			var compareResult = _comparison(x.Value, y.Value);
			if (compareResult == 0)
			{
				// If the two items are technically equal, we return as
				// the compare result, the comparison of their keys, which
				// causes items with smaller keys to 'come first'.  By giving
				// all keys a unique value, this causes the sort to become stable
				// as items that are equal will be arranged by their unique keys.
				return x.Key.CompareTo(y.Key);
			}
			else
			{
				// If the items are not considered equal, we can return the ordering
				// as normal (this doesn't break stability).
				return compareResult;
			}
		}
	}
}

/// <summary>
/// Provide stable, fast sorting capability for algorithms that are okay
/// being "disqualified" when they return equivalent sort keys
/// 
/// The default implementation of sort in .net is not stable, and operates
/// by return 0 if one object is not greater than another.  Switching to
/// IComparable may support some basic sorts, but is not ideal.
/// 
/// -https://learn.microsoft.com/en-us/dotnet/api/system.array.sort?redirectedfrom=MSDN#System_Array_Sort_System_Array_System_Collections_IComparer_
/// -https://stackoverflow.com/questions/1678898/why-isnt-array-sort-stable (other other answers/versions in .net)
/// </summary>
public abstract class StableSortHelper<T> where T : IComparable<T>
{
	/// <summary>
	/// Holds no state, so one instance per closed T serves every call, including concurrent ones.
	/// </summary>
	private static readonly StabilizingComparer<T> Comparer = new();

	public static void StableSort(List<T> values)
	{
		// Sorts the list's backing storage directly, so the list must not be added to or removed
		// from until the sort returns.
		StableSort(CollectionsMarshal.AsSpan(values));
	}

	/// <summary>
	/// Works the same way as the delegate-based extension, except that the order comes from
	/// T.CompareTo.
	/// </summary>
	public static void StableSort(Span<T> values)
	{
		// This is only a reference, so returning doesn't mean that the pool can give our reference out
		var fixedValues = ArrayPool<KeyValuePair<int, T>>.Shared.Rent(values.Length);
		try
		{
			// Initialize our pair list with Key=index, Value=the unsorted item, note that
			// we use a KVP array instead of a list, because list will always Resize when over capacity;
			// whereas ArrayPool has been configured to never resize.  The result here is that list
			// would allocate the full 'pool size' instead of using its pooled memory.
			for (var i = 0; i < values.Length; i++)
			{
				fixedValues[i] = new(i, values[i]);
			}

			// Sort the pairs array (which reorders it), with Value as the control, but using Key as
			// the tie-breaker, such that the input list is then converted to sorted and stable order.  Note
			// we pass in a limited length span that is EXACTLY the size of our values array.
			var pairsSpan = fixedValues.AsSpan(0, values.Length);
			pairsSpan.Sort(values, Comparer);
		}
		finally
		{
			// We return the array to the pool even though we don't replace it with new values.
			ArrayPool<KeyValuePair<int, T>>.Shared.Return(fixedValues);
		}
	}

	private sealed class StabilizingComparer<TComparable> : IComparer<KeyValuePair<int, TComparable>>
		where TComparable : IComparable<TComparable>
	{
		public int Compare(KeyValuePair<int, TComparable> x, KeyValuePair<int, TComparable> y)
		{
			// CompareTo is called on the left item, so a null reference-type item here throws
			// NullReferenceException.
			var compareResult = x.Value.CompareTo(y.Value);
			if (compareResult == 0)
			{
				// If the two items are technically equal, we return as
				// the compare result, the comparison of their keys, which
				// causes items with smaller keys to 'come first'.  By giving
				// all keys a unique value, this causes the sort to become stable
				// as items that are equal will be arranged by their unique keys.
				return x.Key.CompareTo(y.Key);
			}
			else
			{
				// If the items are not considered equal, we can return the ordering
				// as normal (this doesn't break stability).
				return compareResult;
			}
		}
	}
}
