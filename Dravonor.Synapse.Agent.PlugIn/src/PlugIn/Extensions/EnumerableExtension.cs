using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravonor.Synapse.Agent.PlugIn.Extensions
{
	/// <summary>
	/// Extensions for IEnumerable<> and List<> 
	/// </summary>
	public static class EnumerableExtension
	{
		/// <summary>
		/// Returns the first element of the sequence that satisfies a condition or a default value if no such element is found.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="source">An System.Collections.Generic.IEnumerable`1 to return the first element of.</param>
		/// <param name="predicate">A function to test each element for a condition.</param>
		/// <param name="defaultValue">The default value to return if there is no value found.</param>
		/// <returns>
		/// <paramref name="defaultValue"/> if source is empty or if no element passes the test specified by predicate;
		/// otherwise, the first element in source that passes the test specified by predicate.
		/// </returns>
		public static T FirstOr<T>(this IEnumerable<T> source, Func<T, bool> predicate, T defaultValue)
		{
			T candidate = source.FirstOrDefault(predicate);

			// A match equal to default(T), such as 0 for int, cannot be told apart from no match,
			// so defaultValue is returned in that case too.
			if (!Equals(candidate, default(T)) && candidate != null)
				return candidate;
			
			return defaultValue;
		}

		/// <summary>
		/// Returns the first element of the sequence that satisfies a condition or a default value if no such element is found.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="source">An System.Collections.Generic.IEnumerable`1 to return the first element of.</param>
		/// <param name="predicate">A function to test each element for a condition.</param>
		/// <param name="defaultValue">The default value to return if there is no value found.</param>
		/// <returns>
		/// <paramref name="defaultValue"/> if source is empty or if no element passes the test specified by predicate;
		/// otherwise, the first element in source that passes the test specified by predicate.
		/// </returns>
		public static T FirstOr<T>(this List<T> source, Func<T, bool> predicate, T defaultValue)
		{
			// Overload for List<T>. It behaves exactly like the IEnumerable version above.
			T candidate = source.FirstOrDefault(predicate);

			if (!Equals(candidate, default(T)) && candidate != null)
				return candidate;

			return defaultValue;
		}
	}
}
