/*
 * Checks how the plugin changes network pose sampling for projectiles and characters on a server.
 * A Scene sets the server flag, adds a network manager with a fixed server time of 7, the
 * character snapshot manager and the UNet callbacks, then builds objects whose poses are read
 * after PluginHost.Frames. Dispose restores the statics the next test relies on. Experimental
 * settings are bound through the plugin's config and always reset in a finally. Gather runs the
 * same 40 objects under different settings so that the paths can be compared item by item.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using KinematicCharacterController;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace ROR_O.Tests
{
    public class NetworkSyncTests
    {
        /// <summary>
        /// m_LastSendTime is private in UNet's NetworkBehaviour; tests set it to decide when the
        /// next send is due.
        /// </summary>
        private static readonly AccessTools.FieldRef<NetworkBehaviour, float> LastSendTime =
            AccessTools.FieldRefAccess<NetworkBehaviour, float>("m_LastSendTime");

        /// <summary>
        /// Binding an already bound key returns the plugin's existing entry, so setting its Value
        /// switches the feature the plugin reads.
        /// </summary>
        private static ConfigEntry<bool> Setting(string key) => PluginHost.Plugin.Config.Bind("Network", key, false, null);

        /// <summary>A server with a network manager, a snapshot manager and UNet's callbacks.</summary>
        private sealed class Scene : IDisposable
        {
            private readonly List<GameObject> objects = new();
            /// <summary>
            /// The kinematic character settings are global, so the old value is kept for Dispose to
            /// put back.
            /// </summary>
            private readonly KCCSettings oldSettings = KinematicCharacterSystem.Settings;
            public readonly CharacterNetworkTransformManager Manager;
            public readonly NetworkCallbacks Callbacks;

            public Scene()
            {
                PluginHost.Start();
                NetworkServer.active = true;
                GameObject net = Add("net");
                NetworkManager.singleton = PlatformSystems.networkManager = net.AddComponent<NetworkManagerSystem>();
                // Snapshots take their serverTime from this value, which is why the tests expect
                // 7.
                PlatformSystems.networkManager.serverFixedTime = 7f;
                Manager = net.AddComponent<CharacterNetworkTransformManager>();
                Callbacks = net.AddComponent<NetworkCallbacks>();
                KinematicCharacterSystem.Settings = new KCCSettings();
            }

            private GameObject Add(string name)
            {
                var go = new GameObject(name);
                objects.Add(go);
                return go;
            }

            public ProjectileNetworkTransform Projectile(Vector3 position, float yaw)
            {
                GameObject go = Add("projectile");
                go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
                var projectile = go.AddComponent<ProjectileNetworkTransform>();
                // Backdating the last send by one second makes the first send due on the first
                // frame.
                LastSendTime(projectile) = Time.time - 1f;
                return projectile;
            }

            public CharacterNetworkTransform Character(Vector3 position, bool parts = false)
            {
                GameObject go = Add("character");
                go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, 30f, 0f));
                var character = go.AddComponent<CharacterNetworkTransform>();
                character.hasEffectiveAuthority = true;
                if (!parts) return character;
                // With parts, the character gets an input bank, a direction and a motor whose tick
                // start is one unit up and whose transient position is one unit forward, so the
                // pose tests can tell which one was sent.
                character.inputBank = go.AddComponent<InputBankTest>();
                character.inputBank.moveVector = Vector3.right;
                character.inputBank.aimDirection = position.normalized;
                character.characterDirection = go.AddComponent<CharacterDirection>();
                character.characterDirection.yaw = position.x * 10f;
                character.characterMotor = go.AddComponent<CharacterMotor>();
                character.characterMotor.isGrounded = true;
                character.characterMotor.Motor = go.AddComponent<KinematicCharacterMotor>();
                character.characterMotor.Motor.InitialTickPosition = position + Vector3.up;
                character.characterMotor.Motor.TransientPosition = position + Vector3.forward;
                return character;
            }

            public void Dispose()
            {
                foreach (GameObject go in objects) Object.DestroyImmediate(go);
                NetworkServer.active = false;
                NetworkManager.singleton = PlatformSystems.networkManager = null;
                KinematicCharacterSystem.Settings = oldSettings;
            }
        }

        [Fact]
        public void ProjectilePoseIsSampledOnlyOnceTheSendIntervalHasPassed()
        {
            using var scene = new Scene();
            ProjectileNetworkTransform moved = scene.Projectile(Vector3.zero, 0f), still = scene.Projectile(Vector3.one, 0f);
            // One fixed step's worth, so the frame runs a fixed step whatever earlier tests left.
            PluginHost.Frames(1, Time.fixedDeltaTime);
            // The first send: both take their pose. Then the host sends and stamps them.
            Assert.Equal(Vector3.one, still.serverPosition);
            foreach (ProjectileNetworkTransform p in new[] { moved, still })
            {
                // Clearing the dirty bits and setting the send time to now do what a real send
                // would, so the next interval starts from here.
                p.ClearAllDirtyBits();
                LastSendTime(p) = Time.time;
            }

            moved.transform.position = new Vector3(4f, 0f, 0f);
            // Three frames stay inside the send interval, so the moved projectile is neither
            // sampled nor marked dirty.
            PluginHost.Frames(3);
            Assert.Equal(0U, moved.syncVarDirtyBits);
            Assert.Equal(Vector3.zero, moved.serverPosition);

            PluginHost.Frames(5);
            // Five more frames pass the interval: the new pose is taken and dirty bit 1 is set,
            // while the unmoved projectile stays clean.
            Assert.Equal(new Vector3(4f, 0f, 0f), moved.serverPosition);
            Assert.Equal(1U, moved.syncVarDirtyBits);
            Assert.Equal(0U, still.syncVarDirtyBits);
        }

        [Fact]
        public void ManagerBuildsCharacterSnapshotsAtTheTransmitInterval()
        {
            using var scene = new Scene();
            CharacterNetworkTransform character = scene.Character(new Vector3(1f, 2f, 3f));
            PluginHost.Frames(2);
            // Within two frames the manager has processed exactly one snapshot, built from the
            // pose and the server time of 7.
            Assert.Single(scene.Manager.processed);
            Assert.Equal(new Vector3(1f, 2f, 3f), character.newestNetSnapshot.position);
            Assert.Equal(7f, character.newestNetSnapshot.serverTime);

            // Its own FixedUpdate no longer builds one: the snapshot waits for the interval.
            character.transform.position = Vector3.zero;
            // Setting the last transmit time to now restarts the interval, so the next frame keeps
            // the old snapshot.
            character.lastPositionTransmitTime = Time.fixedTime;
            PluginHost.Frames(1);
            Assert.Equal(new Vector3(1f, 2f, 3f), character.newestNetSnapshot.position);
            PluginHost.Frames(5);
            // Each processed entry keeps its game object with the snapshot; the newest, taken
            // after the interval, holds the zero position.
            Assert.Equal(Vector3.zero, scene.Manager.processed[^1].snapshot.position);
            Assert.Same(character.gameObject, scene.Manager.processed[^1].gameObject);
        }

        [Fact]
        public void CharacterSnapshotRulesForDebugTimersSinglePlayerAndNoManager()
        {
            using var scene = new Scene();
            CharacterNetworkTransform character = scene.Character(Vector3.one);
            // With a 1000 s interval starting now, nothing is due for the manager, so any snapshot
            // must come from the character's own step.
            character.positionTransmitInterval = 1000f;
            character.lastPositionTransmitTime = Time.fixedTime;
            // A running debug timer keeps the stock step, which builds every step.
            AccessTools.Field(typeof(CharacterNetworkTransform), "debugColorTimer").SetValue(character, 1f);
            PluginHost.Frames(2);
            Assert.Equal(Vector3.one, character.newestNetSnapshot.position);
            Assert.Empty(scene.Manager.processed);

            // An interval of 0 makes a snapshot due at once, yet single-player mode and then a
            // missing network manager each leave the manager with nothing processed.
            character.positionTransmitInterval = 0f;
            RoR2Application.isInSinglePlayer = true;
            try { PluginHost.Frames(2); }
            finally { RoR2Application.isInSinglePlayer = false; }
            NetworkManager.singleton = null;
            PluginHost.Frames(2);
            Assert.Empty(scene.Manager.processed);
        }

        /// <summary>Runs 20 projectiles and 20 characters through one gathering and returns what was sent.</summary>
        private static List<object> Gather(bool parallel, bool overlap = false, bool motor = false, bool simulated = false)
        {
            // Each setting is switched on or off from its argument, and all are set back to false
            // in the finally even if the run throws.
            ConfigEntry<bool>[] settings =
            {
                Setting("Experimental Parallel Snapshots"), Setting("Experimental Snapshot Overlap"),
                Setting("Experimental Character Motor Pose"), Setting("Experimental Character Simulated Pose")
            };
            bool[] values = { parallel, overlap, motor, simulated };
            var sent = new List<object>();
            try
            {
                for (int i = 0; i < 4; i++) settings[i].Value = values[i];
                using var scene = new Scene();
                var projectiles = new List<ProjectileNetworkTransform>();
                var characters = new List<CharacterNetworkTransform>();
                // Projectiles stand at x = i with yaw 10i and characters at (i, 0, 5), so every
                // item differs and any mix-up in order fails the comparison.
                for (int i = 0; i < 20; i++)
                {
                    projectiles.Add(scene.Projectile(new Vector3(i, 1f, 2f), i * 10f));
                    characters.Add(scene.Character(new Vector3(i, 0f, 5f), parts: true));
                }
                PluginHost.Frames(2);
                // The result is 20 projectile tuples, then 20 character snapshots, then whether
                // the manager processed at least 20; index 23 is the fourth character, at (3, 0,
                // 5).
                foreach (ProjectileNetworkTransform p in projectiles) sent.Add((p.serverPosition, p.serverRotation, p.syncVarDirtyBits));
                foreach (CharacterNetworkTransform c in characters) sent.Add(c.newestNetSnapshot);
                sent.Add(scene.Manager.processed.Count >= 20);
            }
            finally
            {
                foreach (ConfigEntry<bool> setting in settings) setting.Value = false;
            }
            return sent;
        }

        [Fact]
        public void ParallelSnapshotsOnWorkersEqualThePlainPath()
        {
            List<object> plain = Gather(parallel: false);
            Assert.Equal(true, plain[^1]);
            Assert.Equal(new Vector3(3f, 0f, 5f), ((CharacterNetworkTransform.Snapshot)plain[23]).position);
            // The lists compare item by item, so the parallel run must give the same poses,
            // rotations, dirty bits and snapshots as the plain one, with or without overlap.
            Assert.Equal(plain, Gather(parallel: true));
            Assert.True(PluginHost.Logged("Experimental parallel snapshots read 40 poses on worker threads."));
            Assert.Equal(plain, Gather(parallel: true, overlap: true));
        }

        [Fact]
        public void MotorAndSimulatedPoseTakeThePositionFromTheMotor()
        {
            foreach (bool simulated in new[] { false, true })
            {
                List<object> plain = Gather(parallel: false, motor: !simulated, simulated: simulated);
                // Interpolation is on: Motor Pose sends the tick's start, Simulated Pose the new position.
                Vector3 expected = new Vector3(3f, 0f, 5f) + (simulated ? Vector3.forward : Vector3.up);
                // For the fourth character the motor's tick start is (3, 1, 5) and its transient
                // position (3, 0, 6); each setting must send its own one, and the parallel run
                // must match.
                Assert.Equal(expected, ((CharacterNetworkTransform.Snapshot)plain[23]).position);
                Assert.Equal(plain, Gather(parallel: true, motor: !simulated, simulated: simulated));
            }
        }

        [Fact]
        public void PosesQueuedAfterTheFixedTailAreCommittedBeforeNetworkingSends()
        {
            using var scene = new Scene();
            ConfigEntry<bool> parallel = Setting("Experimental Parallel Snapshots");
            parallel.Value = true;
            try
            {
                ProjectileNetworkTransform projectile = scene.Projectile(new Vector3(0f, 5f, 0f), 0f);
                // Called directly with parallel snapshots on, the check only queues the pose, so
                // serverPosition is still zero.
                AccessTools.Method(typeof(ProjectileNetworkTransform), "CheckForUpdateAndPushUpdatesIfNeeded").Invoke(projectile, null);
                Assert.Equal(Vector3.zero, projectile.serverPosition);
                // The callbacks' LateUpdate commits the queued pose, which then reaches
                // serverPosition.
                AccessTools.Method(typeof(NetworkCallbacks), "LateUpdate").Invoke(scene.Callbacks, null);
                Assert.Equal(new Vector3(0f, 5f, 0f), projectile.serverPosition);
            }
            finally { parallel.Value = false; }
        }
    }
}
