using System;
using System.Collections.Generic;
using System.Linq;

namespace Modest.Collections
{
	/// <summary>
	/// Collection helpers.
	/// </summary>
	public static class Extensions
	{
		/// <summary>Adds all items to a collection.</summary>
		public static void AddAll<T>(this ICollection<T> collection, IEnumerable<T> items)
		{
			foreach (var item in items)
				collection.Add(item);
		}

		/// <summary>Projects the items into an array.</summary>
		public static TResult[] SelectArray<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector) => items.Select(selector).ToArray();
	}
}
