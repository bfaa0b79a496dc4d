// Stand-in for HandyControl's HandyControl.Tools.Extension (the package is not served here):
// only the ForEach that DebugService calls.
using System;
using System.Collections.Generic;

namespace HandyControl.Tools.Extension
{
    public static class EnumerableExtension
    {
        public static void ForEach<T>(this IEnumerable<T> enumerable, Action<T> action)
        {
            foreach (T item in enumerable)
                action(item);
        }
    }
}
