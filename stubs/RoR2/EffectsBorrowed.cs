// Stand-in for game members the effects part reads but other parts own (Run, CharacterBody), in
// their simplest shape; dropped at merge when the owner's versions arrive.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace RoR2
{
    public partial class Run
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunDestroyGlobal;

        void OnEnable() => instance = this;
        void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this) instance = null;
        }
    }

    public partial class CharacterBody
    {
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = new List<CharacterBody>().AsReadOnly();
    }
}
