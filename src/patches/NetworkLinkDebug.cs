/*
 * Shows the live link state of each lobby peer for a debug overlay and shares the local build id
 * through Steam lobby member data. Every half second while the overlay is on, Tick reads the Steam
 * P2P session state plus the RTT of each link this process holds itself. A host then writes those
 * links as one compact string under its own member data, and a client parses the host's string so
 * it can show peers it has no direct link to. Describe turns a sample into display text, reusing
 * the cached text while the sample is unchanged. Separately, PublishLocalVersion writes the local
 * build id, re-writing it when membership changes or a self-check finds it missing, and
 * TryDescribeVersion reads peers' ids through a one-second cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Facepunch.Steamworks;
using RoR2;
using RoR2.Networking;
using Steamworks;
using UnityEngine;
using UnityEngine.Networking;

namespace ROR_O.patches {
    /// <summary>Shows live direct, relay, or failed state for each lobby link.</summary>
    internal static class NetworkLinkDebug {
        /// <summary>
        /// Last display text per peer, with the sample and source it was built from; HasSample is
        /// false on the default value a failed lookup returns, so that value never counts as a
        /// cache hit.
        /// </summary>
        private struct LinkTextCache {
            public NetworkLinkSample Sample;
            public bool ReportedByHost;
            public bool HasSample;
            public string Text;
        }

        /// <summary>
        /// Cached build read for one peer; Known stays true once a valid token was seen, so later
        /// empty reads keep reporting the last value.
        /// </summary>
        private struct VersionProbe {
            public string Value;
            public float NextProbeTime;
            public bool Known;
        }

        /// <summary>
        /// Member data key under which a host publishes its link report.
        /// </summary>
        private const string MemberDataKey = "roro_net";
        /// <summary>
        /// Member data key holding each player's build id.
        /// </summary>
        private const string VersionKey = "roro_ver";
        private const float SampleIntervalSeconds = 0.5f;
        private const float PublishIntervalSeconds = 1.0f;
        private static float nextSampleTime;
        private static float nextPublishTime;
        /// <summary>
        /// True once a host report was written; Clear uses it to blank the key again.
        /// </summary>
        private static bool memberDataPublished;
        /// <summary>
        /// Links sampled by this process: every Steam peer while hosting, only the host while a
        /// client; refilled on each sample.
        /// </summary>
        private static readonly Dictionary<ulong, NetworkLinkSample> LocalLinks = new Dictionary<ulong, NetworkLinkSample>();
        /// <summary>
        /// Links parsed from the host's report; filled only while a client.
        /// </summary>
        private static readonly Dictionary<ulong, NetworkLinkSample> HostReportedLinks = new Dictionary<ulong, NetworkLinkSample>();
        private static readonly StringBuilder PublishBuilder = new StringBuilder(256);
        /// <summary>
        /// Reflected handle to NetworkManager's "client" field; FindHostSteamId returns 0 when it
        /// is null.
        /// </summary>
        private static readonly FieldInfo NetworkClientField = AccessTools.Field(typeof(NetworkManager), "client");
        private static readonly Dictionary<ulong, VersionProbe> VersionProbes = new Dictionary<ulong, VersionProbe>();
        /// <summary>
        /// Time each peer was first passed to ShouldWaitForVersion.
        /// </summary>
        private static readonly Dictionary<ulong, float> VersionWaitStart = new Dictionary<ulong, float>();
        private static readonly Dictionary<ulong, LinkTextCache> LinkText = new Dictionary<ulong, LinkTextCache>();
        /// <summary>
        /// Last report string written, compared so identical reports are not rewritten.
        /// </summary>
        private static string publishedValue = "";
        private static string publishedVersion = "";
        /// <summary>
        /// Lobby the version state belongs to; 0 while outside a lobby.
        /// </summary>
        private static ulong publishedVersionLobby;
        /// <summary>
        /// Starts at -1 so the first call in a lobby always counts as a membership change.
        /// </summary>
        private static int trackedMemberCount = -1;
        /// <summary>
        /// Writes still due in the current republish burst.
        /// </summary>
        private static int republishLeft;
        private static float nextRepublishTime;
        private static float nextSelfCheckTime;
        private static bool buildIdCached;
        private static string cachedBuildId = "";
        private const float VersionProbeIntervalSeconds = 1.0f;
        private const float VersionWaitSeconds = 5.0f;
        private const float RepublishDelaySeconds = 1.5f;
        private const int RepublishWrites = 3;
        private const float SelfCheckIntervalSeconds = 5.0f;
        private const string NoSessionText = "no session";
        private const string ToHostNoDataText = "to host · no data";

        public static void PublishLocalVersion() {
            Lobby lobby = Client.Instance?.Lobby;
            if (lobby == null || !lobby.IsValid) {
                // ResetVersionState zeroes the lobby id, so leaving a lobby resets only once.
                if (publishedVersionLobby != 0UL) {
                    ResetVersionState();
                }
                return;
            }
            ulong lobbyId = lobby.CurrentLobby;
            // A different lobby discards all version state, so the id is written afresh there.
            if (lobbyId != publishedVersionLobby) {
                ResetVersionState();
                publishedVersionLobby = lobbyId;
            }
            string version = LocalBuildId();
            // No valid build id yet; nothing is written and the next call tries again.
            if (version.Length == 0) {
                return;
            }
            int members = lobby.NumMembers;
            // Membership change: up to RepublishWrites writes, 1.5 s apart, the first one right
            // away. For example, a change at t=10 writes at 10, 11.5 and 13.
            if (members != trackedMemberCount) {
                // Republish a few times whenever the lobby membership changes.
                trackedMemberCount = members;
                republishLeft = RepublishWrites;
                // Zero lets the first write of the burst pass the time check below at once.
                nextRepublishTime = 0.0f;
            } else if (republishLeft <= 0 && publishedVersion == version && LocalSteamId != 0
                    && Time.unscaledTime >= nextSelfCheckTime) {
                // Self-check runs only when no burst is pending and the current version was
                // already written, at most once per 5 s, and only with a known local Steam id.
                nextSelfCheckTime = Time.unscaledTime + SelfCheckIntervalSeconds;
                // If the lobby no longer holds our value, one extra write is scheduled
                // immediately.
                if (!string.Equals(lobby.GetMemberData(LocalSteamId, VersionKey), version, StringComparison.Ordinal)) {
                    republishLeft = 1;
                    nextRepublishTime = 0.0f;
                }
            }
            // Nothing pending and the current value already written: skip the lobby write.
            if (republishLeft <= 0 && publishedVersion == version) {
                return;
            }
            // Inside a burst, keep the 1.5 s spacing between writes.
            if (republishLeft > 0 && Time.unscaledTime < nextRepublishTime) {
                return;
            }
            // Reached with no burst pending only when the version differs from what was last
            // written; that case writes once without starting a burst.
            lobby.SetMemberData(VersionKey, version);
            publishedVersion = version;
            if (republishLeft > 0) {
                republishLeft--;
                nextRepublishTime = Time.unscaledTime + RepublishDelaySeconds;
            }
        }

        /// <summary>Returns the cached peer build, recognized host build, and whether it differs from the local build.</summary>
        public static bool TryDescribeVersion(ulong steamId, out string version, out bool mismatch) {
            version = "";
            mismatch = false;
            if (steamId == 0UL) {
                return false;
            }
            // The local player gets the local build and never a mismatch.
            if (steamId == LocalSteamId) {
                version = LocalBuildId();
                return version.Length > 0;
            }
            if (!TryReadRemoteVersion(steamId, out version)) {
                version = "";
                return false;
            }
            string localBuild = LocalBuildId();
            // Mismatch needs both ids known; with no local build, a peer is reported without a
            // mismatch.
            mismatch = localBuild.Length > 0 && !string.Equals(localBuild, version, StringComparison.Ordinal);
            return true;
        }

        /// <summary>
        /// The first call for a peer starts a 5 s window and returns true; later calls return true
        /// until 5 s have passed, e.g. first asked at 20.0, true until 25.0, then false until the
        /// version state resets.
        /// </summary>
        public static bool ShouldWaitForVersion(ulong steamId) {
            if (steamId == 0UL || steamId == LocalSteamId) {
                return false;
            }
            if (!VersionWaitStart.TryGetValue(steamId, out float start)) {
                VersionWaitStart[steamId] = Time.unscaledTime;
                return true;
            }
            return Time.unscaledTime - start < VersionWaitSeconds;
        }

        /// <summary>
        /// Returns true only on calls that attempted a sample; with the overlay off it clears any
        /// links and report once, then returns false.
        /// </summary>
        public static bool Tick() {
            if (!SteamP2PSettings.DebugOverlay) {
                if (memberDataPublished || LocalLinks.Count > 0 || HostReportedLinks.Count > 0) {
                    Clear();
                }
                return false;
            }
            if (Time.unscaledTime < nextSampleTime) {
                return false;
            }
            // Set before sampling, so a sample that throws still waits the full half second.
            nextSampleTime = Time.unscaledTime + SampleIntervalSeconds;
            try {
                SampleLocalLinks();
                if (NetworkServer.active) {
                    // A host has no host report; one read while a client would stay stale.
                    HostReportedLinks.Clear();
                    PublishHostReport();
                } else {
                    ReadHostReport();
                }
            } catch (Exception e) {
                // The link maps may then hold a partial sample until the next tick.
                RORO.GlobalLogger?.LogWarning("Network debug sample failed: " + e.Message);
            }
            return true;
        }

        /// <summary>
        /// Null for overlay off, an unknown id or the local player; a link sampled here is
        /// preferred over the host's report.
        /// </summary>
        public static string Describe(ulong steamId) {
            if (!SteamP2PSettings.DebugOverlay || steamId == 0UL || steamId == LocalSteamId) {
                return null;
            }
            if (LocalLinks.TryGetValue(steamId, out NetworkLinkSample local)) {
                return CachedFormat(steamId, local, false);
            }
            if (HostReportedLinks.TryGetValue(steamId, out NetworkLinkSample hostReported)) {
                return CachedFormat(steamId, hostReported, true);
            }
            ulong host = FindHostSteamId();
            // A client with a known host shows "to host · no data" for other peers lacking a
            // report; everything else without data shows "no session".
            if (!NetworkServer.active && host != 0UL && steamId != host) {
                return ToHostNoDataText;
            }
            return NoSessionText;
        }

        /// <summary>
        /// Resets publishing and probe state only; the cached build id and the link maps are kept.
        /// </summary>
        private static void ResetVersionState() {
            publishedVersion = "";
            publishedVersionLobby = 0UL;
            trackedMemberCount = -1;
            republishLeft = 0;
            nextRepublishTime = 0.0f;
            nextSelfCheckTime = 0.0f;
            VersionProbes.Clear();
            VersionWaitStart.Clear();
        }

        private static bool TryReadRemoteVersion(ulong steamId, out string version) {
            version = "";
            float now = Time.unscaledTime;
            // Within a second of the last lobby read, answer from the cache.
            if (VersionProbes.TryGetValue(steamId, out VersionProbe cached) && now < cached.NextProbeTime) {
                version = cached.Value;
                return cached.Known;
            }
            Lobby lobby = Client.Instance?.Lobby;
            if (lobby == null || !lobby.IsValid) {
                return false;
            }
            string token = lobby.GetMemberData(steamId, VersionKey);
            // For the host, a missing or invalid member value falls back to the lobby's "build_id"
            // data.
            if (!IsVersionToken(token) && IsKnownHost(steamId)) {
                token = lobby.CurrentLobbyData != null ? lobby.CurrentLobbyData.GetData("build_id") : "";
            }
            if (!IsVersionToken(token)) {
                // A failed read keeps the last known value and only pushes the next probe back a
                // second.
                if (cached.Known) {
                    cached.NextProbeTime = now + VersionProbeIntervalSeconds;
                    VersionProbes[steamId] = cached;
                    version = cached.Value;
                    return true;
                }
                // Stores the negative result so the next lobby read also waits a second.
                VersionProbes[steamId] = new VersionProbe {
                    Value = "", NextProbeTime = now + VersionProbeIntervalSeconds, Known = false
                };
                return false;
            }
            if (!cached.Known || !string.Equals(cached.Value, token, StringComparison.Ordinal)) {
                cached.Value = token;
            }
            cached.Known = true;
            cached.NextProbeTime = now + VersionProbeIntervalSeconds;
            VersionProbes[steamId] = cached;
            version = cached.Value;
            return true;
        }

        private static string CachedFormat(ulong steamId, NetworkLinkSample sample, bool reportedByHost) {
            // A hit needs the same source and all seven sample fields equal; otherwise the text is
            // rebuilt and replaces the entry.
            if (LinkText.TryGetValue(steamId, out LinkTextCache cache)
                && cache.HasSample
                && cache.ReportedByHost == reportedByHost
                && SameSample(cache.Sample, sample)) {
                return cache.Text;
            }
            string text = Format(sample, reportedByHost);
            LinkText[steamId] = new LinkTextCache {
                Sample = sample,
                ReportedByHost = reportedByHost,
                HasSample = true,
                Text = text
            };
            return text;
        }

        private static bool SameSample(NetworkLinkSample left, NetworkLinkSample right)
            => left.Active == right.Active
                && left.Connecting == right.Connecting
                && left.UsingRelay == right.UsingRelay
                && left.Error == right.Error
                && left.BytesQueued == right.BytesQueued
                && left.PacketsQueued == right.PacketsQueued
                && left.RttMilliseconds == right.RttMilliseconds;

        /// <summary>
        /// 0 when no Steam client instance exists.
        /// </summary>
        private static ulong LocalSteamId => Client.Instance?.SteamId ?? 0UL;

        /// <summary>Read once (it is constant for the app's lifetime) and cache the result.</summary>
        private static string LocalBuildId() {
            if (buildIdCached) {
                return cachedBuildId;
            }
            try {
                string id = RoR2Application.GetBuildId();
                if (!IsVersionToken(id)) {
                    // Leave uncached and retry next tick.
                    return "";
                }
                cachedBuildId = id;
                buildIdCached = true;
                return cachedBuildId;
            } catch (Exception) {
                return "";
            }
        }

        /// <summary>Build ids are at most 40 characters of [0-9A-Za-z.#*-].</summary>
        private static bool IsVersionToken(string value) {
            // Null, empty or longer than 40 characters is rejected before the character scan.
            if (string.IsNullOrEmpty(value) || value.Length > 40) {
                return false;
            }
            for (int i = 0; i < value.Length; i++) {
                char c = value[i];
                if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                      || c == '.' || c == '#' || c == '*' || c == '-')) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Whether the player hosts the session: the local player while serving, or the lobby's
        /// owner or server.</summary>
        public static bool IsKnownHost(ulong steamId) {
            if (steamId == 0UL) {
                return false;
            }
            // The local player counts as host only while the server is active.
            if (steamId == LocalSteamId && NetworkServer.active) {
                return true;
            }
            Lobby lobby = Client.Instance?.Lobby;
            return lobby != null && lobby.IsValid && IsLobbyHost(lobby, steamId);
        }

        /// <summary>
        /// Owner match wins first; otherwise the Steam lobby manager's server id is used if valid,
        /// and any other case is false.
        /// </summary>
        private static bool IsLobbyHost(Lobby lobby, ulong steamId) {
            if (lobby.Owner == steamId) {
                return true;
            }
            if (PlatformSystems.lobbyManager is SteamworksLobbyManager manager) {
                CSteamID id = manager.serverId;
                if (id.isValid) {
                    return id.ID == steamId;
                }
            }
            return false;
        }

        private static void Clear() {
            LocalLinks.Clear();
            HostReportedLinks.Clear();
            LinkText.Clear();
            // Writes an empty report to withdraw it, and clears the flag whatever the write
            // returned.
            if (memberDataPublished) {
                TrySetMemberData("");
                memberDataPublished = false;
                publishedValue = "";
            }
        }

        private static void SampleLocalLinks() {
            LocalLinks.Clear();
            ulong localId = LocalSteamId;
            if (NetworkServer.active) {
                // Only Steam connections are sampled; the local id and id 0 are skipped.
                foreach (NetworkConnection c in NetworkServer.connections) {
                    if (c is not SteamNetworkConnection peer) {
                        continue;
                    }
                    ulong steamId = peer.steamId.ID;
                    if (steamId == 0UL || steamId == localId) {
                        continue;
                    }
                    NetworkLinkSample session = ReadSession(steamId);
                    // The RTT is cast to int, dropping any fraction.
                    int rtt = (int)RttManager.GetConnectionRTTInMilliseconds(peer);
                    LocalLinks[steamId] = WithRtt(session, rtt);
                }
                return;
            }
            // A client samples only its link to the host; without a known host, or when the host
            // is itself, LocalLinks stays empty.
            ulong host = FindHostSteamId();
            if (host == 0UL || host == localId) {
                return;
            }
            NetworkLinkSample link = ReadSession(host);
            int hostRtt = 0;
            if (NetworkManager.singleton is NetworkManagerSystem manager) {
                // clientRttFrame is in seconds; e.g. 0.0426 gives 42.6, rounded to 43 ms.
                hostRtt = Mathf.RoundToInt(manager.clientRttFrame * 1000.0f);
            }
            LocalLinks[host] = WithRtt(link, hostRtt);
        }

        /// <summary>
        /// Returns the default sample, all flags false and counts zero, when there is no networking
        /// object or the query fails; RTT is always 0 here and filled in by WithRtt.
        /// </summary>
        private static NetworkLinkSample ReadSession(ulong steamId) {
            Networking networking = Client.Instance?.Networking;
            if (networking == null) {
                return default;
            }
            Networking.P2PSessionState state = new Networking.P2PSessionState();
            if (!networking.GetP2PSessionState(steamId, ref state)) {
                return default;
            }
            return new NetworkLinkSample(
                state.ConnectionActive != 0,
                state.Connecting != 0,
                state.UsingRelay != 0,
                state.P2PSessionError,
                state.BytesQueuedForSend,
                state.PacketsQueuedForSend,
                0);
        }

        /// <summary>
        /// Rebuilds the sample with a new RTT, keeping the other six values.
        /// </summary>
        private static NetworkLinkSample WithRtt(NetworkLinkSample sample, int rttMilliseconds) {
            return new NetworkLinkSample(sample.Active, sample.Connecting, sample.UsingRelay,
                sample.Error, sample.BytesQueued, sample.PacketsQueued, rttMilliseconds);
        }

        /// <summary>
        /// Returns the Steam id behind the local NetworkClient's connection, or 0 when there is no
        /// manager, field, client or Steam connection.
        /// </summary>
        private static ulong FindHostSteamId() {
            if (NetworkManager.singleton == null || NetworkClientField == null) {
                return 0UL;
            }
            NetworkClient client = NetworkClientField.GetValue(NetworkManager.singleton) as NetworkClient;
            if (client == null) {
                return 0UL;
            }
            return client.connection is SteamNetworkConnection peer ? peer.steamId.ID : 0UL;
        }

        private static void PublishHostReport() {
            // Throttle republishing while a report is already published.
            if (Time.unscaledTime < nextPublishTime && memberDataPublished) {
                return;
            }
            nextPublishTime = Time.unscaledTime + PublishIntervalSeconds;
            PublishBuilder.Clear();
            // Report format is "1" then "|id,flags,bytes,packets,rtt" per link; e.g. peer 42
            // active over relay, nothing queued, 80 ms gives "1|42,5,0,0,80".
            PublishBuilder.Append('1');
            foreach (KeyValuePair<ulong, NetworkLinkSample> link in LocalLinks) {
                NetworkLinkSample value = link.Value;
                PublishBuilder.Append('|');
                PublishBuilder.Append(link.Key.ToString(CultureInfo.InvariantCulture));
                PublishBuilder.Append(',');
                PublishBuilder.Append(Flags(value).ToString(CultureInfo.InvariantCulture));
                PublishBuilder.Append(',');
                PublishBuilder.Append(value.BytesQueued.ToString(CultureInfo.InvariantCulture));
                PublishBuilder.Append(',');
                PublishBuilder.Append(value.PacketsQueued.ToString(CultureInfo.InvariantCulture));
                PublishBuilder.Append(',');
                PublishBuilder.Append(value.RttMilliseconds.ToString(CultureInfo.InvariantCulture));
            }
            string next = PublishBuilder.ToString();
            // An unchanged report is not written again.
            if (next == publishedValue && memberDataPublished) {
                return;
            }
            // Counts as published only when a valid lobby took the write.
            if (TrySetMemberData(next)) {
                publishedValue = next;
                memberDataPublished = true;
            }
        }

        private static void ReadHostReport() {
            HostReportedLinks.Clear();
            ulong host = FindHostSteamId();
            // Only a client with a known remote host and a valid lobby reads the report.
            if (host == 0UL || host == LocalSteamId || Client.Instance?.Lobby == null || !Client.Instance.Lobby.IsValid) {
                return;
            }
            string value = Client.Instance.Lobby.GetMemberData(host, MemberDataKey);
            if (string.IsNullOrEmpty(value)) {
                return;
            }
            string[] fields = value.Split('|');
            // Field 0 is the leading marker and is skipped unchecked; entries with fewer than five
            // parts or any part that is not plain digits are dropped, and extra parts are ignored.
            for (int i = 1; i < fields.Length; i++) {
                string[] parts = fields[i].Split(',');
                if (parts.Length >= 5
                    && ulong.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out ulong steamId)
                    && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int flags)
                    && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int bytes)
                    && int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out int packets)
                    && int.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out int rtt)) {
                    // Decodes Flags: bit 0 active, bit 1 connecting, bit 2 relay, bits 3 to 7 the
                    // error; e.g. 33 is active with error 4.
                    HostReportedLinks[steamId] = new NetworkLinkSample((flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0,
                        (byte)((flags >> 3) & 31), bytes, packets, rtt);
                }
            }
        }

        private static int Flags(NetworkLinkSample sample) {
            int flags = 0;
            if (sample.Active) {
                flags |= 1;
            }
            if (sample.Connecting) {
                flags |= 2;
            }
            if (sample.UsingRelay) {
                flags |= 4;
            }
            // The error is masked to five bits, so codes above 31 lose their high bits; e.g.
            // active with error 4 gives 1 | 32 = 33.
            flags |= (sample.Error & 31) << 3;
            return flags;
        }

        /// <summary>
        /// Returns false only when there is no valid lobby; true does not confirm that Steam stored
        /// the value.
        /// </summary>
        private static bool TrySetMemberData(string value) {
            Lobby lobby = Client.Instance?.Lobby;
            if (lobby == null || !lobby.IsValid) {
                return false;
            }
            lobby.SetMemberData(MemberDataKey, value);
            return true;
        }

        private static string Format(NetworkLinkSample sample, bool reportedByHost) {
            string state;
            // Connecting shows only while not yet active; an active link reports relay or direct,
            // and any other state is "down" with its error name when nonzero.
            if (sample.Connecting && !sample.Active) {
                state = "connecting";
            } else if (sample.Active) {
                state = sample.UsingRelay ? "relay · up" : "direct · up";
            } else {
                state = sample.Error == 0 ? "down" : "down · " + ErrorName(sample.Error);
            }

            // RTT is prefixed only when positive, and queued bytes win over queued packets; e.g.
            // active relay, 80 ms, 2048 bytes queued gives "80 ms · relay · up · q 2.0 KB".
            string text = sample.RttMilliseconds > 0
                ? sample.RttMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms · " + state
                : state;
            if (sample.BytesQueued > 0) {
                text += " · q " + FormatBytes(sample.BytesQueued);
            } else if (sample.PacketsQueued > 0) {
                text += " · q " + sample.PacketsQueued.ToString(CultureInfo.InvariantCulture) + " pkt";
            }
            // Host-reported samples get a "to host · " prefix.
            return reportedByHost ? "to host · " + text : text;
        }

        private static string ErrorName(byte error) {
            // Codes 1 to 4 are named; anything else shows as "err" with its number.
            switch (error) {
                case 1: return "not running";
                case 2: return "no rights";
                case 3: return "offline";
                case 4: return "timeout";
                default: return "err " + error.ToString(CultureInfo.InvariantCulture);
            }
        }

        private static string FormatBytes(int bytes) {
            // Below 1024 shown in bytes, otherwise in KB with one decimal; e.g. 1536 gives "1.5
            // KB".
            if (bytes < 1024) {
                return bytes.ToString(CultureInfo.InvariantCulture) + " B";
            }
            return (bytes / 1024.0f).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
        }
    }
}
