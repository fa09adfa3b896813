// Stand-in for the maker's Agent.Common library: only the member that src/ calls.
using System;

namespace Agent.Common.TypeExtensions
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// Returns a new array without the element at index.
        /// </summary>
        public static T[] RemoveAt<T>(this T[] source, int index)
        {
            T[] result = new T[source.Length - 1];
            Array.Copy(source, 0, result, 0, index);
            Array.Copy(source, index + 1, result, index, source.Length - index - 1);
            return result;
        }
    }
}
