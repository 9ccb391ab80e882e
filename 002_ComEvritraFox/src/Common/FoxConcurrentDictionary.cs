/*
 * Adds nothing to ConcurrentDictionary; it only gives it an internal name.
 */
using System.Collections.Concurrent;

namespace Com.Evritra.Fox.Common
{
    internal class FoxConcurrentDictionary<TKey, TValue> : ConcurrentDictionary<TKey, TValue>
    {
    }
}
