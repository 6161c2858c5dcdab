// Stand-in for the Steam side (Facepunch.Steamworks client, lobby and P2P sessions, Steamworks
// CSteamID) and the game's types the network debug overlay reads: ally cards, lobby name labels,
// the lobby manager, Steam connections and their RTT. No traffic: lobby member data is kept in
// memory per member, and the host sets each peer's session state and RTT.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Steamworks
{
    public partial struct CSteamID
    {
        public ulong ID;
        public CSteamID(ulong id) { ID = id; }
        public bool isValid => ID != 0UL;
    }
}

namespace Facepunch.Steamworks
{
    public partial class Client
    {
        public static Client Instance { get; set; }
        public ulong SteamId { get; set; }
        public Lobby Lobby { get; }
        public Networking Networking { get; } = new Networking();
        public Client() { Lobby = new Lobby(this); }
    }

    public partial class Lobby
    {
        readonly Client client;
        // Each member's data by key; a member is in the lobby while it has an entry.
        public readonly Dictionary<ulong, Dictionary<string, string>> MemberData = new Dictionary<ulong, Dictionary<string, string>>();
        public Lobby(Client client) { this.client = client; }

        // Zero while in no lobby.
        public ulong CurrentLobby { get; set; }
        public bool IsValid => CurrentLobby != 0UL;
        public ulong Owner { get; set; }
        public int NumMembers => MemberData.Count;
        public LobbyData CurrentLobbyData { get; } = new LobbyData();

        public string GetMemberData(ulong steamID, string key) =>
            MemberData.TryGetValue(steamID, out var data) && data.TryGetValue(key, out string value) ? value : "";

        // Steam lets a member write only its own data.
        public void SetMemberData(string key, string value)
        {
            if (!MemberData.TryGetValue(client.SteamId, out var data)) MemberData[client.SteamId] = data = new Dictionary<string, string>();
            data[key] = value;
        }

        public partial class LobbyData
        {
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            public string GetData(string key) => Data.TryGetValue(key, out string value) ? value : "";
        }
    }

    public partial class Networking
    {
        public partial struct P2PSessionState
        {
            public byte ConnectionActive, Connecting, UsingRelay, P2PSessionError;
            public int BytesQueuedForSend, PacketsQueuedForSend;
        }

        // The session state of each peer, as the host sets it.
        public readonly Dictionary<ulong, P2PSessionState> Sessions = new Dictionary<ulong, P2PSessionState>();

        public bool GetP2PSessionState(ulong steamIDRemote, ref P2PSessionState pConnectionState) =>
            Sessions.TryGetValue(steamIDRemote, out pConnectionState);
    }
}

namespace RoR2
{
    public partial class RoR2Application
    {
        public static string buildId = "1.3.1";
        public static string GetBuildId() => buildId;
    }

    public abstract partial class LobbyManager { }

    public partial class SteamworksLobbyManager : LobbyManager
    {
        public CSteamID serverId;
    }

    public static partial class PlatformSystems
    {
        public static LobbyManager lobbyManager;
    }

    public partial struct NetworkUserId
    {
        public CSteamID steamId;
    }

    public partial class NetworkUser
    {
        public NetworkUserId id;
    }
}

// The game's ChildLocator is in the global namespace.
public partial class ChildLocator : MonoBehaviour { }

namespace RoR2.UI
{
    public partial class AllyCardController : MonoBehaviour
    {
        public TMP_Text nameLabel;
        public LayoutElement layoutElement;
        public CharacterMaster sourceMaster;
        public RectTransform rectTransform => (RectTransform)transform;

        // The game writes the card from its master here; the host sets the label itself.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateInfo() { }
    }

    public partial class AllyCardManager : MonoBehaviour
    {
        // The layout pass stacks the cards; here it leaves them where the host put them.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLayoutVertical() { }
    }

    public partial class SocialUsernameLabel : MonoBehaviour
    {
        public CSteamID userId;

        // The game writes the user's name here; the host sets the label itself.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh() { }
    }
}

namespace RoR2.Networking
{
    public partial class SteamNetworkConnection : NetworkConnection
    {
        public CSteamID steamId;
    }

    public partial class NetworkManagerSystem : NetworkManager
    {
        // The client's round trip to the server, in seconds.
        public float clientRttFrame;
    }

    public static partial class RttManager
    {
        // Each connection's round trip in milliseconds, as the host sets it.
        public static readonly Dictionary<NetworkConnection, float> Rtts = new Dictionary<NetworkConnection, float>();

        public static float GetConnectionRTTInMilliseconds(NetworkConnection connection) =>
            Rtts.TryGetValue(connection, out float rtt) ? rtt : 0f;
    }
}
