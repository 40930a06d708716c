/*
 * Replaces each list element with the projection's result for it, writing back through the indexer
 * in index order.
 */
using System;
using System.Collections.Generic;

namespace TORDEVAN
{
    public static class Extension
    {
        /// <summary>
        /// Modify each element in place
        /// </summary>
        public static void ModifyEach<T>(this IList<T> source, Func<T, T> projection)
        {
            for (int i = 0; i < source.Count; i++)
                source[i] = projection(source[i]);
        }
    }
}
