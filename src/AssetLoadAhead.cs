#nullable disable
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace ROR_O
{
    /// <summary>
    /// Warms Addressable assets in the background while the game screen still reads "Loading…".
    ///
    /// Requests are held rather than started in the same frame, and are started later by the
    /// readiness pump within its remaining per-frame budget.
    /// </summary>
    internal static class AssetLoadAhead
    {
        private sealed class Slot
        {
            public AssetReference Reference;
            public AsyncOperationHandle<UnityEngine.Object> Handle;
            public bool Started;
        }

        private static readonly Dictionary<string, Slot> slots = new Dictionary<string, Slot>();
        private static readonly Queue<string> order = new Queue<string>();
        private static bool startFailed;

        /// <summary>Requests the asset's bundle ahead of when something will need it. Idempotent.</summary>
        internal static void Enqueue(AssetReference reference)
        {
            if (reference == null || !reference.RuntimeKeyIsValid()) return;
            // References with the same runtime key share one slot.
            string key = reference.RuntimeKey.ToString();
            if (slots.ContainsKey(key)) return;

            slots[key] = new Slot { Reference = reference };
            order.Enqueue(key);
        }

        /// <summary>Releases a warm-up handle once its own consumer has taken delivery of the asset.</summary>
        internal static void Release(AssetReference reference)
        {
            if (reference == null || !reference.RuntimeKeyIsValid()) return;
            string key = reference.RuntimeKey.ToString();
            if (!slots.TryGetValue(key, out Slot slot) || slot == null) return;

            slots.Remove(key);
            if (slot.Started && slot.Handle.IsValid()) Addressables.Release(slot.Handle);
        }

        /// <summary>True when there is nothing to wait for, or a started warm-up handle is invalid or complete.</summary>
        internal static bool IsSettled(AssetReference reference)
        {
            if (reference == null || !reference.RuntimeKeyIsValid()) return true;
            // An untracked reference, or one still waiting in the queue, reports unsettled, so
            // callers keep waiting until the pump starts it.
            if (!slots.TryGetValue(reference.RuntimeKey.ToString(), out Slot slot) || slot == null || !slot.Started) return false;
            if (!slot.Handle.IsValid()) return true;
            return slot.Handle.IsDone;
        }

        internal static void ReleaseAll()
        {
            foreach (var kvp in slots)
            {
                Slot slot = kvp.Value;
                if (slot != null && slot.Started && slot.Handle.IsValid()) Addressables.Release(slot.Handle);
            }
            slots.Clear();
            order.Clear();
        }

        /// <summary>Starts queued loads within the readiness pump's remaining budget.</summary>
        internal static void Pump(long frameStart, int alreadyProcessed)
        {
            int processed = alreadyProcessed;
            while (order.Count > 0)
            {
                // Checked before the first start because the caller may already have spent the
                // budget.
                if (LoadingPhase.BudgetExpired(frameStart, processed)) break;

                string key = order.Dequeue();
                // Keys released while still queued, or queued twice after a release and
                // re-enqueue, stay in the queue and are dropped here.
                if (!slots.TryGetValue(key, out Slot slot) || slot == null || slot.Started || slot.Reference == null)
                    continue;

                try
                {
                    slot.Handle = Addressables.LoadAssetAsync<UnityEngine.Object>(slot.Reference);
                    slot.Started = true;
                    slot.Reference = null;
                }
                catch (System.Exception e)
                {
                    // A failed start is still marked started with a default handle, so IsSettled
                    // sees an invalid handle and reports settled instead of blocking forever, and
                    // the slot is never retried.
                    slot.Started = true;
                    slot.Handle = default;
                    slot.Reference = null;
                    // Only the first failure is logged; ReleaseAll does not reset this flag.
                    if (!startFailed)
                    {
                        startFailed = true;
                        RORO.GlobalLogger?.LogWarning($"Asset load did not start: {e.Message}");
                    }
                    continue;
                }
                // Failed starts are not counted against the budget.
                processed++;
                if (LoadingPhase.BudgetExpired(frameStart, processed)) break;
            }
        }
    }
}
