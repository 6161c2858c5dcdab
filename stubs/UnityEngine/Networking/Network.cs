// Stand-in for Unity's UNet networking types. There is no traffic: the host sets whether this
// game is the server, and the types hold what the plug-in reads.
namespace UnityEngine.Networking
{
    public partial class NetworkBehaviour : MonoBehaviour { }

    public partial class NetworkIdentity : MonoBehaviour { }

    public static partial class NetworkServer
    {
        public static bool active { get; set; }
    }
}
