/*
 * Small array helpers: ToArray copies a collection into a new array sized by its Count, and
 * ArrayUtilities<T>.Empty is one shared zero-length array per element type.
 */
using System.Collections.Generic;

namespace GaltaVan.Collections
{
    public static class ArrayUtilities
    {
        public static T[] ToArray<T>( ICollection<T> collection )
        {
            T[] result = new T[collection.Count];
            collection.CopyTo( result, 0 );
            return result;
        }
    }

    public static class ArrayUtilities<T>
    {
        /// <summary>
        /// A shared empty array.
        /// </summary>
        public static readonly T[] Empty = new T[0];
    }
}
