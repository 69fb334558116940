/*
 * Lazily yields at most count items from a sequence: zero yields none, and a negative count yields
 * all.
 */
using System.Collections.Generic;

namespace Server.Services.Replication
{
    public static class BufferUtils
    {
        public static IEnumerable<T> EnumerableFirst<T>(this IEnumerable<T> list, int count)
        {
            foreach (T t in list)
            {
                if (count-- == 0)
                    break;
                yield return t;
            }

        }       
    }
}
