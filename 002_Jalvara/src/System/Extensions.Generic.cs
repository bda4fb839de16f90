/*
 * Lets a KeyValuePair be split into its key and value by deconstruction.
 */
using System.Collections.Generic;

namespace System;

partial class Extensions
{
    public static void Deconstruct<T1, T2>(this KeyValuePair<T1, T2> pair, out T1 item1, out T2 item2)
    {
        item1 = pair.Key;
        item2 = pair.Value;
    }
}
