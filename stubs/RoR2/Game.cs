// Stand-in for the game (RoR2): the types that several parts of the plug-in use, with the game's
// base types. Each part adds the members it calls in its own file.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterBody : NetworkBehaviour { }
    public partial class CharacterMaster : NetworkBehaviour { }
    public partial class HealthComponent : NetworkBehaviour { }
    public partial class HurtBox : MonoBehaviour { }
    public partial class NetworkUser : NetworkBehaviour { }
    public partial class Run : NetworkBehaviour { }
    public partial class Stage : NetworkBehaviour { }
    public partial class SphereSearch { }
    public partial class RadialForce : MonoBehaviour { }
    public partial class SmoothTrailMesh : MonoBehaviour { }
    public partial class RoR2Application : MonoBehaviour { }
    public static partial class PlatformSystems { }
    public static partial class EffectManager { }
    public partial class EffectData { }
    public enum EffectIndex { }
}
