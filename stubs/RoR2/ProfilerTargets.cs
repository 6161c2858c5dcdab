// Stand-in for the game's SphereSearch and RadialForce steps that only the profiler's probes time
// (kept with their names and NoInlining so a patch is seen).
using System.Runtime.CompilerServices;

namespace RoR2
{
    public partial class SphereSearch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SphereSearch FilterCandidatesByHurtBoxTeam() => this;
    }

    public partial class RadialForce
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyPullToHurtBox() { }
    }
}
