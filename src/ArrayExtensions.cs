/*
 * Shuffles arrays and lists in place with a forward Fisher–Yates pass, both overloads drawing from
 * one shared static Random.
 */
using System;
using System.Collections.Generic;

namespace Norvilin.Robobase
{
    public static class ArrayExtensions
    {
        private static readonly Random rng = new Random();
        public static void Shuffle<T>(this T[] array)
        {
            int n = array.Length;
            for (int i = 0; i < n; i++)
            {
                // r falls in [i, n-1]: for n = 4 and i = 1, Next(3) gives 0 to 2, so r is 1 to 3,
                // and r == i leaves the slot as it is.
                int r = i + rng.Next(n - i);
                T t = array[i];
                array[i] = array[r];
                array[r] = t;
            }
        }
        public static void Shuffle<T>(this List<T> list)
        {
            int n = list.Count;
            for (int i = 0; i < n; i++)
            {
                int r = i + rng.Next(n - i);
                T t = list[i];
                list[i] = list[r];
                list[r] = t;
            }
        }
    }
}
