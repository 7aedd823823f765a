/*
 * Holds one process-wide static map from string keys to integer counts.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;

internal class CounterRegistry
{
    /// <summary>
    /// Starts null until something assigns it.
    /// </summary>
    internal static Dictionary<string, int> Counters;
}
