using System;
using System.Collections.Concurrent;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    /// <summary>Потокобезопасный набор идентификаторов заказов.</summary>
    public sealed class OrderIdSet
    {
        /// <summary>Паттерн ConcurrentBag плохо подходит для этого: нам часто нужно точно проверить наличие конкретного Id —
        /// через словарь это O(1).</summary>
        private readonly ConcurrentDictionary<Guid, byte> items = new ConcurrentDictionary<Guid, byte>();

        /// <summary>
        /// Returns false if the id is already present.
        /// </summary>
        public bool Add(Guid id) => items.TryAdd(id, 0);

        public bool Contains(Guid id) => items.ContainsKey(id);

        /// <summary>
        /// Returns false if the id was not present.
        /// </summary>
        public bool Remove(Guid id) => items.TryRemove(id, out _);

        public void Clear() => items.Clear();

        public int Count => items.Count;
    }
}
