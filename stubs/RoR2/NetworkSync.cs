// Stand-in for the game's network sync of projectiles and characters (RoR2.Projectile,
// RoR2.Networking), the character parts a snapshot reads, and the kinematic character motor.
// Nothing is sent: snapshots the manager processes are kept in its list.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class RoR2Application
    {
        public static bool isInSinglePlayer;
    }

    public static partial class PlatformSystems
    {
        public static Networking.NetworkManagerSystem networkManager;
    }

    public partial class CharacterMotor : MonoBehaviour
    {
        public KinematicCharacterController.KinematicCharacterMotor Motor;
        public bool isGrounded;
        public Vector3 estimatedGroundNormal;
    }

    public partial class CharacterDirection : MonoBehaviour
    {
        public float pitch;
        public float yaw;
    }

    public partial class InputBankTest : MonoBehaviour
    {
        public Vector3 moveVector;
        public Vector3 aimDirection;
    }
}

namespace RoR2.Projectile
{
    public partial class ProjectileNetworkTransform : NetworkBehaviour
    {
        private new Transform transform;
        // A new projectile has not been sent yet.
        private bool needsUpdate = true;
        public Vector3 serverPosition;
        public Quaternion serverRotation;

        private void Awake() => transform = base.transform;

        private void FixedUpdate()
        {
            if (NetworkServer.active) CheckForUpdateAndPushUpdatesIfNeeded();
        }

        private bool NeedsUpdate() => needsUpdate || transform.position != serverPosition || transform.rotation != serverRotation;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckForUpdateAndPushUpdatesIfNeeded()
        {
            if (!NeedsUpdate()) return;
            serverPosition = transform.position;
            serverRotation = transform.rotation;
            SetDirtyBit(3U);
            needsUpdate = false;
        }
    }
}

namespace RoR2.Networking
{
    public partial class NetworkManagerSystem : NetworkManager
    {
        public float serverFixedTime;
    }

    public partial class CharacterNetworkTransform : NetworkBehaviour
    {
        public struct Snapshot
        {
            public float serverTime;
            public Vector3 position;
            public Vector3 moveVector;
            public Vector3 aimDirection;
            public Quaternion rotation;
            public bool isGrounded;
            public Vector3 groundNormal;
        }

        static readonly List<CharacterNetworkTransform> instancesList = new List<CharacterNetworkTransform>();
        public static readonly ReadOnlyCollection<CharacterNetworkTransform> readOnlyInstancesList = instancesList.AsReadOnly();

        public bool hasEffectiveAuthority;
        public float positionTransmitInterval = 0.05f;
        public float lastPositionTransmitTime = float.NegativeInfinity;
        public Snapshot newestNetSnapshot;
        public CharacterMotor characterMotor;
        public CharacterDirection characterDirection;
        public InputBankTest inputBank;
        private float debugPositionTimer;
        private float debugColorTimer;

        private void OnEnable() => instancesList.Add(this);
        private void OnDisable() => instancesList.Remove(this);

        private Snapshot BuildSnapshot() => new Snapshot
        {
            serverTime = PlatformSystems.networkManager.serverFixedTime,
            position = transform.position,
            moveVector = inputBank ? inputBank.moveVector : Vector3.zero,
            aimDirection = inputBank ? inputBank.aimDirection : Vector3.zero,
            rotation = characterDirection ? Quaternion.Euler(characterDirection.pitch, characterDirection.yaw, 0f) : transform.rotation,
            isGrounded = characterMotor && characterMotor.isGrounded,
            groundNormal = characterMotor ? characterMotor.estimatedGroundNormal : Vector3.zero
        };

        // An authority character builds its snapshot every physics step.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            if (hasEffectiveAuthority) newestNetSnapshot = BuildSnapshot();
        }
    }

    public partial class CharacterNetworkTransformManager : MonoBehaviour
    {
        public struct NetSnapshot
        {
            public GameObject gameObject;
            public CharacterNetworkTransform.Snapshot snapshot;
        }

        private readonly Queue<NetSnapshot> snapshotQueue = new Queue<NetSnapshot>();
        // What would have been sent, in order.
        public readonly List<NetSnapshot> processed = new List<NetSnapshot>();

        private void ProcessQueue() => processed.Add(snapshotQueue.Dequeue());

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            while (snapshotQueue.Count > 0) ProcessQueue();
        }
    }
}

namespace KinematicCharacterController
{
    public partial class KinematicCharacterMotor : MonoBehaviour
    {
        public Vector3 TransientPosition;
        public Vector3 InitialTickPosition;
    }

    public partial class KCCSettings
    {
        public bool AutoSimulation = true;
        public bool Interpolate = true;
    }

    public static partial class KinematicCharacterSystem
    {
        public static KCCSettings Settings;
    }
}
