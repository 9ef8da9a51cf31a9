/*
 * Small extension helpers over lists, strings and objects, each a single call into the base
 * library.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvriTia.Extensions
{
    public static class ExtensionMethods
    {
        public static List<List<T>> ChunkBy<T>(this List<T> source, int chunkSize)
        {
            // For 5 items and a size of 2, this gives lists of 2, 2 and 1 items.
            return source.Chunk(chunkSize).Select(x => x.ToList()).ToList();
        }

        public static string RemoveLast(this string text)
        {
            // Throws on an empty string.
            return text.Substring(0, text.Length - 1);
        }

        public static int ToInt(this string text)
        {
            return int.Parse(text);
        }

        public static bool IsDBNull(this object value)
        {
            return Convert.IsDBNull(value);
        }
    }
}
