using System;
using System.Collections.Generic;

namespace TORDEVAN;

/// <summary>
/// Provides utility extension methods for collections.
/// </summary>
public static class Extension
{
    /// <summary>
    /// Modifies each element of the list in-place using the provided projection function.
    /// </summary>
    /// <param name="source">The list to modify.</param>
    /// <param name="projection">The transformation function to apply to each element.</param>
    public static void ModifyEach<T>(this IList<T> source, Func<T, T> projection)
    {
        // Each element is replaced through the indexer, so a fixed-size array works but a
        // read-only list rejects the first write.
        for (int i = 0; i < source.Count; i++)
            source[i] = projection(source[i]);
    }
}
