/*
 * Exercises the version tags and network debug overlay that the plugin appends to ally cards and
 * lobby list rows. A Session builds a three-member lobby, sets up either the server side or a
 * client linked to the host, and gives each remote player a card whose name label is rewritten
 * through UpdateInfo. The tests run frames with PluginHost.Frames, change lobby member data or P2P
 * session states, and then read back label text and layout heights. Expected strings come from
 * Version and Link, so the markup format is written once. End must run after every test, because
 * it resets the static network state that the next test reads.
 */
using System.Collections.Generic;
using System.Reflection;
using Facepunch.Steamworks;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

namespace ROR_O.Tests
{
    public class NetworkDebugTests
    {
        /// <summary>
        /// Steam ids of the three members; Blue is the color of a matching version and of every
        /// link line, Red that of a version that differs from the local build.
        /// </summary>
        private const ulong Local = 100, Host = 200, Peer = 300;
        private const string Blue = "A9C3D4", Red = "FF5C5C";
        /// <summary>
        /// Static and only ever incremented, so each Session gets a lobby id no earlier session
        /// used.
        /// </summary>
        private static ulong nextLobby = 7000;

        /// <summary>
        /// A lobby of the local player, a host and one more peer, with an ally card per remote
        /// player stacked under one manager. The local player hosts or is a client of Host.
        /// </summary>
        private sealed class Session
        {
            internal readonly Client Client = new Client { SteamId = Local };
            internal readonly GameObject Manager = new GameObject("ally cards", typeof(RectTransform), typeof(AllyCardManager));
            internal readonly Dictionary<ulong, AllyCardController> Cards = new Dictionary<ulong, AllyCardController>();
            internal readonly List<GameObject> Objects = new List<GameObject>();
            internal Lobby Lobby => Client.Lobby;

            internal Session(bool localHosts)
            {
                PluginHost.Start();
                Objects.Add(Manager);
                Client.Instance = Client;
                Lobby.CurrentLobby = ++nextLobby;
                Lobby.Owner = localHosts ? Local : Host;
                // Every member starts with an empty data dictionary, so tests can write or remove
                // keys such as roro_ver directly.
                foreach (ulong id in new[] { Local, Host, Peer }) Lobby.MemberData[id] = new Dictionary<string, string>();
                NetworkServer.active = localHosts;
                if (localHosts)
                {
                    // As host, each remote member gets a server connection carrying its Steam id;
                    // the local player gets none here.
                    foreach (ulong id in new[] { Host, Peer }) NetworkServer.connections.Add(new SteamNetworkConnection { steamId = new CSteamID(id) });
                }
                else
                {
                    var system = Add(new GameObject("network manager")).AddComponent<NetworkManagerSystem>();
                    // The manager's client field is private, so reflection installs a client whose
                    // connection carries the host's id.
                    typeof(NetworkManager).GetField("client", BindingFlags.Instance | BindingFlags.NonPublic)
                        .SetValue(system, new NetworkClient { connection = new SteamNetworkConnection { steamId = new CSteamID(Host) } });
                    NetworkManager.singleton = system;
                }
                // Cards exist only for the remote members, added in Host then Peer order, which is
                // their vertical order under the manager.
                foreach (ulong id in new[] { Host, Peer }) Cards[id] = Card(id);
            }

            private GameObject Add(GameObject go) { Objects.Add(go); return go; }

