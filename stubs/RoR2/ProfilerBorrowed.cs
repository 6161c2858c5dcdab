// Stand-in, simplest shape, for game members that other parts own but the profiler needs to
// compile: the methods its probes time (kept with their names and NoInlining so a patch is seen),
// the run instance and the body list a Hitch Watch row counts. Drop at merge for the owners' own.
using System.Collections.Generic;
using System.Collections.ObjectModel;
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

    public static partial class EffectManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit) { }
    }

    public partial class SmoothTrailMesh
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        void LateUpdate() { }
    }

    public partial class Run
    {
        public static Run instance { get; set; }
    }

    public partial class CharacterBody
    {
        static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = new ReadOnlyCollection<CharacterBody>(instancesList);
        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);
    }
}
