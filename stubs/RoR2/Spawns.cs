// Stand-in for the game's spawn side that the stage spawn prewarm reads: the stage and its monster
// list, masters and bodies with their models, skins and elite displays, the elite and master
// catalogs, and the network master preload. Nothing is loaded or sent: the host sets the fields.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class Stage
    {
        public static event Action<Stage> onStageStartGlobal;

        // A stage announces itself once it has started.
        private void Start() { onStageStartGlobal?.Invoke(this); }

        /// <summary>Puts a fresh copy of the master's body prefab in the world.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RespawnCharacter(CharacterMaster characterMaster)
        {
            if (characterMaster && characterMaster.bodyPrefab)
                characterMaster.bodyInstanceObject = Instantiate(characterMaster.bodyPrefab);
        }
    }

    /// <summary>The stage's monster list; the active stage is the instance.</summary>
    public partial class ClassicStageInfo : MonoBehaviour
    {
        public static ClassicStageInfo instance { get; private set; }
        public WeightedSelection<DirectorCard> monsterSelection;

        private void OnEnable() { instance = this; }
        private void OnDisable() { if (instance == this) instance = null; }
    }

    public partial class WeightedSelection<T>
    {
        public ChoiceInfo[] choices = Array.Empty<ChoiceInfo>();
        public int Count => choices.Length;

        public partial struct ChoiceInfo
        {
            public T value;
        }
    }

    public partial class DirectorCard
    {
        public SpawnCard spawnCard;
        public SpawnCard GetSpawnCard() => spawnCard;
    }

    public partial class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
    }

    public partial class CharacterMaster
    {
        public GameObject bodyPrefab;
        public GameObject bodyInstanceObject;
        /// <summary>How often the game was asked to load this master's assets.</summary>
        public int preloadCount;

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public void PreloadAssets() { preloadCount++; }
        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
    }

    public partial class PlayerCharacterMasterController : NetworkBehaviour
    {
        public NetworkUser networkUser;
    }

    public partial class NetworkUser
    {
        public bool isLocalPlayer;
    }

    public partial class CharacterBody
    {
        public bool isChampion;
        public TimedBuff[] timedBuffs = Array.Empty<TimedBuff>();

        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            // A new array each time, so a body copied from a prefab never shares the prefab's.
            Array.Resize(ref timedBuffs, timedBuffs.Length + 1);
            timedBuffs[timedBuffs.Length - 1] = new TimedBuff { buffDef = buffDef, timer = duration };
        }

        public partial struct TimedBuff
        {
            public BuffDef buffDef;
            public float timer;
        }
    }

    public partial class BuffDef : ScriptableObject { }

    public static partial class RoR2Content
    {
        public static partial class Buffs
        {
            public static BuffDef Immune = new BuffDef { name = "bdImmune" };
        }
    }

    public partial class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public partial class CharacterModel : MonoBehaviour
    {
        public ItemDisplayRuleSet itemDisplayRuleSet;
    }

    public partial class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
        public AssetOrDirectReference<RuntimeAnimatorController> animatorControllerRef;
        public AssetOrDirectReference<Avatar> avatarRef;
    }

    public partial class SkinDef : ScriptableObject
    {
        public RuntimeSkin runtimeSkin;
    }

    /// <summary>What a skin swaps in, each entry by asset reference.</summary>
    public partial class RuntimeSkin
    {
        public MeshReplacementTemplate[] meshReplacementTemplates = Array.Empty<MeshReplacementTemplate>();
        public RendererInfoTemplate[] rendererInfoTemplates = Array.Empty<RendererInfoTemplate>();
        public GhostReplacementTemplate[] ghostReplacementTemplates = Array.Empty<GhostReplacementTemplate>();
        public GameObjectActivationTemplate[] gameObjectActivationTemplates = Array.Empty<GameObjectActivationTemplate>();

        public partial struct MeshReplacementTemplate { public AssetOrDirectReference<Mesh> meshReference; }
        public partial struct RendererInfoTemplate { public AssetOrDirectReference<Material> materialReference; }
        public partial struct GhostReplacementTemplate { public AssetOrDirectReference<GameObject> ghostReference; }
        public partial struct GameObjectActivationTemplate { public AssetOrDirectReference<GameObject> prefabReference; }
    }

    public partial class ItemDisplayRuleSet : ScriptableObject
    {
        /// <summary>Indexed by equipment index.</summary>
        public DisplayRuleGroup[] equipmentDisplayRuleGroups = Array.Empty<DisplayRuleGroup>();

        public DisplayRuleGroup GetEquipmentDisplayRuleGroup(EquipmentIndex equipmentIndex)
        {
            var i = (int)equipmentIndex;
            return i >= 0 && i < equipmentDisplayRuleGroups.Length ? equipmentDisplayRuleGroups[i] : default;
        }
    }

    public partial struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
    }

    public partial struct ItemDisplayRule
    {
        public AssetReferenceT<GameObject> followerPrefabAddress;
    }

    public enum EquipmentIndex { None = -1 }
    public enum EliteIndex { }

    public partial class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    public partial class EliteDef : ScriptableObject
    {
        public EquipmentDef eliteEquipmentDef;
        public bool available = true;
        public bool IsAvailable() => available;
    }

    public static partial class EliteCatalog
    {
        public static ResourceAvailability availability;
        public static readonly List<EliteIndex> eliteList = new List<EliteIndex>();
        private static EliteDef[] eliteDefs = Array.Empty<EliteDef>();

        public static EliteDef GetEliteDef(EliteIndex eliteIndex)
        {
            var i = (int)eliteIndex;
            return i >= 0 && i < eliteDefs.Length ? eliteDefs[i] : null;
        }

        /// <summary>The host's part: the game fills the catalog once its content has loaded.</summary>
        public static void SetEliteDefs(EliteDef[] newEliteDefs)
        {
            eliteDefs = newEliteDefs;
            eliteList.Clear();
            for (int i = 0; i < newEliteDefs.Length; i++) eliteList.Add((EliteIndex)i);
            availability.available = true;
        }
    }

    public static partial class MasterCatalog
    {
        /// <summary>Indexed by master index; the host fills it.</summary>
        public static GameObject[] masterPrefabs = Array.Empty<GameObject>();

        public static GameObject GetMasterPrefab(MasterIndex masterIndex)
        {
            return masterIndex.i >= 0 && masterIndex.i < masterPrefabs.Length ? masterPrefabs[masterIndex.i] : null;
        }

        public partial struct MasterIndex
        {
            public readonly int i;
            public MasterIndex(int i) { this.i = i; }
        }
    }
}

namespace RoR2.ContentManagement
{
    public partial class AssetOrDirectReference<T>
    {
        // A direct reference needs no load.
        public bool IsLoaded() => directRef;
    }
}

namespace RoR2.Networking
{
    /// <summary>The client's list of masters the server asked it to load for the coming stage.</summary>
    public static partial class NetworkPreloadManager
    {
        private static readonly HashSet<MasterCatalog.MasterIndex> requestedMasterPreloadsCache = new HashSet<MasterCatalog.MasterIndex>();

        /// <summary>The server's preload message: its masters are only noted here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HandleMasterPreloadMessage(MasterCatalog.MasterIndex[] masterIndices)
        {
            foreach (var index in masterIndices) requestedMasterPreloadsCache.Add(index);
        }

        /// <summary>Loads every requested master at once, then forgets the list.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PreloadRequestedMastersCache()
        {
            foreach (var index in requestedMasterPreloadsCache)
            {
                var prefab = MasterCatalog.GetMasterPrefab(index);
                if (prefab && prefab.TryGetComponent<CharacterMaster>(out var master)) master.PreloadAssets();
            }
            requestedMasterPreloadsCache.Clear();
        }
    }
}
