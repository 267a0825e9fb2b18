/*
 * Disposes each non-null element of a sequence in enumeration order; null entries are skipped
 * rather than throwing.
 */
using System;
using System.Collections.Generic;

namespace Empires.Gui.DirectX
{
    internal static class DisposableUtils
    {
        public static void DisposeAll<T>(this IEnumerable<T> items) where T : IDisposable
        {
            foreach (T item in items)
            {
                if (item != null)
                {
                    item.Dispose();
                }
            }
        }
    }
}
