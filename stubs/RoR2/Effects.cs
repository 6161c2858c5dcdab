// Stand-in for the game's effect system (RoR2): the effect catalog, EffectManager with its pools
// of reusable copies (EffectPool on Grumpy.GenericPool), the components on effect prefabs, and
// Wwise event ids. Patch targets keep the IL shape the plug-in's transpilers look for.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public partial class EffectData
    {
        public Vector3 origin;
        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public partial class EffectDef
    {
        public GameObject prefab;
        public bool shouldPool;
        public AssetOrDirectReference<GameObject> _prefabAssetOrDirectReference;
    }

    public partial struct ResourceAvailability
    {
        public bool available;
    }

    public static partial class EffectCatalog
    {
        static EffectDef[] entries = Array.Empty<EffectDef>();
        public static ResourceAvailability availability;
        public static int effectCount => entries.Length;

        public static EffectDef GetEffectDef(EffectIndex effectIndex) =>
            (uint)effectIndex < (uint)entries.Length ? entries[(int)effectIndex] : null;

        /// <summary>The game's content load fills the catalog, which is then available.</summary>
        public static void SetEntries(EffectDef[] newEntries)
        {
            entries = newEntries;
            availability.available = true;
        }
    }

    public static partial class EffectManager
    {
        static readonly Dictionary<GameObject, EffectPool> _EffectPrefabMap = new Dictionary<GameObject, EffectPool>();
        public static bool UsePools = true;
        public static bool DisableAllEffectSpawning;

        // The data copy is the fourth local (ldloc.3) in every build, since the three before it
        // are read on both paths; each copy gets its own clone of it in EffectComponent.effectData.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            // The transmit argument is ignored, so this stub only spawns the effect locally. The
            // game's SpawnEffect with transmit set also sends the effect to clients when running
            // on the server.
            EffectDef effectDef = EffectCatalog.GetEffectDef(effectIndex);
            GameObject prefab = effectDef?.prefab;
            if (!prefab || DisableAllEffectSpawning) return;
            EffectManagerHelper helper = effectDef.shouldPool && UsePools ? GetPooledEffect(prefab, effectData.origin, Quaternion.identity) : null;
            EffectData data = effectData.Clone();
            if (helper)
            {
                EffectComponent component = helper.gameObject.GetComponent<EffectComponent>();
                component.effectData = data.Clone();
                helper.gameObject.SetActive(true);
                helper.Reset(true);
                helper.ResetPostActivate();
                return;
            }
            GameObject copy = UnityEngine.Object.Instantiate(prefab, data.origin, Quaternion.identity);
            copy.GetComponent<EffectComponent>().effectData = data.Clone();
            copy.SetActive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static EffectManagerHelper GetPooledEffect(GameObject inPrefab, Vector3 inPosition, Quaternion inRotation)
        {
            if (!UsePools || !inPrefab) return null;
            if (!_EffectPrefabMap.TryGetValue(inPrefab, out EffectPool pool))
                _EffectPrefabMap[inPrefab] = pool = new EffectPool(inPrefab);
            EffectManagerHelper helper = pool.GetObject();
            helper.transform.SetPositionAndRotation(inPosition, inRotation);
            return helper;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static EffectManagerHelper GetAndActivatePooledEffect(GameObject inPrefab, Vector3 inPosition, Quaternion inRotation)
        {
            EffectManagerHelper helper = GetPooledEffect(inPrefab, inPosition, inRotation);
            if (!helper) return null;
            helper.gameObject.SetActive(true);
            helper.Reset(true);
            helper.ResetPostActivate();
            return helper;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static EffectManagerHelper GetAndActivatePooledEffect(GameObject inPrefab, Transform inTransform, bool inResetLocal)
        {
            EffectManagerHelper helper = GetPooledEffect(inPrefab, inTransform.position, inTransform.rotation);
            if (!helper) return null;
            helper.transform.SetParent(inTransform, !inResetLocal);
            helper.gameObject.SetActive(true);
            helper.Reset(true);
            helper.ResetPostActivate();
            return helper;
        }

        /// <summary>Drops the pools with nothing in use that have been idle for 45 seconds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UnloadOutdatedPools()
        {
            foreach (GameObject prefab in new List<GameObject>(_EffectPrefabMap.Keys))
            {
                EffectPool pool = _EffectPrefabMap[prefab];
                if (pool.InUseCount() > 0 || Time.realtimeSinceStartup - pool.timestamp < 45f) continue;
                pool.Kill();
                _EffectPrefabMap.Remove(prefab);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void KillAllPools()
        {
            foreach (EffectPool pool in _EffectPrefabMap.Values) pool.Kill();
            _EffectPrefabMap.Clear();
            GC.Collect();
        }
    }

    public partial class EffectPool : Grumpy.GenericPool<EffectManagerHelper>
    {
        public readonly GameObject PrefabObject;
        int poolCapacity = 20;
        List<EffectManagerHelper> _OrphanedEffects = new List<EffectManagerHelper>();

        public EffectPool(GameObject prefab) { PrefabObject = prefab; }

        protected override EffectManagerHelper CreateNew()
        {
            GameObject copy = UnityEngine.Object.Instantiate(PrefabObject);
            EffectManagerHelper helper = copy.GetComponent<EffectManagerHelper>();
            if (!helper) helper = copy.AddComponent<EffectManagerHelper>();
            helper.Initialize(this);
            return helper;
        }

        /// <summary>An unfinished copy waits as an orphan; a finished one goes idle, inactive.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ReturnObject(EffectManagerHelper inReturnObject)
        {
            if (!inReturnObject.EffectComplete())
            {
                _OrphanedEffects.Add(inReturnObject);
                return;
            }
            inReturnObject.OnReturnToPool();
            if (PoolCount() >= poolCapacity)
            {
                RemoveObject(inReturnObject);
                UnityEngine.Object.Destroy(inReturnObject.gameObject);
                return;
            }
            inReturnObject.gameObject.SetActive(false);
            base.ReturnObject(inReturnObject);
        }

        internal void Kill()
        {
            foreach (EffectManagerHelper helper in _Pool) UnityEngine.Object.Destroy(helper.gameObject);
            foreach (EffectManagerHelper helper in _InUse) UnityEngine.Object.Destroy(helper.gameObject);
            _Pool.Clear();
            _InUse.Clear();
        }
    }

    /// <summary>Sits on each pooled copy and knows its parts.</summary>
    public partial class EffectManagerHelper : MonoBehaviour
    {
        List<ParticleSystem> _ParticleSystems;
        List<TrailRenderer> _TrailRenderers;
        List<OmniEffect> _OmniEffects;
        VFXAttributes _vfxAttributes;

        public EffectComponent effectComponent { get; private set; }
        public EffectPool OwningPool { get; private set; }

        internal void Initialize(EffectPool pool)
        {
            OwningPool = pool;
            _ParticleSystems = new List<ParticleSystem>(GetComponentsInChildren<ParticleSystem>(true));
            _TrailRenderers = new List<TrailRenderer>(GetComponentsInChildren<TrailRenderer>(true));
            _OmniEffects = new List<OmniEffect>(GetComponentsInChildren<OmniEffect>(true));
            _vfxAttributes = GetComponent<VFXAttributes>();
            effectComponent = GetComponent<EffectComponent>();
        }

        public bool EffectComplete() => true;
        public void OnReturnToPool() { }

        public void StopAllParticleSystems(bool clear)
        {
            foreach (ParticleSystem system in _ParticleSystems)
                system.Stop(true, clear ? ParticleSystemStopBehavior.StopEmittingAndClear : ParticleSystemStopBehavior.StopEmitting);
        }

        /// <summary>Restarts every particle system of the copy: one Stop, Clear and Play call.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reset(bool inActivate)
        {
            for (int i = 0; i < _ParticleSystems.Count; i++)
            {
                ParticleSystem system = _ParticleSystems[i];
                system.Stop();
                system.Clear();
                if (inActivate) system.Play();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetPostActivate() { }

        public void ReturnToPool()
        {
            if (OwningPool != null) OwningPool.ReturnObject(this);
            else Destroy(gameObject);
        }
    }

    public partial class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
    }

    /// <summary>Live effects register here; the secondary systems and lights may be culled.</summary>
    public partial class VFXAttributes : MonoBehaviour
    {
        static readonly List<VFXAttributes> live = new List<VFXAttributes>();
        public static readonly ReadOnlyCollection<VFXAttributes> readonlyVFXList = live.AsReadOnly();
        public ParticleSystem[] secondaryParticleSystem;
        public Light[] optionalLights;

        void OnEnable() => live.Add(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnDisable() => live.Remove(this);
    }

    /// <summary>Picks one of its particle elements by the effect's radius (the x scale).</summary>
    public partial class OmniEffect : MonoBehaviour
    {
        public OmniEffectGroup[] omniEffectGroups;

        [Serializable]
        public partial class OmniEffectElement
        {
            public float maximumValidRadius;
            public ParticleSystem particleSystem;
            public bool particleSystemEmitParticles;
            public Material particleSystemOverrideMaterial;
        }

        [Serializable]
        public partial class OmniEffectGroup
        {
            public OmniEffectElement[] omniEffectElements;
        }
    }

    public partial class AssignRandomMaterial : MonoBehaviour
    {
        public Material[] materials;
    }

    public partial class DestroyOnTimer : MonoBehaviour { }
    public partial class DestroyOnParticleEnd : MonoBehaviour { }
}

namespace RoR2.ContentManagement
{
    /// <summary>An asset given either by address or as a direct reference.</summary>
    public partial class AssetOrDirectReference<T> where T : UnityEngine.Object
    {
        public AssetReferenceT<T> address;
        public T directRef;
    }
}

namespace RoR2.Audio
{
    public partial struct AkEventIdArg
    {
        public readonly uint id;
        AkEventIdArg(uint id) { this.id = id; }

        public static explicit operator AkEventIdArg(uint id) => new AkEventIdArg(id);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static explicit operator AkEventIdArg(string eventName) => new AkEventIdArg(AkSoundEngine.GetIDFromString(eventName));
    }
}

namespace Grumpy
{
    /// <summary>Idle copies on a stack, checked-out ones in a list; timestamp is the last use.</summary>
    public abstract partial class GenericPool<T> where T : class
    {
        protected readonly List<T> _InUse = new List<T>();
        protected readonly Stack<T> _Pool = new Stack<T>();
        public float timestamp { get; set; }
        public List<T> InUse => _InUse;

        public int PoolCount() => _Pool.Count;
        public int InUseCount() => _InUse.Count;
        protected abstract T CreateNew();

        public T GetObject()
        {
            T item = _Pool.Count > 0 ? _Pool.Pop() : CreateNew();
            _InUse.Add(item);
            timestamp = Time.realtimeSinceStartup;
            return item;
        }

        public virtual void ReturnObject(T inReturnObject)
        {
            _InUse.Remove(inReturnObject);
            _Pool.Push(inReturnObject);
            timestamp = Time.realtimeSinceStartup;
        }

        public void RemoveObject(T inObject) => _InUse.Remove(inObject);
    }
}

/// <summary>Wwise: an event's id is the 32-bit FNV-1 hash of its lower-case name.</summary>
public static partial class AkSoundEngine
{
    public static uint GetIDFromString(string in_pszString)
    {
        uint hash = 2166136261;
        foreach (char c in in_pszString.ToLowerInvariant()) hash = (hash * 16777619) ^ (byte)c;
        return hash;
    }
}
