// Stand-in for the Unity asset types that a game skin points at, the asset base class, and the
// address text of an Addressables reference. They hold nothing else.
namespace UnityEngine
{
    public partial class ScriptableObject : Object { }
    public partial class Avatar : Object { }
    public partial class RuntimeAnimatorController : Object { }
}

namespace UnityEngine.AddressableAssets
{
    public partial class AssetReference
    {
        public virtual string AssetGUID => m_AssetGUID;
    }
}
