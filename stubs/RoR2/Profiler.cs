// Stand-in for the game types that only the profiler (Hitch Watch and its probes) reads: the
// players, stage, run and camera rigs a row describes, and the game methods it times. Instance
// lists fill as the components are enabled; the values a running game would produce are plain
// fields the host sets.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class NetworkUser
    {
        static readonly List<NetworkUser> instancesList = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = new ReadOnlyCollection<NetworkUser>(instancesList);
        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);
    }

    public partial class Stage
    {
        public static Stage instance { get; set; }
        public SceneDef sceneDef;
    }

    public partial class SceneDef : ScriptableObject
    {
        public string baseSceneName;
    }

    public partial class Run
    {
        /// <summary>Seconds the run has gone on (the host's part).</summary>
        public float runSeconds;
        public float GetRunStopwatch() => runSeconds;
    }

    public partial class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instancesList = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = new ReadOnlyCollection<CameraRigController>(instancesList);
        public Camera uiCam;
        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);
    }

    public partial class SceneCamera : MonoBehaviour { }

    public partial class EquipmentSlot : NetworkBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool FireTeamWarCry() => true;
    }

    public partial class OrbEffectSingleton : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update() { }
    }
}

namespace RoR2.CharacterAI
{
    public partial class BaseAI : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ManagedFixedUpdate() { }
    }
}

namespace RoR2.Navigation
{
    public partial class NodeGraphNavigationSystem
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateAgent() { }
    }
}
