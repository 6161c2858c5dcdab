using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ROR_O.patches {
    /// <summary>
    /// A table that FixedConditionalWeakTableManager can shrink from its background thread.
    /// </summary>
    internal interface IFixedConditionalWeakTable {
        void Shrink();
    }

    /// <summary>
    /// Attaches a value to each key without keeping the key alive, like ConditionalWeakTable, but
    /// keys are compared by identity (Unity's == would call a destroyed object equal to null and to
    /// every other destroyed one) and entries of collected keys are dropped by Shrink.
    /// </summary>
    internal sealed class FixedConditionalWeakTable<TKey, TValue> : IFixedConditionalWeakTable
        where TKey : class
        where TValue : class, new() {
        sealed class Entry {
            public WeakReference<TKey> Key;
            public TValue Value;
        }

        /// <summary>
        /// Entries by the key's identity hash; GetOrCreateValue runs on the game's thread and
        /// Shrink on the manager's, so both lock.
        /// </summary>
        readonly object gate = new object();
        readonly Dictionary<int, List<Entry>> entriesByHash = new Dictionary<int, List<Entry>>();

        public FixedConditionalWeakTable() {
            FixedConditionalWeakTableManager.Register(this);
        }

        public TValue GetOrCreateValue(TKey key) {
            int hash = RuntimeHelpers.GetHashCode(key);
            lock(gate) {
                if(!entriesByHash.TryGetValue(hash, out List<Entry> entries))
                    entriesByHash.Add(hash, entries = new List<Entry>(1));
                foreach(Entry entry in entries)
                    if(entry.Key.TryGetTarget(out TKey existing) && ReferenceEquals(existing, key))
                        return entry.Value;
                var value = new TValue();
                entries.Add(new Entry { Key = new WeakReference<TKey>(key), Value = value });
                return value;
            }
        }

        public void Shrink() {
            lock(gate) {
                var emptied = new List<int>();
                foreach(KeyValuePair<int, List<Entry>> pair in entriesByHash) {
                    pair.Value.RemoveAll(entry => !entry.Key.TryGetTarget(out _));
                    if(pair.Value.Count == 0)
                        emptied.Add(pair.Key);
                }
                foreach(int hash in emptied)
                    entriesByHash.Remove(hash);
            }
        }
    }
}
