/*
 * Gathers the poses of queued projectiles and characters for network snapshots and makes the same
 * sync writes as the single-threaded path. Callers queue entries. Flush runs from a player-loop
 * system placed right after the fixed-update scripts, and again from a prefix before the
 * networking LateUpdate. It copies the entries' transforms into a shared sources array,
 * projectiles first, then characters. At 32 or more reads, a transform job reads them on worker
 * threads; below that, this thread reads them. With the overlap option on and a join point
 * present, the handle is parked until JoinBeforePhysics completes it before PhysicsFixedUpdate;
 * then Commit writes the results and DropProcessed removes exactly the entries that read covered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using KinematicCharacterController;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;
using UnityEngine.Jobs;

namespace ROR_O.patches;

// Experimental difference from stock: while a step has at least 32 poses, worker
// threads read the transforms. This thread stops before PhysicsFixedUpdate and
// waits for that read, then writes the same sync fields as the single-threaded
// path.
//
// stock:     for each pose: transform.GetPositionAndRotation(out p, out r); send(p, r)
// parallel:  a = Schedule(Read over t); a.Complete(); for each pose: send(p, r)
internal static partial class ParallelSnapshotGather
{
    // Below this, the poses are read on this thread.
    private const int MinPosesForWorkers = 32;

    // One batch handles 32 poses.
    private const int TransformBatch = 32;

    // Steps sampled for the overlap report.
    private const int OverlapReportSamples = 256;

    private static ConfigEntry<bool> entry;
    private static ConfigEntry<bool> overlapEntry;
    private static ConfigEntry<bool> motorPoseEntry;
    private static ConfigEntry<bool> simulatedPoseEntry;
    private static bool installed;
    private static bool physicsJoinReady;
    private static bool loggedWorkers;
    private static bool loggedAnchor;
    private static bool loggedPhysicsJoin;
    private static bool overlapReported;
    /// <summary>
    /// Set while a flush or join is reading, committing and dropping entries. Flush and JoinPending
    /// both return early while it is set, which stops re-entry into the lists being walked.
    /// </summary>
    private static bool inFlush;
    /// <summary>
    /// Kept across steps and refitted by FitTransforms whenever a job is scheduled. Its order
    /// matches sources, so job index i writes slot i of the three native arrays.
    /// </summary>
    private static TransformAccessArray transforms;
    private static NativeArray<Vector3> positions;
    private static NativeArray<Quaternion> rotations;
    /// <summary>
    /// Holds 1 where slot i was read and 0 where its transform was missing or invalid. Commit and
    /// TryReadCharacterPose skip slots holding 0.
    /// </summary>
    private static NativeArray<byte> valid;
    private static readonly List<ProjectileNetworkTransform> Projectiles = new(64);
    private static readonly List<PendingCharacter> Characters = new(16);
    private static readonly List<CharacterNetworkTransformManager> Managers = new(2);
    /// <summary>
    /// Slot map for one read: slots 0 to projectileCount-1 hold projectile transforms, and the next
    /// characterCount slots hold character transforms unless motor poses are on. EnsureSources only
    /// grows it.
    /// </summary>
    private static Transform[] sources = Array.Empty<Transform>();
    /// <summary>
    /// Delegate bound once, at class initialisation, to the manager's private ProcessQueue. Commit
    /// passes the manager as the instance argument.
    /// </summary>
    private static readonly ProcessQueueDelegate ProcessQueue =
        AccessTools.MethodDelegate<ProcessQueueDelegate>(
            AccessTools.Method(typeof(CharacterNetworkTransformManager), "ProcessQueue"));

    /// <summary>
    /// Reference to the manager's private snapshotQueue, so Commit can enqueue into the stock queue
    /// and check how many items remain.
    /// </summary>
    private static readonly AccessTools.FieldRef<CharacterNetworkTransformManager,
            Queue<CharacterNetworkTransformManager.NetSnapshot>>
        SnapshotQueueRef = AccessTools.FieldRefAccess<CharacterNetworkTransformManager,
            Queue<CharacterNetworkTransformManager.NetSnapshot>>("snapshotQueue");

    // Steps overlap when a read is still running at the join point.
    private static bool hasPending;
    /// <summary>
    /// Handle of a deferred read. The four fields below freeze the counts and mode that read used,
    /// because the queued lists can grow before the join.
    /// </summary>
    private static JobHandle pending;
    private static int pendingProjectiles;
    private static int pendingCharacters;
    private static int pendingJobCount;
    private static bool pendingMotorCharacters;
    /// <summary>
    /// Accumulated only until the single overlap report is logged after 256 joins.
    /// </summary>
    private static int overlapSamples;
    private static int overlapFinishedBeforeJoin;
    private static long overlapWaitTicks;

    internal static bool Enabled => entry is { Value: true };

    // Either extra character option reads poses outside the transform.
    internal static bool UsesMotorPosition =>
        motorPoseEntry is { Value: true } || simulatedPoseEntry is { Value: true };

    private static bool OverlapEnabled => overlapEntry is { Value: true };

    private static bool SimulatedPoseEnabled => simulatedPoseEntry is { Value: true };
    internal static ConfigEntry<bool> Entry => entry;

    internal static void Register(RORO plugin)
    {
        entry = plugin.Config.Bind("Network", "Experimental Parallel Snapshots", false,
            "Experimental. Poses due for a snapshot are read at the end of the fixed-update scripts, before PhysicsFixedUpdate. At 32 or more, worker " +
            "threads read the transforms and this thread waits for that read before it writes the same sync fields as the single-threaded path. Fewer " +
            "than 32 stay on this thread. Off by default.");
        overlapEntry = plugin.Config.Bind("Network", "Experimental Snapshot Overlap", false,
            "Experimental. Used only while Parallel Snapshots is on and a step has at least 32 poses. The read is started at the end of the fixed-update " +
            "scripts, and this thread waits at the player-loop entry immediately before PhysicsFixedUpdate. The first 256 such steps log once how many " +
            "reads had already finished by that wait, and the average time spent inside the wait. Off by default.");
        motorPoseEntry = plugin.Config.Bind("Network", "Experimental Character Motor Pose", false,
            "Experimental. A character position is taken from the kinematic motor field that the motor has just copied back onto the transform: the " +
            "previous tick while its interpolation is on, otherwise the simulated position. A body with no motor, or a motor that is not simulating, " +
            "still uses the transform. A transform write after the kinematic system in the same step is not seen. With Parallel Snapshots, those " +
            "bodies are left out of the transform read. The message layout is unchanged. Off by default.");
        simulatedPoseEntry = plugin.Config.Bind("Network", "Experimental Character Simulated Pose", false,
            "Experimental. A character position is the kinematic motor position just simulated, instead of the transform the motor restores for " +
            "interpolation. That sample is one physics step newer than the stock snapshot. Clients interpolate the newer sample. Host hits still use " +
            "the motor. Overrides Character Motor Pose. Bodies without a simulating motor still use the transform. Off by default.");
        RiskOfOptionsIntegration.Hold(new RiskOfOptionsCatalog
        {
            EnableExperimentalParallelSnapshots = entry,
            EnableExperimentalSnapshotOverlap = overlapEntry,
            EnableExperimentalCharacterMotorPose = motorPoseEntry,
            EnableExperimentalCharacterSimulatedPose = simulatedPoseEntry
        });
        // Install runs after all four entries are bound; Flush and the pose helpers read their
        // values on every step.
        Install();
    }

    /// <summary>
    /// Only appends and does not filter duplicates, so a projectile queued twice is read and
    /// committed twice.
    /// </summary>
    internal static void QueueProjectile(ProjectileNetworkTransform projectile) => Projectiles.Add(projectile);

    internal static void QueueCharacter(CharacterNetworkTransformManager manager,
        CharacterNetworkTransform character) =>
        Characters.Add(new PendingCharacter { Manager = manager, Character = character });

    /// <summary>
    /// Builds one snapshot on this thread. When TryMotorPosition succeeds, the position comes from
    /// the motor, with the transform rotation used only when no characterDirection exists;
    /// otherwise both position and rotation come from the transform. SnapshotFromPose then replaces
    /// the rotation with pitch and yaw whenever characterDirection is present.
    /// </summary>
    internal static CharacterNetworkTransform.Snapshot BuildCharacterSnapshot(CharacterNetworkTransform character)
    {
        var rotation = character.characterDirection ? Quaternion.identity : character.transform.rotation;
        Vector3 position;
        if (!TryMotorPosition(character, out position))
            character.transform.GetPositionAndRotation(out position, out rotation);
        return SnapshotFromPose(character, position, rotation);
    }

    // Stock order: ScriptRunBehaviourFixedUpdate, then PhysicsFixedUpdate.
    private static void Install()
    {
        // Makes a second call a no-op, so the two systems are not inserted again.
        if (installed) return;

        var root = PlayerLoop.GetCurrentPlayerLoop();
        var stages = root.subSystemList;
        // A loop without stages is left unchanged, and installed stays false.
        if (stages == null) return;

        // Each FixedUpdate stage gets the two systems; all other stages are written back as they
        // were read.
        for (var i = 0; i < stages.Length; i++)
            if (stages[i].type == typeof(FixedUpdate))
                stages[i] = InsertFixedSystems(stages[i]);

        root.subSystemList = stages;
        // SetPlayerLoop replaces the whole loop, so the modified copy must carry every stage read
        // above.
        PlayerLoop.SetPlayerLoop(root);
        installed = true;
    }

    private static PlayerLoopSystem InsertFixedSystems(PlayerLoopSystem stage)
    {
        var systems = new List<PlayerLoopSystem>(stage.subSystemList ?? Array.Empty<PlayerLoopSystem>());
        // These existence checks keep insertion idempotent when the loop already holds either
        // system.
        var hasFlush = systems.Exists(system => system.type == typeof(ParallelSnapshotFixedTail));
        var hasBeforePhysics = systems.Exists(system => system.type == typeof(ParallelSnapshotBeforePhysics));
        var fixedScriptsIndex =
            systems.FindIndex(system => system.type == typeof(FixedUpdate.ScriptRunBehaviourFixedUpdate));
        var physicsIndex = systems.FindIndex(system => system.type == typeof(FixedUpdate.PhysicsFixedUpdate));

        // Immediately before PhysicsFixedUpdate.
        if (!hasBeforePhysics && physicsIndex >= 0)
        {
            // Inserting here first keeps fixedScriptsIndex valid while the fixed scripts come
            // before physics. The flush then lands between them, giving: fixed scripts, tail
            // flush, ..., join, PhysicsFixedUpdate.
            systems.Insert(physicsIndex, new PlayerLoopSystem
            {
                type = typeof(ParallelSnapshotBeforePhysics),
                updateDelegate = JoinBeforePhysics
            });
            // Flush defers a read only while this is true; otherwise the wait happens inside the
            // flush itself.
            physicsJoinReady = true;
        }
        else if (hasBeforePhysics)
            physicsJoinReady = true;
        else if (!loggedPhysicsJoin)
        {
            loggedPhysicsJoin = true;
            RORO.GlobalLogger?.LogWarning("Snapshot overlap has no join point. PhysicsFixedUpdate was not found, " +
                                          "so a parallel read waits in the fixed-script tail.");
        }

        if (!hasFlush)
        {
            var flush =
                new PlayerLoopSystem { type = typeof(ParallelSnapshotFixedTail), updateDelegate = Flush };
            // Without the fixed-scripts anchor, the flush is appended at the end of FixedUpdate,
            // after PhysicsFixedUpdate and the join.
            if (fixedScriptsIndex < 0)
            {
                systems.Add(flush);
                if (!loggedAnchor)
                {
                    loggedAnchor = true;
                    RORO.GlobalLogger?.LogWarning(
                        "Parallel snapshot flush was appended to FixedUpdate. ScriptRunBehaviourFixedUpdate was not found.");
                }
            }
            else
                systems.Insert(fixedScriptsIndex + 1, flush);
        }

        stage.subSystemList = systems.ToArray();
        return stage;
    }

    /// <summary>
    /// Can run twice per frame, from the fixed tail and from the LateUpdate prefix. The second call
    /// returns at once unless entries were queued in between.
    /// </summary>
    internal static void Flush()
    {
        // A read left over from the last step finishes before this step's list changes.
        if (hasPending) JoinPending();

        // Nothing queued means nothing to read. The inFlush check stops a nested call while a
        // commit is in progress.
        if (inFlush || Projectiles.Count == 0 && Characters.Count == 0) return;
        inFlush = true;

        // The counts are captured here so that entries appended during the commit stay queued for
        // the next flush.
        var projectileCount = Projectiles.Count;
        var characterCount = Characters.Count;
        var deferredToPhysicsJoin = false;
        try
        {
            // In motor mode the job does not read character slots, so jobCount counts projectiles
            // only. Example: 20 projectiles and 15 characters give 35 without motor mode and 20
            // with it.
            var motorCharacters = UsesMotorPosition;

            // One job reads in order: due projectile transforms first, then character transforms.
            var jobCount = projectileCount + (motorCharacters ? 0 : characterCount);

            if (jobCount > 0)
            {
                EnsureSources(jobCount);
                for (var i = 0; i < projectileCount; i++)
                {
                    var projectile = Projectiles[i];
                    sources[i] = projectile ? projectile.transform : null;
                }

                if (!motorCharacters)
                    for (var i = 0; i < characterCount; i++)
                    {
                        var character = Characters[i].Character;
                        sources[projectileCount + i] = character ? character.transform : null;
                    }
            }

            var scheduled = new JobHandle();
            // Short-circuit: below 32 reads TrySchedule is not called, so 31 poses stay on this
            // thread and 32 go to workers. A failed schedule falls back to ReadOnMainThread with
            // the same count.
            var parallel = jobCount >= MinPosesForWorkers && TrySchedule(jobCount, out scheduled);
            // The read is deferred only when the overlap option is on and the join system was
            // inserted.
            if (parallel && OverlapEnabled && physicsJoinReady)
            {
                // Keep the handle and wait before PhysicsFixedUpdate.
                pending = scheduled;
                pendingProjectiles = projectileCount;
                pendingCharacters = characterCount;
                pendingJobCount = jobCount;
                pendingMotorCharacters = motorCharacters;
                hasPending = true;
                deferredToPhysicsJoin = true;
                // Sends the scheduled batches to the workers now, so they can run while the rest
                // of the step proceeds.
                JobHandle.ScheduleBatchedJobs();
                // The finally block then skips DropProcessed, so the covered entries stay queued
                // until JoinPending commits them.
                return;
            }

            if (parallel)
            {
                scheduled.Complete();
                if (!loggedWorkers)
                {
                    loggedWorkers = true;
                    RORO.GlobalLogger?.LogInfo(
                        $"Experimental parallel snapshots read {jobCount} poses on worker threads.");
                }
            }
            else if (jobCount > 0) ReadOnMainThread(jobCount);
            // Commit reads the arrays filled either by the completed job or by ReadOnMainThread.
            Commit(projectileCount, characterCount, jobCount, motorCharacters);
        }
        finally
        {
            // Entries are dropped even when Commit throws, so a failing entry is not retried on
            // the next step.
            if (!deferredToPhysicsJoin) DropProcessed(projectileCount, characterCount);
            inFlush = false;
        }
    }

    private static void JoinBeforePhysics()
    {
        // Runs from the system inserted immediately before PhysicsFixedUpdate.
        if (hasPending) JoinPending();
    }

    private static void JoinPending()
    {
        // Returns while a flush is committing; Flush itself calls this before it sets inFlush.
        if (!hasPending || inFlush) return;
        // Cleared before Complete, so a throw further down cannot cause the same handle to be
        // joined twice.
        hasPending = false;

        var projectileCount = pendingProjectiles;
        var characterCount = pendingCharacters;
        var jobCount = pendingJobCount;
        var motorCharacters = pendingMotorCharacters;
        var handle = pending;
        pending = default;

        inFlush = true;
        try
        {
            // Report before Complete, or the wait is always zero.
            if (!overlapReported)
            {
                // IsCompleted is sampled first: true means the job finished in the gap between the
                // flush and the join.
                if (handle.IsCompleted) overlapFinishedBeforeJoin++;
                var started = Stopwatch.GetTimestamp();
                handle.Complete();
                overlapWaitTicks += Stopwatch.GetTimestamp() - started;
                overlapSamples++;
                if (overlapSamples >= OverlapReportSamples)
                {
                    overlapReported = true;
                    // Example: 256 samples totalling 2,560,000 ticks at a frequency of 10,000,000
                    // give 256 ms in all, or 1.000 ms per step.
                    var averageMs = overlapWaitTicks * 1000.0 / Stopwatch.Frequency / overlapSamples;
                    RORO.GlobalLogger?.LogInfo(
                        $"Experimental snapshot overlap over {overlapSamples} physics steps: " +
                        $"average wait inside Complete {averageMs:0.000} ms, already finished before the join on " +
                        $"{overlapFinishedBeforeJoin} steps.");
                }
            }
            else handle.Complete();

            Commit(projectileCount, characterCount, jobCount, motorCharacters);
        }
        finally
        {
            // Drops by the frozen counts rather than the current list sizes, so entries queued
            // after the deferred flush survive.
            DropProcessed(projectileCount, characterCount);
            inFlush = false;
        }
    }

    /// <summary>
    /// Writes results in queue order. Each projectile goes through
    /// SampleProjectileSyncAtSendIntervalPatch.CommitProjectile. Each character gets its snapshot
    /// stored as newestNetSnapshot and enqueued on its manager, and each manager touched is then
    /// drained.
    /// </summary>
    private static void Commit(int projectileCount, int characterCount, int jobCount,
        bool motorCharacters)
    {
        for (var i = 0; i < projectileCount; i++)
        {
            var projectile = Projectiles[i];
            // Destroyed projectiles, and slots flagged 0, are skipped without a commit.
            if (projectile && i < jobCount && valid[i] != 0)
                SampleProjectileSyncAtSendIntervalPatch.CommitProjectile(projectile, positions[i], rotations[i]);
        }

        // Stock build and enqueue, in order.
        Managers.Clear();
        for (var i = 0; i < characterCount; i++)
        {
            var queued = Characters[i];
            var character = queued.Character;
            var manager = queued.Manager;
            // A destroyed character, a missing manager, or a pose that cannot be read skips that
            // character for this step.
            if (!character || manager == null) continue;
            if (!TryReadCharacterPose(character, projectileCount + i, jobCount, motorCharacters,
                    out var position, out var rotation)) continue;

            character.newestNetSnapshot = SnapshotFromPose(character, position, rotation);
            SnapshotQueueRef(manager).Enqueue(new CharacterNetworkTransformManager.NetSnapshot
            {
                gameObject = character.gameObject,
                snapshot = character.newestNetSnapshot
            });
            // Collects each distinct manager once, in the order first seen.
            if (!Managers.Contains(manager)) Managers.Add(manager);
        }

        // Drain each touched manager.
        for (var i = 0; i < Managers.Count; i++)
        {
            var manager = Managers[i];
            var queue = SnapshotQueueRef(manager);
            while (queue.Count > 0) ProcessQueue(manager);
        }
    }

    /// <summary>
    /// The slot is projectileCount plus the character's index. There are three cases: motor
    /// position, job or main-thread slot, or a direct transform read when motor mode found no
    /// usable motor.
    /// </summary>
    private static bool TryReadCharacterPose(CharacterNetworkTransform character, int slot,
        int jobCount, bool motorCharacters, out Vector3 position, out Quaternion rotation)
    {
        if (motorCharacters && TryMotorPosition(character, out position))
        {
            // This rotation matters only when there is no characterDirection, since
            // SnapshotFromPose replaces it otherwise.
            rotation = character.characterDirection ? Quaternion.identity : character.transform.rotation;
            return true;
        }

        if (!motorCharacters)
        {
            // A slot beyond jobCount, or one flagged 0, means no read was made.
            if (slot >= jobCount || valid[slot] == 0)
            {
                position = default;
                rotation = default;
                return false;
            }

            position = positions[slot];
            rotation = rotations[slot];
            return true;
        }

        // No usable motor: the stock method.
        var transformComponent = character.transform;
        if (!transformComponent)
        {
            position = default;
            rotation = default;
            return false;
        }

        transformComponent.GetPositionAndRotation(out position, out rotation);
        return true;
    }

    internal static bool TryMotorPosition(CharacterNetworkTransform character, out Vector3 position)
    {
        position = default;
        if (!UsesMotorPosition)
            return false;

        var characterMotor = character.characterMotor;
        var motor = characterMotor ? characterMotor.Motor : null;
        if (motor == null || !motor.enabled) return false;

        var settings = KinematicCharacterSystem.Settings;
        // Without auto-simulation, or in a frame with zero delta time, the motor fields are not
        // used and the caller falls back to the transform.
        if (settings == null || !settings.AutoSimulation || Time.deltaTime == 0f) return false;

        // The simulated-pose option takes precedence over the motor-pose option; with
        // interpolation off, both options read TransientPosition.
        if (SimulatedPoseEnabled || !settings.Interpolate)
            position = motor.TransientPosition;
        else
            position = motor.InitialTickPosition;
        return true;
    }

    /// <summary>
    /// A missing inputBank or characterMotor gives zero vectors and isGrounded false. A
    /// characterDirection replaces the rotation with its pitch and yaw, with roll set to zero.
    /// </summary>
    private static CharacterNetworkTransform.Snapshot SnapshotFromPose(CharacterNetworkTransform character,
        Vector3 position, Quaternion rotation)
    {
        var inputBank = character.inputBank;
        var characterMotor = character.characterMotor;
        var characterDirection = character.characterDirection;
        return new CharacterNetworkTransform.Snapshot
        {
            serverTime = PlatformSystems.networkManager.serverFixedTime,
            position = position,
            moveVector = inputBank ? inputBank.moveVector : Vector3.zero,
            aimDirection = inputBank ? inputBank.aimDirection : Vector3.zero,
            rotation = characterDirection
                ? Quaternion.Euler(characterDirection.pitch, characterDirection.yaw, 0f)
                : rotation,
            isGrounded = characterMotor && characterMotor.isGrounded,
            groundNormal = characterMotor ? characterMotor.estimatedGroundNormal : Vector3.zero
        };
    }

    private static bool TrySchedule(int count, out JobHandle handle)
    {
        handle = default;
        try
        {
            // A single missing slot sends the whole step to ReadOnMainThread, which flags that
            // slot 0 instead.
            for (var i = 0; i < count; i++)
                if (!sources[i]) return false;

            // The transform array and the result arrays must both cover count before the job is
            // built. Any exception here is logged once and leads to the main-thread fallback.
            FitTransforms(count);
            EnsureArrays(count);
            var job = new ReadPoseJob { Position = positions, Rotation = rotations, Valid = valid };
            // TransformBatch is passed as the batch size. ScheduleReadOnly lets workers read the
            // transforms without write access to them.
            handle = job.ScheduleReadOnly(transforms, TransformBatch);
            return true;
        }
        catch (Exception ex)
        {
            if (!loggedWorkers)
            {
                loggedWorkers = true;
                RORO.GlobalLogger?.LogWarning(
                    $"Experimental parallel snapshots fell back to the main thread: {ex.Message}");
            }

            return false;
        }
    }

    // Same reads without worker threads.
    private static void ReadOnMainThread(int count)
    {
        // This path only needs the result arrays; the TransformAccessArray is not touched.
        EnsureArrays(count);
        for (var i = 0; i < count; i++)
        {
            var source = sources[i];
            if (!source)
            {
                valid[i] = 0;
                continue;
            }

            valid[i] = 1;
            source.GetPositionAndRotation(out var position, out var rotation);
            positions[i] = position;
            rotations[i] = rotation;
        }
    }

    // Drops the entries this read covered; entries queued later stay.
    private static void DropProcessed(int projectileCount, int characterCount)
    {
        // Example: 40 projectiles covered and 5 queued since then gives 45 entries; the first 40
        // are removed and 5 remain.
        if (Projectiles.Count <= projectileCount) Projectiles.Clear();
        else Projectiles.RemoveRange(0, projectileCount);

        if (Characters.Count <= characterCount) Characters.Clear();
        else Characters.RemoveRange(0, characterCount);

        Managers.Clear();
    }

    // A job walks the accesses it was given, so the array must match this step exactly.
    private static void FitTransforms(int count)
    {
        const int MinCapacity = 32;
        // Created once with at least 32 slots, then trimmed from the end until it is no longer
        // than count.
        if (!transforms.isCreated) transforms = new TransformAccessArray(Mathf.Max(count, MinCapacity));
        while (transforms.length > count) transforms.RemoveAtSwapBack(transforms.length - 1);

        // After trimming, length is at most count, so each index is either overwritten or appended
        // exactly when it equals length. Example: length 10 and count 35 overwrite 0 to 9 and
        // append 10 to 34.
        for (var i = 0; i < count; i++)
            if (i == transforms.length) transforms.Add(sources[i]);
            else transforms[i] = sources[i];
    }

    private static void EnsureSources(int count)
    {
        if (sources.Length >= count) return;
        // Starts at 64 and doubles: a count of 300 grows 64 to 128, then 256, then 512.
        var capacity = sources.Length == 0 ? 64 : sources.Length;
        while (capacity < count) capacity *= 2;
        Array.Resize(ref sources, capacity);
    }

    private static void EnsureArrays(int count)
    {
        // Reallocation disposes the old arrays, so their contents are lost; every caller writes
        // all count slots before they are read.
        if (positions.IsCreated && positions.Length >= count) return;
        var capacity = positions.IsCreated ? positions.Length : 64;
        while (capacity < count) capacity *= 2;

        DisposeArrays();
        positions = new NativeArray<Vector3>(capacity, Allocator.Persistent);
        rotations = new NativeArray<Quaternion>(capacity, Allocator.Persistent);
        valid = new NativeArray<byte>(capacity, Allocator.Persistent);
    }

    private static void DisposeArrays()
    {
        if (positions.IsCreated) positions.Dispose();
        if (rotations.IsCreated) rotations.Dispose();
        if (valid.IsCreated) valid.Dispose();
    }

    /// <summary>
    /// Index i matches transforms[i] and sources[i]. An access that is no longer valid is flagged 0
    /// instead of read.
    /// </summary>
    private struct ReadPoseJob : IJobParallelForTransform
    {
        [WriteOnly] public NativeArray<Vector3> Position;
        [WriteOnly] public NativeArray<Quaternion> Rotation;
        [WriteOnly] public NativeArray<byte> Valid;

        public void Execute(int index, TransformAccess transform)
        {
            if (!transform.isValid)
            {
                Valid[index] = 0;
                return;
            }

            Valid[index] = 1;
            transform.GetPositionAndRotation(out var position, out var rotation);
            Position[index] = position;
            Rotation[index] = rotation;
        }
    }

    /// <summary>
    /// Keeps the manager each character was queued with; Commit enqueues into that same manager.
    /// </summary>
    private struct PendingCharacter
    {
        public CharacterNetworkTransformManager Manager;
        public CharacterNetworkTransform Character;
    }

    private delegate void ProcessQueueDelegate(CharacterNetworkTransformManager instance);
}

// Player-loop identities of the two systems that Install inserts.
internal struct ParallelSnapshotFixedTail { }
internal struct ParallelSnapshotBeforePhysics { }

// Flushes anything still queued before the networking LateUpdate.
[HarmonyPatch(typeof(UnityEngine.Networking.NetworkCallbacks), "LateUpdate")]
internal static class FlushParallelSnapshotsBeforeSendPatch
{
    /// <summary>
    /// Reads and commits anything queued after the fixed tail ran, through the same Flush path.
    /// </summary>
    private static void Prefix() => ParallelSnapshotGather.Flush();
}
