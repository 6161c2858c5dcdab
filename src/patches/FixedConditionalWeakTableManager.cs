/*
 * Holds weak references to registered tables and shrinks the live ones from one background thread.
 * The first registration starts the thread. It wakes every two seconds but works only after a new
 * generation-2 collection. Dead references are dropped, and the thread exits once the list is
 * empty, all under Gate.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ROR_O.patches {
    /// <summary>
    /// Keeps each table smaller after keys have died without checking tables during allocations.
    /// </summary>
    internal static class FixedConditionalWeakTableManager {
        const int ShrinkDelayMilliseconds = 2000;
        static readonly object Gate = new object();
        static readonly List<WeakReference<IFixedConditionalWeakTable>> Tables = new List<WeakReference<IFixedConditionalWeakTable>>();
        static int lastCollectionCount;

        public static void Register(IFixedConditionalWeakTable table) {
            lock(Gate) {
                // An empty list means no cleanup thread is running. The loop exits only while
                // holding Gate with the list empty, so the next registration starts a new thread.
                if(Tables.Count == 0) {
                    var thread = new Thread(ShrinkLoop) { IsBackground = true, Name = "ROR-O weak table cleanup" };
                    thread.Start();
                }
                Tables.Add(new WeakReference<IFixedConditionalWeakTable>(table));
            }
        }

        static void ShrinkLoop() {
            while(true) {
                Thread.Sleep(ShrinkDelayMilliseconds);
                int collectionCount = GC.CollectionCount(2);
                // Keys can only have died after a collection, so an unchanged gen-2 count skips
                // the pass.
                if(collectionCount == lastCollectionCount)
                    continue;
                lastCollectionCount = collectionCount;
                lock(Gate) {
                    // Walking backwards keeps the remaining indexes valid after RemoveAt.
                    for(int i = Tables.Count - 1; i >= 0; i--)
                        if(!Tables[i].TryGetTarget(out IFixedConditionalWeakTable table))
                            Tables.RemoveAt(i);
                    else
                        table.Shrink();
                    if(Tables.Count == 0)
                        return;
                }
            }
        }
    }
}