            private AllyCardController Card(ulong steamId)
            {
                var user = Add(new GameObject("user")).AddComponent<NetworkUser>();
                user.id = new NetworkUserId { steamId = new CSteamID(steamId) };
                var master = Add(new GameObject("master", typeof(CharacterMaster), typeof(PlayerCharacterMasterController)));
                master.GetComponent<PlayerCharacterMasterController>().networkUser = user;
                var card = new GameObject("card", typeof(RectTransform), typeof(AllyCardController), typeof(LayoutElement)).GetComponent<AllyCardController>();
                card.transform.SetParent(Manager.transform, false);
                // Each card starts 40 high with a matching preferred height, so its growth to 60
                // with a link line and its return can be measured.
                card.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 40f);
                card.layoutElement = card.GetComponent<LayoutElement>();
                card.layoutElement.preferredHeight = 40f;
                card.sourceMaster = master.GetComponent<CharacterMaster>();
                card.nameLabel = new GameObject("name", typeof(RectTransform), typeof(TMP_Text)).GetComponent<TMP_Text>();
                card.nameLabel.transform.SetParent(card.transform, false);
                card.nameLabel.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 200f);
                // Show already runs UpdateInfo here, so a new card carries whatever the plugin
                // appends from the start.
                Show(card, "player " + steamId);
                return card;
            }

            /// <summary>The game writes the name and updates the card.</summary>
            internal string Show(AllyCardController card, string name)
            {
                // The returned text is the name plus whatever UpdateInfo appended, which the tests
                // compare against Version and Link markup.
                card.nameLabel.text = name;
                card.UpdateInfo();
                return card.nameLabel.text;
            }

            internal string Text(ulong steamId) => Cards[steamId].nameLabel.text;

            /// <summary>A lobby list row, 30 high, whose name label the game refreshes.</summary>
            internal SocialUsernameLabel LobbyLabel(ulong steamId, string name)
            {
                // The row sits in a vertical layout group and starts 30 high, so a later height of
                // 50 shows the same 20-unit growth as the cards.
                var list = Add(new GameObject("lobby list", typeof(RectTransform), typeof(VerticalLayoutGroup)));
                var row = new GameObject("row", typeof(RectTransform));
                row.transform.SetParent(list.transform, false);
                ((RectTransform)row.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 30f);
                var label = new GameObject("name", typeof(RectTransform), typeof(TMP_Text), typeof(SocialUsernameLabel));
                label.transform.SetParent(row.transform, false);
                ((RectTransform)label.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 200f);
                label.GetComponent<TMP_Text>().text = name;
                label.GetComponent<SocialUsernameLabel>().userId = new CSteamID(steamId);
                return label.GetComponent<SocialUsernameLabel>();
            }

