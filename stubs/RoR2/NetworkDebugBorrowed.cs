// Stand-in for the game's player master controller, which the network debug overlay reads and
// the spawn prewarm part owns.
namespace RoR2
{
    public partial class CharacterMaster
    {
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
    }

    public partial class PlayerCharacterMasterController : UnityEngine.Networking.NetworkBehaviour
    {
        public NetworkUser networkUser;
    }
}
