// Stand-in for the one member of Accord.NET (Accord.Math.Matrix.Count) that BUS calls.
// Accord.NET is not served by the package registry here, so this small project takes its
// place: it counts the elements of an array for which a predicate holds, and nothing else.
using System;

namespace Accord.Math
{
    public static class Matrix
    {
        public static int Count<T>(T[] data, Func<T, bool> func)
        {
            int count = 0;
            foreach (T item in data)
                if (func(item))
                    count++;
            return count;
        }
    }
}
