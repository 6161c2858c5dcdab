// Stand-in for Unity's UNet NetworkManager: no traffic; the host says whether a scene is loading.
namespace UnityEngine.Networking
{
    public partial class NetworkManager : MonoBehaviour
    {
        public static bool IsSceneLoadingAsynchronously { get; set; }
    }
}