            internal void End()
            {
                // The overlay is switched off and a frame run before the statics are cleared, so
                // that frame still sees the lobby and client; the second frame runs with
                // everything cleared and destroyed.
                SteamP2PSettings.DebugOverlayEntry.Value = false;
                PluginHost.Frames(1);
                Client.Instance = null;
                NetworkServer.active = false;
                NetworkServer.connections.Clear();
                NetworkManager.singleton = null;
                RttManager.Rtts.Clear();
                foreach (GameObject go in Objects) Object.DestroyImmediate(go);
                PluginHost.Frames(1);
            }
        }

        /// <summary>
        /// Version wraps the text in a leading space, a 70% size tag and a color tag; Link starts a
        /// new line at 62% size, always in Blue.
        /// </summary>
        private static string Version(string color, string version) => " <size=70%><color=#" + color + ">" + version + "</color></size>";
        private static string Link(string text) => "\n<size=62%><color=#" + Blue + ">" + text + "</color></size>";

        private static void SetSession(Client client, ulong id, bool active, bool connecting = false, bool relay = false, byte error = 0, int bytes = 0, int packets = 0)
        {
            // Each call replaces the whole state for that id, so any flag or count not passed
            // becomes zero.
            client.Networking.Sessions[id] = new Networking.P2PSessionState
            {
                ConnectionActive = (byte)(active ? 1 : 0), Connecting = (byte)(connecting ? 1 : 0), UsingRelay = (byte)(relay ? 1 : 0),
                P2PSessionError = error, BytesQueuedForSend = bytes, PacketsQueuedForSend = packets
            };
        }

        [Fact]
        public void VersionsAreExchangedAndShownAfterNames()
        {
            var s = new Session(localHosts: false);
            try
            {
                string build = RoR2Application.GetBuildId();
                // The host has written no version: the lobby's build id stands for it.
                s.Lobby.CurrentLobbyData.Data["build_id"] = build;
                PluginHost.Frames(1);
                Assert.Equal(build, s.Lobby.GetMemberData(Local, "roro_ver"));

                // The peer has sent nothing yet: its name stays plain while its version is awaited.
                Assert.Equal("Host" + Version(Blue, build), s.Show(s.Cards[Host], "Host"));
                Assert.Equal("Bob", s.Show(s.Cards[Peer], "Bob"));

                // After 310 frames with no roro_ver from the peer, the wait ends and the peer is
                // tagged with the placeholder text in Blue instead of a version.
                PluginHost.Frames(310);
                Assert.Equal("Bob" + Version(Blue, "нет данных"), s.Show(s.Cards[Peer], "Bob"));

                // 1.0.9 differs from the local build id, so once it arrives the tag turns Red.
                s.Lobby.MemberData[Peer]["roro_ver"] = "1.0.9";
                PluginHost.Frames(65);
                Assert.Equal("Bob" + Version(Red, "1.0.9"), s.Show(s.Cards[Peer], "Bob"));

                SocialUsernameLabel label = s.LobbyLabel(Peer, "Bob");
                // A lobby row gets the same tag as the card, read from the same member data.
                label.Refresh();
                Assert.Equal("Bob" + Version(Red, "1.0.9"), label.GetComponent<TMP_Text>().text);

                // A lost version of our own is written again by the periodic check.
                s.Lobby.MemberData[Local].Remove("roro_ver");
                PluginHost.Frames(310);
                Assert.Equal(build, s.Lobby.GetMemberData(Local, "roro_ver"));
            }
            finally { s.End(); }
        }

        [Fact]
        public void ClientShowsItsLinkAndTheHostsReportRefreshingAndGrowingTheCards()
        {
            var s = new Session(localHosts: false);
            try
            {
                string build = RoR2Application.GetBuildId();
                s.Lobby.MemberData[Host]["roro_ver"] = build;
                s.Lobby.MemberData[Peer]["roro_ver"] = build;
                ((NetworkManagerSystem)NetworkManager.singleton).clientRttFrame = 0.0834f;
                // The client round trip of 0.0834 s set above shows as 83 ms on the host's link
                // line.
                SetSession(s.Client, Host, active: true);
                // The host reports the peer on relay with 1.5 KB queued; the malformed entries after
                // it (a sign, too few fields) are skipped.
                s.Lobby.MemberData[Host]["roro_net"] = "1|300,5,1536,0,120|300,-1,0,0,5|300,1,0";
                // Parsing the host's first entry: 1536 bytes is 1536 / 1024 = 1.5 KB and 120 is
                // the peer's round trip, so Bob's line reads to host · 120 ms · relay · up · q 1.5
                // KB.
                s.Show(s.Cards[Host], "Host");
                s.Show(s.Cards[Peer], "Bob");
                SteamP2PSettings.DebugOverlayEntry.Value = true;
                // Forty frames leave room for at least one sample after the overlay is turned on.
                PluginHost.Frames(40);

                Assert.Equal("Host" + Version(Blue, build) + Link("83 ms · direct · up"), s.Text(Host));
                Assert.Equal("Bob" + Version(Blue, build) + Link("to host · 120 ms · relay · up · q 1.5 KB"), s.Text(Peer));
                AllyCardController card = s.Cards[Host];
                // The link line adds 20 to the 40-high card, and the minimum, preferred and actual
                // heights all take the new 60.
                Assert.Equal(60f, card.layoutElement.preferredHeight);
                Assert.Equal(60f, card.layoutElement.minHeight);
                Assert.Equal(60f, card.rectTransform.rect.height);
                // Running the manager's layout stacks the grown cards: Host at 0 and Peer one card
                // height, 60, below it.
                s.Manager.GetComponent<AllyCardManager>().SetLayoutVertical();
                Assert.Equal(0f, s.Cards[Host].rectTransform.anchoredPosition.y);
                Assert.Equal(-60f, s.Cards[Peer].rectTransform.anchoredPosition.y);
                SocialUsernameLabel label = s.LobbyLabel(Peer, "Bob");
                label.Refresh();
                Assert.EndsWith(Link("to host · 120 ms · relay · up · q 1.5 KB"), label.GetComponent<TMP_Text>().text);
                var row = (RectTransform)label.transform.parent;
                // The lobby row grows by the same 20, from 30 to 50, and gains a LayoutElement
                // holding that height.
                Assert.Equal(50f, row.rect.height);
                Assert.Equal(50f, row.GetComponent<LayoutElement>().preferredHeight);

                // A new state shows on the next sample, and samples are 0.5 s apart.
                SetSession(s.Client, Host, active: false, connecting: true);
                int frames = 0;
                // Polls one frame at a time, capped at 40; the new state must show within 31
                // frames, one sample interval after it was set.
                while (!s.Text(Host).EndsWith(Link("83 ms · connecting")) && frames < 40) { PluginHost.Frames(1); frames++; }
                Assert.InRange(frames, 1, 31);
                SetSession(s.Client, Host, active: false, packets: 3);
                // A sample was just taken, so one frame later the text still shows the connecting
                // state.
                PluginHost.Frames(1);
                Assert.EndsWith(Link("83 ms · connecting"), s.Text(Host));
                PluginHost.Frames(30);
                // Thirty more frames reach the next sample: a session neither active nor
                // connecting reads down, and 3 queued packets add q 3 pkt.
                Assert.EndsWith(Link("83 ms · down · q 3 pkt"), s.Text(Host));

                // Off: the link lines go and the cards shrink back.
                SteamP2PSettings.DebugOverlayEntry.Value = false;
                PluginHost.Frames(1);
                Assert.Equal("Host" + Version(Blue, build), s.Text(Host));
                Assert.Equal("Bob" + Version(Blue, build), s.Text(Peer));
                Assert.Equal(40f, card.layoutElement.preferredHeight);
                Assert.Equal(40f, card.rectTransform.rect.height);
            }
            finally { s.End(); }
        }

        [Fact]
        public void HostWritesItsLinkReportAndWithdrawsItWhenOff()
        {
            var s = new Session(localHosts: true);
            try
            {
                // A connection with no Steam id and one carrying the local player's own id are
                // added; neither shows in the report below, which lists only Host and Peer.
                NetworkServer.connections.Add(new NetworkConnection());
                NetworkServer.connections.Add(new SteamNetworkConnection { steamId = new CSteamID(Local) });
                // connections[0] is the host member's connection added by Session; 45.7 shows as
                // 45 ms, so the value is cut to whole milliseconds, not rounded.
                RttManager.Rtts[NetworkServer.connections[0]] = 45.7f;
                SetSession(s.Client, Host, active: true);
                SetSession(s.Client, Peer, active: false, error: 4, bytes: 700);
                SteamP2PSettings.DebugOverlayEntry.Value = true;
                PluginHost.Frames(40);

                // The host publishes its own report under roro_net, one entry per remote member
                // after a leading 1, in the form the client test parses.
                Assert.Equal("1|200,1,0,0,45|300,32,700,0,0", s.Lobby.GetMemberData(Local, "roro_net"));
                Assert.EndsWith(Link("45 ms · direct · up"), s.Text(Host));
                // The peer's session error and 700 queued bytes read down · timeout · q 700 B;
                // 700, under 1024, stays in bytes where 1536 became KB.
                Assert.EndsWith(Link("down · timeout · q 700 B"), s.Text(Peer));

                SteamP2PSettings.DebugOverlayEntry.Value = false;
                PluginHost.Frames(1);
                // Turning the overlay off sets the host's report to an empty string, and the card
                // drops its link line.
                Assert.Equal("", s.Lobby.GetMemberData(Local, "roro_net"));
                Assert.DoesNotContain("\n", s.Text(Host));
            }
            finally { s.End(); }
        }
    }
}
