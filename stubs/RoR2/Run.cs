// Stand-in for the game's run and its list of live bodies, which several parts read.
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
        static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = new ReadOnlyCollection<CharacterBody>(instancesList);
        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);
    }
}
