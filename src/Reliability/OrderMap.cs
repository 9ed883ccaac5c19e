/*
 * A locked dictionary from Guid to T in which every stored and returned value passes through the
 * copy function. With a copying function, callers never share the stored instance; the default
 * identity function shares it. Each member takes the same monitor. Enumeration walks an array
 * snapshot taken under it, so later changes don't affect an enumeration already running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    /// <summary>Потокобезопасная карта состояний заказов. Чтение и запись выполняются под внутренним монитором,
    /// так что коллекция не может быть повреждена конкурентной модификацией.</summary>
    public sealed class OrderMap<T> : IEnumerable<KeyValuePair<Guid, T>>
    {
        readonly object gate = new object();
        readonly Dictionary<Guid, T> items = new Dictionary<Guid, T>();
        readonly Func<T, T> copy;

        public OrderMap(Func<T, T> copy = null) { this.copy = copy ?? (x => x); }

        /// <summary>
        /// The getter throws KeyNotFoundException for an absent key, as Dictionary does.
        /// </summary>
        public T this[Guid key] { get { lock (gate) return copy(items[key]); } set { lock (gate) items[key] = copy(value); } }

        public int Count { get { lock (gate) return items.Count; } }

        public bool ContainsKey(Guid key) { lock (gate) return items.ContainsKey(key); }

        public void Clear() { lock (gate) items.Clear(); }

        public bool TryAdd(Guid key, T value)
        {
            lock (gate)
            {
                if (items.ContainsKey(key)) return false;
                items.Add(key, copy(value));
                return true;
            }
        }

        public bool TryGetValue(Guid key, out T value)
        {
            lock (gate)
            {
                if (items.TryGetValue(key, out var stored)) { value = copy(stored); return true; }
                value = default;
                return false;
            }
        }

        public bool TryRemove(Guid key, out T value)
        {
            lock (gate)
            {
                if (!items.TryGetValue(key, out var stored)) { value = default; return false; }
                value = copy(stored);
                items.Remove(key);
                return true;
            }
        }

        /// <summary>Удаляет запись только после проверки того же согласованного состояния, из которого она была выбрана.</summary>
        public bool RemoveWhen(Guid key, Func<T, bool> remove)
        {
            lock (gate)
            {
                if (!items.TryGetValue(key, out var stored)) return false;
                var snapshot = copy(stored);
                // The predicate sees a copy. When it returns false, a copy of that snapshot,
                // including any changes the predicate made, is stored back. The result is true
                // whenever the key existed, whether or not it was removed.
                if (remove(snapshot)) items.Remove(key); else items[key] = copy(snapshot);
                return true;
            }
        }

        public IEnumerator<KeyValuePair<Guid, T>> GetEnumerator()
        {
            // ToArray builds the copies inside the lock; the returned enumerator then runs without
            // it.
            lock (gate) return items.Select(x => new KeyValuePair<Guid, T>(x.Key, copy(x.Value))).ToArray().AsEnumerable().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
