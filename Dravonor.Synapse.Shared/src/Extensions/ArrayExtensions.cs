using System;
using System.Linq;

namespace Dravonor.Synapse.Shared.Extensions
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// Removes the first element from an array and returns the first element and the remaining array.
        /// </summary>
        /// <param name="ary">The array.</param>
        /// <returns>The shifted array.</returns>
        public static (string, string[]) Shift(this string[] ary)
        {
            string first = ary[0];
            int length = ary.Length - 1;
            Array.Copy(ary, 1, ary, 0, length);
            Array.Resize(ref ary, length);
            return (first, ary);
        }
    }
}
