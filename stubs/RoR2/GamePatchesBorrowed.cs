// Stand-in for the game's master-to-body link, which the scoreboard patch reads and the spawn
// prewarm part owns.
using UnityEngine;

namespace RoR2
{
    public partial class CharacterMaster
    {
        public GameObject bodyInstanceObject;
        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
    }
}
