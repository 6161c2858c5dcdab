// Stand-in for UNet's per-object network update, which the profiler's probes time. No traffic.
using System.Runtime.CompilerServices;

namespace UnityEngine.Networking
{
    public partial class NetworkIdentity
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UNetUpdate() { }
    }
}
