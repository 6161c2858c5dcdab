// Stand-in for the game code that the small game patches change: the sphere search over hurt
// boxes and the radial force that uses it, the item inventory display, the scoreboard strip, the
// chat box and its log, and the smooth trail mesh. There is no physics: a sphere search finds the
// active hurt boxes whose position lies within its radius. The UI holds what it would show.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace RoR2
{
    public partial class HurtBox
    {
        public HealthComponent healthComponent;
    }

    public partial class SphereSearch
    {
        public Vector3 origin;
        public float radius;
        private readonly SearchData searchData = new SearchData();

        private struct Candidate
        {
            public float distanceSqr;
            public HurtBox hurtBox;
        }

        // The candidates found, and a mapping that the filters reorder and shorten.
        private sealed class SearchData
        {
            private Candidate[] candidatesBuffer = Array.Empty<Candidate>();
            private int[] candidatesMapping = Array.Empty<int>();
            private int candidatesCount;

            public void Refresh(Vector3 origin, float radius)
            {
                // The game's search queries physics colliders through a layer mask. This stub
                // instead measures each HurtBox's transform position from the origin, and a box
                // exactly on the radius is kept: with radius 3, a box 3 units away gives 9 ≤ 9.
                candidatesBuffer = UnityEngine.Object.FindObjectsOfType<HurtBox>()
                    .Select(hurtBox => new Candidate { hurtBox = hurtBox, distanceSqr = (hurtBox.transform.position - origin).sqrMagnitude })
                    .Where(candidate => candidate.distanceSqr <= radius * radius)
                    .ToArray();
                candidatesCount = candidatesBuffer.Length;
                candidatesMapping = Enumerable.Range(0, candidatesCount).ToArray();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void OrderByDistance()
            {
                int[] sorted = candidatesMapping.Take(candidatesCount).OrderBy(i => candidatesBuffer[i].distanceSqr).ToArray();
                Array.Copy(sorted, candidatesMapping, candidatesCount);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void FilterByHurtBoxHealthComponents()
            {
                int kept = 0;
                for (int i = 0; i < candidatesCount; i++)
                    if (candidatesBuffer[candidatesMapping[i]].hurtBox.healthComponent) candidatesMapping[kept++] = candidatesMapping[i];
                candidatesCount = kept;
            }

            // Keeps the first hurt box of each health component.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void FilterByHurtBoxEntitiesDistinct()
            {
                FilterByHurtBoxHealthComponents();
                var seen = new HashSet<HealthComponent>();
                int kept = 0;
                for (int i = 0; i < candidatesCount; i++)
                    if (seen.Add(candidatesBuffer[candidatesMapping[i]].hurtBox.healthComponent)) candidatesMapping[kept++] = candidatesMapping[i];
                candidatesCount = kept;
            }

            public void GetHurtBoxes(List<HurtBox> dest)
            {
                for (int i = 0; i < candidatesCount; i++) dest.Add(candidatesBuffer[candidatesMapping[i]].hurtBox);
            }
        }

        public SphereSearch RefreshCandidates() { searchData.Refresh(origin, radius); return this; }
        public SphereSearch OrderCandidatesByDistance() { searchData.OrderByDistance(); return this; }
        public SphereSearch FilterCandidatesByDistinctHurtBoxEntities() { searchData.FilterByHurtBoxEntitiesDistinct(); return this; }
        public SphereSearch GetHurtBoxes(List<HurtBox> dest) { searchData.GetHurtBoxes(dest); return this; }
    }

    public partial class RadialForce
    {
        public float radius;

        // The pull's targets: one hurt box per body within the radius, nearest first.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SearchForTargets(List<HurtBox> dest)
        {
            new SphereSearch { origin = transform.position, radius = radius }
                .RefreshCandidates().OrderCandidatesByDistance().FilterCandidatesByDistinctHurtBoxEntities().GetHurtBoxes(dest);
        }
    }

    public enum ItemIndex { }

    public partial class ItemDef : ScriptableObject
    {
        public bool hidden;
    }

    public static partial class ItemCatalog
    {
        public static ItemDef[] itemDefs = Array.Empty<ItemDef>();
        public static ItemDef GetItemDef(ItemIndex itemIndex) => (uint)itemIndex < (uint)itemDefs.Length ? itemDefs[(int)itemIndex] : null;
    }

    public partial class ItemMask
    {
        private readonly HashSet<ItemIndex> items = new HashSet<ItemIndex>();
        public bool Contains(ItemIndex itemIndex) => items.Contains(itemIndex);
    }

    public partial class Inventory : UnityEngine.Networking.NetworkBehaviour
    {
        public bool inventoryDisabled;
        public int[] itemStacks = Array.Empty<int>();
        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
    }

    public partial class Language
    {
        public static string currentLanguageName { get; set; } = "en";
    }

    public static partial class Chat
    {
        private static readonly List<string> log = new List<string>();
        public static readonly ReadOnlyCollection<string> readOnlyLog = log.AsReadOnly();
        public static event Action onChatChanged;

        public static void AddMessage(string message)
        {
            log.Add(message);
            onChatChanged?.Invoke();
        }
    }

    public partial class SmoothTrailMesh
    {
        public struct Point
        {
            public Vector3 vertex1;
            public Vector3 vertex2;
            public float time;
        }

        public Queue<Point> pointsQueue = new Queue<Point>();
        public Mesh mesh;
        public bool fadeVertexAlpha;

        // The trail rebuilds its mesh every frame (a profiler probe times this).
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            if (mesh != null && pointsQueue.Count >= 2) GenerateMesh();
        }

        // Two vertices a point, two triangles a segment; only the first vertex of a point is
        // coloured, and with fading its alpha falls from 1 at the newest point to 0 at the oldest.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GenerateMesh()
        {
            int count = pointsQueue.Count;
            var vertices = new Vector3[count * 2];
            var uvs = new Vector2[count * 2];
            var colors = new Color[count * 2];
            var triangles = new int[(count - 1) * 6];
            float now = Time.time;
            float span = now - pointsQueue.Peek().time;
            int v = 0;
            foreach (Point point in pointsQueue)
            {
                float ratio = (now - point.time) / span;
                vertices[v] = point.vertex1;
                uvs[v] = new Vector2(1f, ratio);
                colors[v] = new Color(1f, 1f, 1f, fadeVertexAlpha ? 1f - ratio : 1f);
                v++;
                vertices[v] = point.vertex2;
                uvs[v] = new Vector2(0f, ratio);
                v++;
            }
            for (int i = 0; i < count - 1; i++)
            {
                int s = i * 2;
                triangles[i * 6] = s;
                triangles[i * 6 + 1] = s + 1;
                triangles[i * 6 + 2] = s + 2;
                triangles[i * 6 + 3] = s + 3;
                triangles[i * 6 + 4] = s + 2;
                triangles[i * 6 + 5] = s + 1;
            }
            mesh.Clear();
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.colors = colors;
            mesh.RecalculateBounds();
        }
    }
}

namespace RoR2.UI
{
    public partial class HUD : MonoBehaviour { }

    public partial class ItemInventoryDisplay : MonoBehaviour
    {
        public Inventory inventory;
        private bool updateRequestPending;
        private ItemIndex[] itemOrder = Array.Empty<ItemIndex>();
        private int itemOrderCount;
        private int[] itemStacks;
        private int[] itemRentalStacks;
        private ItemMask disabledItems;
        // What the last rebuild laid out: one icon a shown item, with its stack. A rebuild makes
        // a new array.
        public (ItemIndex item, int count)[] icons = Array.Empty<(ItemIndex, int)>();

        // What the inventory's change event calls: copies the inventory and asks for a rebuild.
        public void OnInventoryChanged()
        {
            itemOrder = inventory.itemAcquisitionOrder.ToArray();
            itemOrderCount = itemOrder.Length;
            itemStacks = (int[])inventory.itemStacks.Clone();
            updateRequestPending = true;
        }

        private void LateUpdate()
        {
            if (updateRequestPending) UpdateDisplay();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateDisplay()
        {
            updateRequestPending = false;
            var shown = new List<(ItemIndex, int)>();
            for (int i = 0; i < itemOrderCount && !(inventory && inventory.inventoryDisabled); i++)
            {
                ItemDef itemDef = ItemCatalog.GetItemDef(itemOrder[i]);
                int stack = itemStacks[(int)itemOrder[i]];
                if (itemDef != null && !itemDef.hidden && stack > 0) shown.Add((itemOrder[i], stack));
            }
            icons = shown.ToArray();
        }
    }

    public partial class ScoreboardStrip : MonoBehaviour
    {
        private CharacterMaster master;
        public CharacterBody userBody;
        // Counts the refreshes of the strip's name, portrait and items, which a screen would redraw.
        public int refreshes;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMaster(CharacterMaster newMaster)
        {
            master = newMaster;
            userBody = newMaster ? newMaster.GetBody() : null;
            refreshes++;
        }
    }

    public partial class ChatBox : MonoBehaviour
    {
        public struct LanguageAdjustedLineCount
        {
            public string languageAffected;
            public int limitedLines;
        }

        public TMP_InputField messagesText;
        public bool allowExpandedChatbox;
        public LanguageAdjustedLineCount[] languageAffectedbyLineCounts;
        private bool _showInput;
        private float fadeTimer;

        public bool showInput
        {
            get => _showInput;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _showInput = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable()
        {
            Chat.onChatChanged += OnChatChangedHandler;
            BuildChat();
            ScrollToBottom();
        }

        private void OnDisable() => Chat.onChatChanged -= OnChatChangedHandler;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() => fadeTimer += Time.deltaTime;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnChatChangedHandler()
        {
            ResetFadeTimer();
            if (enabled)
            {
                BuildChat();
                ScrollToBottom();
            }
        }

        // The whole log, one message a line.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BuildChat()
        {
            messagesText.text = string.Join("\n", Chat.readOnlyLog);
            RebuildChatRects();
        }

        private void ResetFadeTimer() => fadeTimer = 0f;
        private void RebuildChatRects() { }
        public void ScrollToBottom() { }
    }
}
