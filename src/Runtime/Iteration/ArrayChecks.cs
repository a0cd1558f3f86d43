/*
 * Tests whether an array holds at least one element.
 */
using System;
using System.Runtime.InteropServices;

namespace Runtime.Iteration
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal static class ArrayChecks
    {
        internal static bool HasItems<T>(T[] array)
        {
            // A null array throws ArgumentNullException instead of returning false.
            if (array == null)
            {
                throw new ArgumentNullException();
            }
            bool result = !(array.Length == 0);
            return result;
        }
    }
}
