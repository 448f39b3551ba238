/*
 * Keeps each value in a ConcurrentDictionary together with the UTC time it was added. TryGetValue
 * hands the value out only while its age is below the lifetime given to the constructor. Add
 * replaces any earlier value under the key and restarts its age.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace StorePlugin
{
    /// <summary>
    /// A cache whose items are forgotten once they are older than its lifetime.
    /// </summary>
    public class InMemoryCache<TKey, TValue>(TimeSpan lifetime) where TKey : notnull
    {
        private readonly ConcurrentDictionary<TKey, (TValue Value, DateTime AddedAt)> _items = new();

        public bool TryGetValue(TKey key, [MaybeNullWhen(false)] out TValue value)
        {
            // Expired items are only hidden, not removed, until Add overwrites them or Clear
            // empties the cache; a zero lifetime hides every item.
            if (_items.TryGetValue(key, out var item) && DateTime.UtcNow - item.AddedAt < lifetime)
            {
                value = item.Value;
                return true;
            }
            value = default;
            return false;
        }

        public void Add(TKey key, TValue value)
        {
            _items[key] = (value, DateTime.UtcNow);
        }

        public void Clear()
        {
            _items.Clear();
        }
    }
}
