using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CalsaLin
{
    public static class FunctionalExtensions
    {
        public static IEnumerable<R> Map<T, R>( this IEnumerable<T> items, Func<T, R> proj )
        {
            // Each element is projected into its own slot of an array. For [1,2,3] with x*2 the
            // result is [2,4,6], so source order is kept. proj runs for every element before this
            // method returns, last element first.
            var source = items.ToList();
            var result = new R[source.Count];
            for ( int i = source.Count - 1; i >= 0; i-- ) result[i] = proj( source[i] );
            return result;
        }
        public static IEnumerable<T> Filter<T>( this IEnumerable<T> items, Func<T, bool> pred )
        {
            // pred runs once per element, last to first, before the method returns, and kept
            // elements stay in source order.
            var source = items.ToList();
            var keep = new bool[source.Count];
            for ( int i = source.Count - 1; i >= 0; i-- ) keep[i] = pred( source[i] );
            return source.Where( ( c, i ) => keep[i] ).ToList();
        }
        /// <summary>
        /// The source is read at once and other only when the result is, so [1,2].Append([3])
        /// gives [1,2,3].
        /// </summary>
        public static IEnumerable<T> Append<T>( this IEnumerable<T> source, IEnumerable<T> other )
        {
            return source.ToList().Concat( other );
        }
        /// <summary>
        /// The inner sequences follow one another, so [[1,2],[3]] gives [1,2,3]. The inner
        /// sequences are only enumerated when the result is.
        /// </summary>
        public static IEnumerable<T> Flatten<T>( this IEnumerable<IEnumerable<T>> items )
        {
            return items.ToList().SelectMany( c => c );
        }
        /// <summary>
        /// Without a seed, Aggregate throws InvalidOperationException on an empty source.
        /// </summary>
        public static TSource Reduce<TSource>( this IEnumerable<TSource> source, Func<TSource, TSource, TSource> func )
        {
            return source.Aggregate( func );
        }
        public static TAccumulate Reduce<TSource, TAccumulate>( this IEnumerable<TSource> source, TAccumulate seed, Func<TAccumulate, TSource, TAccumulate> func )
        {
            return source.Aggregate( seed, func );
        }
        public static TResult Reduce<TSource, TAccumulate, TResult>( this IEnumerable<TSource> source, TAccumulate seed, Func<TAccumulate, TSource, TAccumulate> func, Func<TAccumulate, TResult> resultSelector )
        {
            return source.Aggregate( seed, func, resultSelector );
        }
        /// <summary>
        /// Uses &amp; rather than &amp;&amp;, so every fact is combined. An empty list gives true
        /// here and false from Or.
        /// </summary>
        public static bool And( params bool[] facts )
        {
            return facts.Aggregate(true, ( m, x ) => m & x );
        }
        public static bool Or( params bool[] facts )
        {
            return facts.Aggregate(false, ( m, x ) => m | x );
        }
        /// <summary>
        /// Pairing stops at the shorter collection, so the new List holds min(xs.Count, ys.Count)
        /// items.
        /// </summary>
        public static ICollection<TZ> Zip<TX, TY, TZ>( this ICollection<TX> xs, ICollection<TY> ys, Func<TX, TY, TZ> func )
        {
            return Enumerable.Zip( xs, ys, ( x, y ) => new { x, y } ).Aggregate(new List<TZ>(), ( m, p ) => { m.Add( func( p.x, p.y ) ); return m; });
        }
        public static T Into<T>( this T obj, Func<T, T> fun )
        {
            return fun( obj );
        }
        /// <summary>
        /// Sorts a copy with the default comparer, so the input is untouched. List.Sort does not
        /// keep the order of equal items.
        /// </summary>
        public static IEnumerable<T> FSort<T>( this IEnumerable<T> items )
        {
            var list = new List<T>( items );
            list.Sort();
            return list;
        }
        /// <summary>
        /// Reverses a copy, so the input is untouched.
        /// </summary>
        public static IEnumerable<T> FReverse<T>( this IEnumerable<T> items )
        {
            var list = new List<T>( items );
            list.Reverse();
            return list;
        }
    }

    public static class ImmutableExtensionMethods
    {
        /// <summary>
        /// Removes all of the items from the BlockingCollection.
        /// </summary>
        /// <typeparam name="T">Specifies the type of elements stored in the collection.</typeparam>
        /// <param name="blockingCollection">BlockingCollection to be cleared.</param>
        public static void Clear<T>( this BlockingCollection<T> blockingCollection )
        {
            // TryTake without a timeout returns false as soon as the collection is empty, which
            // ends the loop. Items added meanwhile by other threads may or may not be removed.
            ArgumentNullException.ThrowIfNull(blockingCollection, nameof(blockingCollection));

            while ( blockingCollection.TryTake(out _) ) ;
        }

        /// <summary>
        /// Removes all of the items from the ConcurrentQueue.
        /// </summary>
        /// <typeparam name="T">Specifies the type of elements stored in the collection.</typeparam>
        /// <param name="concurrentQueue">ConcurrentQueue to be cleared.</param>
        public static void Clear<T>( this ConcurrentQueue<T> concurrentQueue )
        {
            ArgumentNullException.ThrowIfNull(concurrentQueue, nameof(concurrentQueue));

            while ( concurrentQueue.TryDequeue(out _) ) ;
        }
    }
}
