/*
 * Runs DynamicBone particle simulation on worker threads. Bones queue themselves through
 * TryEnqueue, and RunFrame, called from the player loop, syncs each bone's particle layout into
 * native arrays, reads transforms in one parallel job, steps every chain in a second job and
 * writes positions and rotations back to the transforms. Per-particle data sits in per-bone ranges
 * of shared native arrays, and per-transform reads are indexed by one TransformAccessArray; a Slot
 * records where each bone's data lives. Managed particle objects and native state pass ownership
 * of positions back and forth through PullState and PushParticleState, so a bone can switch to
 * DynamicBone's own update and back without losing its motion. After the first exception the
 * system stays off, and queued bones then go through the vanilla update; Stats logs per-frame
 * averages once a minute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Jobs;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace ROR_O.patches {

    // Simulates each DynamicBone's particle chain on worker threads, one bone per job index:
    // each particle's constraint only reads its parent's, so a bone runs as one chain on one worker.
    //
    // The batch runs in a player loop stage inserted right after
    // PreLateUpdate.ScriptRunBehaviourLateUpdate. Transforms are read in one scheduled batch
    // through a transform access array, and the results are written back on the main thread.
    //
    // Bones register once; when a chain changes its slot is rebuilt, and when a bone is destroyed
    // its transforms are removed and the registrations moved into their place are renumbered.
    //
    // Bones below MinBonesForWorkerThreads, or that cannot be simulated here, run on the main
    // thread through DynamicBone's own update.
    internal static partial class DynamicBoneJobs {

        /// <summary>
        /// Each slot re-reads its particle transforms' childCount at most once per this many
        /// frames, so a child added or removed under a particle changes rotation handling within
        /// about 30 frames.
        /// </summary>
        private const int ChildCountRefreshFrames = 30;
        /// <summary>
        /// Bit in outFlags marking that ApplyParticles recomputed a particle's output rotation, so
        /// ApplyResults writes it to the transform.
        /// </summary>
        private const byte RotationChanged = 1;
        // Workers do not pay until several chains are in flight.
        private const int MinBonesForWorkerThreads = 4;

        /// <summary>
        /// Private DynamicBone members reached through Harmony. ParticleType is null when the
        /// nested type is absent, and ParticleFieldRef then yields null refs. Install checks only
        /// ParticleType, ParticlesField and ParticlePositionRef before enabling; SyncSlot also
        /// checks the transform and parent refs.
        /// </summary>
        private static readonly Type ParticleType = AccessTools.Inner(typeof(DynamicBone), "Particle");
        private static readonly FieldInfo ParticlesField = AccessTools.Field(typeof(DynamicBone), "m_Particles");
        private static readonly AccessTools.FieldRef<object, Transform> ParticleTransformRef = ParticleFieldRef<Transform>("m_Transform");
        private static readonly AccessTools.FieldRef<object, int> ParticleParentRef = ParticleFieldRef<int>("m_ParentIndex");
        private static readonly AccessTools.FieldRef<object, float> ParticleDampingRef = ParticleFieldRef<float>("m_Damping");
        private static readonly AccessTools.FieldRef<object, float> ParticleElasticityRef = ParticleFieldRef<float>("m_Elasticity");
        private static readonly AccessTools.FieldRef<object, float> ParticleStiffnessRef = ParticleFieldRef<float>("m_Stiffness");
        private static readonly AccessTools.FieldRef<object, float> ParticleInertRef = ParticleFieldRef<float>("m_Inert");
        private static readonly AccessTools.FieldRef<object, float> ParticleRadiusRef = ParticleFieldRef<float>("m_Radius");
        private static readonly AccessTools.FieldRef<object, Vector3> ParticleEndOffsetRef = ParticleFieldRef<Vector3>("m_EndOffset");
        private static readonly AccessTools.FieldRef<object, Vector3> ParticlePositionRef = ParticleFieldRef<Vector3>("m_Position");
        private static readonly AccessTools.FieldRef<object, Vector3> ParticlePrevPositionRef = ParticleFieldRef<Vector3>("m_PrevPosition");
        /// <summary>
        /// Per-bone fields read into BoneFrame. m_ObjectPrevPosition, m_ObjectMove and
        /// m_ObjectScale are written back after the job. StepCount advances m_Time, and every
        /// fallback to the vanilla update restores it from PendingBone.TimeBeforeStep.
        /// </summary>
        private static readonly AccessTools.FieldRef<DynamicBone, Vector3> LocalGravityRef = AccessTools.FieldRefAccess<DynamicBone, Vector3>("m_LocalGravity");
        private static readonly AccessTools.FieldRef<DynamicBone, Vector3> ObjectMoveRef = AccessTools.FieldRefAccess<DynamicBone, Vector3>("m_ObjectMove");
        private static readonly AccessTools.FieldRef<DynamicBone, Vector3> ObjectPrevPositionRef = AccessTools.FieldRefAccess<DynamicBone, Vector3>("m_ObjectPrevPosition");
        private static readonly AccessTools.FieldRef<DynamicBone, float> ObjectScaleRef = AccessTools.FieldRefAccess<DynamicBone, float>("m_ObjectScale");
        private static readonly AccessTools.FieldRef<DynamicBone, float> TimeRef = AccessTools.FieldRefAccess<DynamicBone, float>("m_Time");
        private static readonly AccessTools.FieldRef<DynamicBone, float> WeightRef = AccessTools.FieldRefAccess<DynamicBone, float>("m_Weight");
        private static readonly AccessTools.FieldRef<DynamicBone, bool> DistantDisabledRef = AccessTools.FieldRefAccess<DynamicBone, bool>("m_DistantDisabled");
        /// <summary>
        /// CheckDistance refreshes m_DistantDisabled before TryEnqueue reads it. UpdateDynamicBones
        /// is the vanilla step used by every fallback path.
        /// </summary>
        private static readonly Action<DynamicBone> CheckDistance = AccessTools.MethodDelegate<Action<DynamicBone>>(AccessTools.Method(typeof(DynamicBone), "CheckDistance"));
        private static readonly Action<DynamicBone, float> UpdateDynamicBones = AccessTools.MethodDelegate<Action<DynamicBone, float>>(AccessTools.Method(typeof(DynamicBone), "UpdateDynamicBones"));

        /// <summary>
        /// installed is set once the loop stage is in place. failed is set by the first exception
        /// in RunFrame and is never cleared here, so Active stays false from then on.
        /// </summary>
        private static bool installed;
        private static bool failed;
        /// <summary>
        /// Optional switch set through Bind; while it is null, Active treats it as on.
        /// </summary>
        private static ConfigEntry<bool> enabled;

        // Built during the frame as bones enqueue themselves.
        private static readonly List<Slot> Slots = new List<Slot>();
        /// <summary>
        /// An entry is added the first time TryEnqueue sees a bone and is dropped together with the
        /// slot in RemoveDestroyedSlots.
        /// </summary>
        private static readonly Dictionary<DynamicBone, Slot> SlotByBone = new Dictionary<DynamicBone, Slot>(ReferenceComparer<DynamicBone>.Instance);
        /// <summary>
        /// One entry per bone queued this frame, consumed and cleared by RunFrame. Simulate
        /// overwrites the entries it steps on the main thread with DeltaTime -1, so ApplyResults
        /// can skip them.
        /// </summary>
        private static readonly List<PendingBone> Pending = new List<PendingBone>();

        // Transform registry. The access array parallels the native read arrays; owner is the
        // C# side of the same lookup.
        private static TransformAccessArray transforms;
        /// <summary>
        /// Indexed like transforms: the read job fills entry i from transform i, and the simulate
        /// job reads it back through ParticleStatic.TransformIndex and
        /// BoneFrame.BoneTransformIndex.
        /// </summary>
        private static NativeArray<Vector3> readPosition;
        private static NativeArray<Quaternion> readRotation;
        private static NativeArray<Vector3> readLocalPosition;
        private static NativeArray<Quaternion> readLocalRotation;
        private static NativeArray<Matrix4x4> readMatrix;
        /// <summary>
        /// readValid is 1 when the transform still existed at its last read. readFrame holds the
        /// frame on which a slot last asked for that entry, so the read job skips transforms that
        /// no queued bone needs.
        /// </summary>
        private static NativeArray<byte> readValid;
        private static NativeArray<int> readFrame;
        /// <summary>
        /// ownerByTransform[i] is the slot that registered transform i, and localByTransform[i] is
        /// its position in that slot's TransformIndices: 0 for the bone's own transform, i + 1 for
        /// particle i. RemoveSlotTransforms uses both to renumber whichever slot's transform is
        /// swapped into a freed index.
        /// </summary>
        private static Slot[] ownerByTransform = Array.Empty<Slot>();
        private static int[] localByTransform = Array.Empty<int>();

        // Particle registry, in ranges allocated per bone.
        private static NativeArray<ParticleStatic> particleStatic;
        private static NativeArray<ParticleState> particleState;
        /// <summary>
        /// Per particle: childCounts holds the sampled childCount of its transform, outRotation the
        /// rotation ApplyParticles computed, and outFlags whether that rotation changed.
        /// </summary>
        private static NativeArray<int> childCounts;
        private static NativeArray<Quaternion> outRotation;
        private static NativeArray<byte> outFlags;
        /// <summary>
        /// Released particle ranges. AllocateParticleRange reuses one only when its count matches
        /// exactly; any other size extends the arrays past particleHighWater.
        /// </summary>
        private static readonly List<Range> FreeParticleRanges = new List<Range>();
        /// <summary>
        /// First particle index never allocated. Every range below it is either in use or listed in
        /// FreeParticleRanges.
        /// </summary>
        private static int particleHighWater;
        /// <summary>
        /// One BoneFrame per bone in this frame's worker batch, in the same order as the unmarked
        /// Pending entries. The job writes its outputs back into the same element.
        /// </summary>
        private static NativeArray<BoneFrame> frames;
        /// <summary>
        /// Each collider is converted once per frame, even when several bones share it. The
        /// dictionary gives a collider's index in ColliderList, and ColliderRefList holds each
        /// bone's run of those indices, addressed by BoneFrame.ColliderStart and ColliderCount.
        /// </summary>
        private static readonly Dictionary<DynamicBoneCollider, int> ColliderIndexThisFrame = new Dictionary<DynamicBoneCollider, int>(ReferenceComparer<DynamicBoneCollider>.Instance);
        private static readonly List<ColliderData> ColliderList = new List<ColliderData>();
        private static readonly List<int> ColliderRefList = new List<int>();
        /// <summary>
        /// Native copies of ColliderList and ColliderRefList for the job, refilled on every worker
        /// frame.
        /// </summary>
        private static NativeArray<ColliderData> colliders;
        private static NativeArray<int> colliderRefs;

        /// <summary>
        /// True only after Install succeeded and no exception has occurred, while the config entry
        /// is on or unbound.
        /// </summary>
        public static bool Active => installed && !failed && (enabled?.Value ?? true);

        /// <summary>
        /// Yields null instead of throwing when the nested Particle type is missing, so the static
        /// fields still initialize and Install can report the mismatch.
        /// </summary>
        private static AccessTools.FieldRef<object, T> ParticleFieldRef<T>(string name) {
            return ParticleType == null ? null : AccessTools.FieldRefAccess<T>(ParticleType, name);
        }

        public static void Bind(ConfigEntry<bool> entry) {
            enabled = entry;
        }

        /// <summary>
        /// Does nothing if already installed or if the private DynamicBone layout is not found.
        /// Otherwise it applies the modified player loop and frees native storage when the
        /// application quits.
        /// </summary>
        public static void Install() {
            if (installed) return;
            if (ParticleType == null || ParticlesField == null || ParticlePositionRef == null) {
                RORO.GlobalLogger?.LogWarning("DynamicBone layout is not the expected one; multithreaded DynamicBone is disabled.");
                return;
            }
            PlayerLoopSystem loop = PlayerLoop.GetCurrentPlayerLoop();
            if (!InsertAfterLateUpdate(ref loop)) {
                RORO.GlobalLogger?.LogWarning("PreLateUpdate.ScriptRunBehaviourLateUpdate was not found; multithreaded DynamicBone is disabled.");
                return;
            }
            PlayerLoop.SetPlayerLoop(loop);
            Application.quitting += DisposeAll;
            installed = true;
            RORO.GlobalLogger?.LogInfo("Multithreaded DynamicBone installed after the LateUpdate stage.");
        }

        /// <summary>
        /// Returns false if the PreLateUpdate stage or its LateUpdate script system is absent.
        /// Returns true without inserting anything when a LoopMarker system is already there, so
        /// repeated calls never add RunFrame twice.
        /// </summary>
        private static bool InsertAfterLateUpdate(ref PlayerLoopSystem root) {
            PlayerLoopSystem[] stages = root.subSystemList;
            for (int i = 0; i < stages.Length; i++) {
                if (stages[i].type != typeof(PreLateUpdate)) continue;
                // The edited list becomes a new array stored back into the stage, and the stage
                // array goes back into the root. PlayerLoopSystem is a struct, so the root is
                // changed only through the ref parameter.
                List<PlayerLoopSystem> systems = new List<PlayerLoopSystem>(stages[i].subSystemList);
                if (systems.Exists(system => system.type == typeof(LoopMarker))) return true;
                int lateUpdateIndex = systems.FindIndex(system => system.type == typeof(PreLateUpdate.ScriptRunBehaviourLateUpdate));
                if (lateUpdateIndex < 0) return false;
                systems.Insert(lateUpdateIndex + 1, new PlayerLoopSystem {
                    type = typeof(LoopMarker),
                    updateDelegate = RunFrame
                });
                stages[i].subSystemList = systems.ToArray();
                root.subSystemList = stages;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true when the bone needs no step this frame (weight not above zero,
        /// distance-disabled or no root) or has been queued. Returns false when its particle list
        /// cannot be read or is empty, or when its slot is kept on the vanilla update and its
        /// layout has not changed. The negated comparison also treats a NaN weight as not positive.
        /// </summary>
        public static bool TryEnqueue(DynamicBone bone) {
            if (bone.m_DistantDisable) CheckDistance(bone);
            if (!(WeightRef(bone) > 0f) || (bone.m_DistantDisable && DistantDisabledRef(bone)) || bone.m_Root == null) {
                return true;
            }
            // The first sight of a bone creates its slot; no native storage is taken until
            // SyncSlot runs during the batch.
            if (!SlotByBone.TryGetValue(bone, out Slot slot)) {
                if (ParticlesField.GetValue(bone) is not IList particles) return false;
                slot = new Slot { Bone = bone, Particles = particles };
                SlotByBone.Add(bone, slot);
                Slots.Add(slot);
            }
            if (slot.Particles.Count == 0) return false;
            // The layout is rebuilt when the slot is not registered, when the particle count
            // changed, or when the first particle is a different instance, which is how a rebuilt
            // list of the same length is caught. Index 0 is in range here: Count is above zero and
            // the lengths match by this point.
            if (!slot.Registered || slot.ParticleObjects.Length != slot.Particles.Count || !(slot.Particles[0] == slot.ParticleObjects[0])) {
                slot.LayoutDirty = true;
            }
            // A vanilla slot is still queued when its layout changed, so SyncSlot can move it back
            // to the worker path.
            if (slot.UseVanilla && !slot.LayoutDirty) return false;
            // m_Time is captured before StepCount advances it, so any fallback to
            // UpdateDynamicBones can restore it and step from the same accumulated time.
            float timeBeforeStep = TimeRef(bone);
            Pending.Add(new PendingBone { Slot = slot, DeltaTime = Time.deltaTime, TimeBeforeStep = timeBeforeStep });
            return true;
        }

        /// <summary>
        /// Runs every queued bone on the main thread while inactive. Otherwise it drops destroyed
        /// bones and simulates the rest. Pending is cleared however the frame ends, and the elapsed
        /// time is added to Stats.BatchTicks.
        /// </summary>
        private static void RunFrame() {
            if (Pending.Count == 0) return;
            long start = Stopwatch.GetTimestamp();
            try {
                if (!Active) {
                    RunPendingOnMainThread();
                    return;
                }
                RemoveDestroyedSlots();
                Simulate();
            } catch (Exception e) {
                failed = true;
                RORO.GlobalLogger?.LogError($"Multithreaded DynamicBone failed, falling back to the vanilla update: {e}");
                RunPendingOnMainThread();
            } finally {
                Pending.Clear();
                Stats.BatchTicks += Stopwatch.GetTimestamp() - start;
            }
        }

        private static void RunPendingOnMainThread() {
            for (int i = 0; i < Pending.Count; i++) RunVanilla(Pending[i]);
        }

        /// <summary>
        /// Steps one bone with DynamicBone's own update. Native state is first pushed into the
        /// managed particles, because the worker path writes only transforms and native arrays and
        /// leaves the managed positions stale. Afterwards PullState makes the next worker frame
        /// start from the managed result rather than the older native copy. m_Time is restored in
        /// case StepCount already advanced it this frame.
        /// </summary>
        private static void RunVanilla(PendingBone pending) {
            Slot slot = pending.Slot;
            DynamicBone bone = slot.Bone;
            if (bone == null) return;
            // Syncing fills ParticleObjects, which PushParticleState needs in order to reach the
            // managed particles.
            if (slot.LayoutDirty) SyncSlot(slot);
            PushParticleState(slot);
            TimeRef(bone) = pending.TimeBeforeStep;
            UpdateDynamicBones(bone, pending.DeltaTime);
            slot.PullState = true;
        }

        /// <summary>
        /// Makes the next worker frame re-read positions from the managed particles instead of
        /// reusing native state.
        /// </summary>
        internal static void NoteParticlesReset(DynamicBone bone) {
            if (SlotByBone.TryGetValue(bone, out Slot slot)) slot.PullState = true;
        }

        /// <summary>
        /// Walks backwards so RemoveAt leaves the indices still to visit unchanged. Unity's
        /// overloaded equality makes a destroyed bone compare equal to null, which selects the
        /// slot; its transforms and particle range are released before it is forgotten, and its
        /// Pending entries are dropped so Simulate never touches it.
        /// </summary>
        private static void RemoveDestroyedSlots() {
            for (int i = Slots.Count - 1; i >= 0; i--) {
                Slot slot = Slots[i];
                if (slot.Bone != null) continue;
                ReleaseSlot(slot);
                Slots.RemoveAt(i);
                SlotByBone.Remove(slot.Bone);
            }
            for (int i = Pending.Count - 1; i >= 0; i--) {
                if (Pending[i].Slot.Bone == null) Pending.RemoveAt(i);
            }
        }

        /// <summary>
        /// Builds or refreshes a slot's native layout from the managed particle list. The slot goes
        /// to the vanilla update when the list is empty, a needed field ref is missing, or any
        /// particle lacks a transform. A new registration is taken when none exists or the particle
        /// or transform count changed; otherwise the existing range and transform indices are kept
        /// and only their contents are rewritten.
        /// </summary>
        private static void SyncSlot(Slot slot) {
            slot.LayoutDirty = false;
            IList particles = slot.Particles;
            int count = particles.Count;
            if (count == 0 || ParticleTransformRef == null || ParticleParentRef == null) {
                ReleaseSlot(slot);
                slot.UseVanilla = true;
                return;
            }
            // Starts at 1 for the bone's own transform and adds one per particle; three particles
            // that all have transforms give 4.
            int transformCount = 1;
            bool hasTransformlessParticle = false;
            for (int i = 0; i < count; i++) {
                if (ParticleTransformRef(particles[i]) == null) {
                    hasTransformlessParticle = true;
                    break;
                }
                transformCount++;
            }
            // Same instances mean the native state still belongs to these particles and can be
            // pushed back into them before the registration is dropped. For a new list the old
            // native state is of no use.
            bool sameParticles = slot.ParticleObjects.Length == count && particles[0] == slot.ParticleObjects[0];

            if (hasTransformlessParticle) {
                // The push must come before ReleaseSlot, which clears NativeStateValid and would
                // stop it.
                if (sameParticles) PushParticleState(slot);
                ReleaseSlot(slot);
                slot.UseVanilla = true;
                return;
            }
            if (!slot.Registered || slot.ParticleCount != count || slot.TransformIndices.Length != transformCount) {
                if (sameParticles) PushParticleState(slot);
                ReleaseSlot(slot);
                // Registration order: the bone's transform at TransformIndices[0], then particle i
                // at TransformIndices[i + 1], each recorded in ownerByTransform with the same
                // local index so removal can renumber it. PullState makes the first job step read
                // positions from the managed particles.
                slot.ParticleObjects = new object[count];
                slot.ParticleTransforms = new Transform[count];
                slot.ParticleCount = count;
                slot.ParticleStart = AllocateParticleRange(count);
                slot.TransformIndices = new int[transformCount];
                slot.BoneTransformIndex = AddTransform(slot, 0, slot.Bone.transform);
                slot.TransformIndices[0] = slot.BoneTransformIndex;
                slot.Registered = true;
                slot.NativeStateValid = false;
                slot.PullState = true;
                // Zero makes the next Simulate call sample child counts at once.
                slot.NextChildCountRefresh = 0;
                slot.UseVanilla = false;
                int start = slot.ParticleStart;
                for (int i = 0; i < count; i++) {
                    object particle = particles[i];
                    Transform transform = ParticleTransformRef(particle);
                    slot.ParticleObjects[i] = particle;
                    slot.ParticleTransforms[i] = transform;
                    int transformIndex = AddTransform(slot, i + 1, transform);
                    slot.TransformIndices[i + 1] = transformIndex;
                    WriteParticleStatic(start + i, particle, transformIndex);
                }
                return;
            }

            // Counts unchanged: the range and transform indices are reused, and only entries whose
            // Transform changed are reassigned. Particle parameters are re-read on every sync.
            slot.UseVanilla = false;
            // A new particle list of the same size keeps its storage but must pull positions and
            // child counts again.
            if (!sameParticles) {
                slot.PullState = true;
                slot.NextChildCountRefresh = 0;
            }
            if (transforms[slot.TransformIndices[0]] != slot.Bone.transform) {
                transforms[slot.TransformIndices[0]] = slot.Bone.transform;
            }
            int particleStart = slot.ParticleStart;
            for (int i = 0; i < count; i++) {
                object particle = particles[i];
                Transform transform = ParticleTransformRef(particle);
                slot.ParticleObjects[i] = particle;
                slot.ParticleTransforms[i] = transform;
                int transformIndex = slot.TransformIndices[i + 1];
                if (transforms[transformIndex] != transform) transforms[transformIndex] = transform;
                WriteParticleStatic(particleStart + i, particle, transformIndex);
            }
        }

        /// <summary>
        /// Snapshot of a particle's fixed parameters for the job. It is written only during
        /// SyncSlot, so a change to these particle fields reaches the job when the layout is next
        /// synced.
        /// </summary>
        private static void WriteParticleStatic(int index, object particle, int transformIndex) {
            particleStatic[index] = new ParticleStatic {
                ParentIndex = ParticleParentRef(particle),
                TransformIndex = transformIndex,
                Damping = ParticleDampingRef(particle),
                Elasticity = ParticleElasticityRef(particle),
                Stiffness = ParticleStiffnessRef(particle),
                Inert = ParticleInertRef(particle),
                Radius = ParticleRadiusRef(particle),
                EndOffset = ParticleEndOffsetRef(particle)
            };
        }

        /// <summary>
        /// Returns the slot's transforms and particle range to the pools and clears its indices.
        /// ParticleObjects is kept, so a later sync can still tell whether the particle instances
        /// are the same.
        /// </summary>
        private static void ReleaseSlot(Slot slot) {
            if (!slot.Registered) return;
            RemoveSlotTransforms(slot);
            if (slot.ParticleCount > 0) {
                FreeParticleRanges.Add(new Range { Start = slot.ParticleStart, Count = slot.ParticleCount });
            }
            slot.Registered = false;
            slot.NativeStateValid = false;
            slot.ParticleCount = 0;
            slot.ParticleStart = 0;
            slot.BoneTransformIndex = -1;
            slot.TransformIndices = Array.Empty<int>();
        }

        /// <summary>
        /// Removes each of the slot's transforms with swap-back, which moves the current last
        /// transform into the freed index. Example with 10 transforms and indices [3, 9, 4]:
        /// removing 3 moves 9 into 3, so the later entry 9 becomes 3. Removing that 3 then moves
        /// transform 8, owned by another slot, into 3, and that slot's TransformIndices and
        /// particle statics are renumbered from 8 to 3.
        /// </summary>
        private static void RemoveSlotTransforms(Slot slot) {
            int[] indices = slot.TransformIndices;
            int length = indices.Length;
            for (int i = 0; i < length; i++) {
                int index = indices[i];
                int last = transforms.length - 1;
                Slot movedSlot = index == last ? null : ownerByTransform[last];
                int movedLocal = index == last ? -1 : localByTransform[last];
                transforms.RemoveAtSwapBack(index);
                if (index == last) continue;
                // This slot's own later entries may point at the index just moved, so they are
                // rewritten before their turn comes.
                for (int j = i + 1; j < length; j++) {
                    if (indices[j] == last) indices[j] = index;
                }
                // A transform moved from another slot keeps its owner at the new index. One moved
                // from this slot is removed later in this loop, so its owner entry is cleared.
                if (movedSlot != null && movedSlot != slot) {
                    movedSlot.TransformIndices[movedLocal] = index;
                    RemapTransformIndex(movedSlot, last, index);
                    ownerByTransform[index] = movedSlot;
                    localByTransform[index] = movedLocal;
                } else {
                    ownerByTransform[index] = null;
                }
            }
        }

        /// <summary>
        /// Keeps a slot's bone index and particle statics in step after another slot's removal
        /// moved one of its transforms. The caller has already fixed TransformIndices.
        /// </summary>
        private static void RemapTransformIndex(Slot slot, int from, int to) {
            if (slot.BoneTransformIndex == from) slot.BoneTransformIndex = to;
            int start = slot.ParticleStart;
            for (int i = 0; i < slot.ParticleCount; i++) {
                ParticleStatic particle = particleStatic[start + i];
                if (particle.TransformIndex != from) continue;
                particle.TransformIndex = to;
                particleStatic[start + i] = particle;
            }
        }

        /// <summary>
        /// Appends a transform and grows the parallel read arrays and owner tables to cover the new
        /// index. The access array is created on first use with room for 16.
        /// </summary>
        private static int AddTransform(Slot slot, int local, Transform transform) {
            if (!transforms.isCreated) transforms = new TransformAccessArray(16, -1);
            transforms.Add(transform);
            int index = transforms.length - 1;
            EnsureTransformCapacity(transforms.length);
            ownerByTransform[index] = slot;
            localByTransform[index] = local;
            return index;
        }

        /// <summary>
        /// Reuses a freed range of exactly count particles, or else carves a new one at the
        /// high-water mark. Example: high water 40 and count 6 grow the particle arrays to at least
        /// 46 (capacity 64) and return 40.
        /// </summary>
        private static int AllocateParticleRange(int count) {
            for (int i = 0; i < FreeParticleRanges.Count; i++) {
                if (FreeParticleRanges[i].Count != count) continue;
                int start = FreeParticleRanges[i].Start;
                FreeParticleRanges.RemoveAt(i);
                return start;
            }
            int required = particleHighWater + count;
            particleHighWater = required;
            GrowArray(ref particleStatic, required);
            GrowArray(ref particleState, required);
            GrowArray(ref childCounts, required);
            GrowArray(ref outRotation, required);
            GrowArray(ref outFlags, required);
            return required - count;
        }

        /// <summary>
        /// Grows every per-transform array together, so any index below transforms.length is valid
        /// in all of them.
        /// </summary>
        private static void EnsureTransformCapacity(int length) {
            GrowArray(ref readPosition, length);
            GrowArray(ref readRotation, length);
            GrowArray(ref readLocalPosition, length);
            GrowArray(ref readLocalRotation, length);
            GrowArray(ref readMatrix, length);
            GrowArray(ref readValid, length);
            GrowArray(ref readFrame, length);
            if (ownerByTransform.Length < length) {
                // The managed tables grow to a power of two, at least 16; Array.Resize keeps
                // existing entries.
                int capacity = Mathf.NextPowerOfTwo(Math.Max(16, length));
                Array.Resize(ref ownerByTransform, capacity);
                Array.Resize(ref localByTransform, capacity);
            }
        }

        /// <summary>
        /// Grows to the next power of two, at least 16, and copies the old contents, so registered
        /// particle and transform data survive. Example: min 17 gives 32. Does nothing when min is
        /// zero or less or the array is already large enough.
        /// </summary>
        private static void GrowArray<T>(ref NativeArray<T> array, int min) where T : struct {
            if (min <= 0 || (array.IsCreated && array.Length >= min)) return;
            int capacity = Mathf.NextPowerOfTwo(Math.Max(16, min));
            NativeArray<T> grown = new NativeArray<T>(capacity, Allocator.Persistent);
            if (array.IsCreated) {
                NativeArray<T>.Copy(array, grown, array.Length);
                array.Dispose();
            }
            array = grown;
        }

        /// <summary>
        /// Copies the managed positions into native state. From then on the native copy holds the
        /// current positions until something sets PullState again.
        /// </summary>
        private static void PullParticleState(Slot slot) {
            int start = slot.ParticleStart;
            for (int i = 0; i < slot.ParticleCount; i++) {
                object particle = slot.ParticleObjects[i];
                particleState[start + i] = new ParticleState {
                    Position = ParticlePositionRef(particle),
                    PrevPosition = ParticlePrevPositionRef(particle)
                };
            }
            slot.PullState = false;
            slot.NativeStateValid = true;
        }

        /// <summary>
        /// Copies native positions into the managed particles. Skipped when native state was never
        /// filled or the managed side is newer, so old native values never overwrite a vanilla
        /// result.
        /// </summary>
        private static void PushParticleState(Slot slot) {
            if (!slot.NativeStateValid || slot.PullState || slot.ParticleCount == 0) return;
            int start = slot.ParticleStart;
            for (int i = 0; i < slot.ParticleCount; i++) {
                object particle = slot.ParticleObjects[i];
                ParticleState state = particleState[start + i];
                ParticlePositionRef(particle) = state.Position;
                ParticlePrevPositionRef(particle) = state.PrevPosition;
            }
        }

        /// <summary>
        /// Dirty layouts sync first, because syncing decides which slots can go to the workers.
        /// With fewer than MinBonesForWorkerThreads eligible bones, every queued bone runs through
        /// the vanilla update instead.
        /// </summary>
        private static void Simulate() {
            ColliderIndexThisFrame.Clear();
            ColliderList.Clear();
            ColliderRefList.Clear();
            // Sized for every pending bone, an upper bound on the batch.
            EnsureCapacity(ref frames, Pending.Count);
            for (int i = 0; i < Pending.Count; i++) {
                Slot slot = Pending[i].Slot;
                if (slot.Bone != null && slot.LayoutDirty) SyncSlot(slot);
            }
            int frame = Time.frameCount;
            int eligible = 0;
            for (int i = 0; i < Pending.Count; i++) {
                Slot slot = Pending[i].Slot;
                if (slot.Bone != null && slot.Registered && !slot.UseVanilla && slot.Particles.Count == slot.ParticleObjects.Length) eligible++;
            }
            if (eligible < MinBonesForWorkerThreads) {
                RunPendingOnMainThread();
                Stats.InlineFrames++;
                Stats.Bones += eligible;
                return;
            }
            int batch = 0;
            for (int i = 0; i < Pending.Count; i++) {
                PendingBone pending = Pending[i];
                Slot slot = pending.Slot;
                DynamicBone bone = slot.Bone;
                // Bones the job cannot run are stepped at once and marked with DeltaTime -1, which
                // keeps Pending aligned with frames for ApplyResults.
                if (!slot.Registered || slot.UseVanilla || slot.Particles.Count != slot.ParticleObjects.Length) {
                    RunVanilla(pending);
                    Pending[i] = new PendingBone { Slot = slot, DeltaTime = -1f };
                    continue;
                }
                // Child counts are sampled on the main thread, because the job cannot read
                // Transform.childCount.
                if (frame >= slot.NextChildCountRefresh) {
                    slot.NextChildCountRefresh = frame + ChildCountRefreshFrames;
                    for (int c = 0; c < slot.ParticleTransforms.Length; c++) {
                        Transform t = slot.ParticleTransforms[c];
                        childCounts[slot.ParticleStart + c] = t != null ? t.childCount : 0;
                    }
                }
                int[] transformIndices = slot.TransformIndices;
                // Stamping the current frame tells ReadTransformsJob to read these transforms;
                // transforms of bones not queued this frame keep their old values.
                for (int j = 0; j < transformIndices.Length; j++) readFrame[transformIndices[j]] = frame;
                if (slot.PullState || !slot.NativeStateValid) PullParticleState(slot);
                // Collider data is gathered here because it reads Transform properties. Only
                // colliders that still exist and are enabled are listed, and the bone's run starts
                // at colliderStart.
                int colliderStart = ColliderRefList.Count;
                List<DynamicBoneCollider> colliderList = bone.m_Colliders;
                if (colliderList != null) {
                    for (int j = 0; j < colliderList.Count; j++) {
                        DynamicBoneCollider collider = colliderList[j];
                        if (collider && collider.enabled) ColliderRefList.Add(GetColliderIndex(collider));
                    }
                }
                // StepCount advances the bone's m_Time here, which is why every fallback restores
                // TimeBeforeStep.
                frames[batch] = new BoneFrame {
                    ParticleStart = slot.ParticleStart,
                    ParticleCount = slot.ParticleObjects.Length,
                    BoneTransformIndex = slot.BoneTransformIndex,
                    Loops = StepCount(bone, pending.DeltaTime),
                    ObjectPrevPosition = ObjectPrevPositionRef(bone),
                    Gravity = bone.m_Gravity,
                    Force = bone.m_Force,
                    LocalGravity = LocalGravityRef(bone),
                    Weight = WeightRef(bone),
                    FreezeAxis = (int)bone.m_FreezeAxis,
                    ColliderStart = colliderStart,
                    ColliderCount = ColliderRefList.Count - colliderStart
                };
                Pending[i] = new PendingBone { Slot = slot, DeltaTime = pending.DeltaTime, TimeBeforeStep = pending.TimeBeforeStep };
                batch++;
            }
            // Reached when every queued bone went through the vanilla path.
            if (batch == 0) return;
            // EnsureCapacity discards old contents, which is fine because both collider arrays are
            // refilled below every worker frame.
            EnsureCapacity(ref colliders, ColliderList.Count);
            EnsureCapacity(ref colliderRefs, ColliderRefList.Count);
            for (int i = 0; i < ColliderList.Count; i++) colliders[i] = ColliderList[i];
            for (int i = 0; i < ColliderRefList.Count; i++) colliderRefs[i] = ColliderRefList[i];
            ReadTransformsJob readJob = new ReadTransformsJob {
                CurrentFrame = frame,
                Frame = readFrame,
                Position = readPosition,
                Rotation = readRotation,
                LocalPosition = readLocalPosition,
                LocalRotation = readLocalRotation,
                Matrix = readMatrix,
                Valid = readValid
            };
            SimulateJob simulateJob = new SimulateJob {
                Frames = frames,
                Particles = particleStatic,
                State = particleState,
                ChildCounts = childCounts,
                Colliders = colliders,
                ColliderRefs = colliderRefs,
                Position = readPosition,
                Rotation = readRotation,
                LocalPosition = readLocalPosition,
                LocalRotation = readLocalRotation,
                Matrix = readMatrix,
                Valid = readValid,
                OutRotation = outRotation,
                OutFlags = outFlags
            };
            // The read job reads every registered transform in batches of 16. The simulate job
            // waits for it and runs one bone per work item. Complete blocks the main thread until
            // both finish, because ApplyResults needs their output.
            JobHandle read = readJob.ScheduleReadOnly(transforms, 16);
            JobHandle simulate = simulateJob.Schedule(batch, 1, read);
            simulate.Complete();
            Stats.WorkerFrames++;
            Stats.Bones += batch;
            for (int i = 0; i < batch; i++) Stats.Particles += frames[i].ParticleCount;
            ApplyResults();
        }

        /// <summary>
        /// Walks Pending in the order Simulate filled frames, skipping entries marked with
        /// DeltaTime -1, so frames[batch] belongs to the current bone. A bone whose transforms were
        /// found invalid is moved to the vanilla update and stepped this frame from its restored
        /// m_Time. Otherwise particle positions and rotations go to the transforms, and the bone's
        /// object position, move and scale are stored for its next step.
        /// </summary>
        private static void ApplyResults() {
            int batch = 0;
            for (int i = 0; i < Pending.Count; i++) {
                PendingBone pending = Pending[i];
                if (pending.DeltaTime < 0f) continue;
                BoneFrame result = frames[batch++];
                Slot slot = pending.Slot;
                DynamicBone bone = slot.Bone;
                if (result.Invalid != 0) {
                    // The push comes first: ReleaseSlot clears NativeStateValid, after which the
                    // managed particles could no longer receive the latest simulated positions.
                    PushParticleState(slot);
                    ReleaseSlot(slot);
                    slot.UseVanilla = true;
                    if (bone != null) {
                        TimeRef(bone) = pending.TimeBeforeStep;
                        UpdateDynamicBones(bone, pending.DeltaTime);
                    }
                    slot.PullState = true;
                    continue;
                }
                int start = slot.ParticleStart;
                for (int j = 0; j < slot.ParticleObjects.Length; j++) {
                    ParticleState state = particleState[start + j];
                    Transform transform = slot.ParticleTransforms[j];
                    // Skips transforms destroyed since the read.
                    if (transform) {
                        // The root particle's position comes from its own transform and is never
                        // written back. Its rotation is written only when ApplyParticles rotated
                        // it toward its child.
                        if (j == 0) {
                            if ((outFlags[start] & RotationChanged) != 0) transform.rotation = outRotation[start];
                        } else {
                            // For other particles, outRotation holds either the recomputed
                            // rotation or, when unflagged, the rotation read this frame.
                            transform.SetPositionAndRotation(state.Position, outRotation[start + j]);
                        }
                    }
                }
                ObjectPrevPositionRef(bone) = result.ObjectPosition;
                ObjectMoveRef(bone) = result.ObjectMove;
                ObjectScaleRef(bone) = result.ObjectScale;
            }
        }

        /// <summary>
        /// Gives the number of simulation steps this frame. With m_UpdateRate at zero or below,
        /// every frame takes one step. Otherwise delta time accumulates in m_Time and one step is
        /// taken per whole period, with at most 3 steps and the remainder dropped at the cap.
        /// Example at 60 Hz: m_Time 0.005 plus 0.02 gives 0.025, one step, leaving about 0.0083.
        /// Zero steps sends the job down its skip path.
        /// </summary>
        private static int StepCount(DynamicBone bone, float deltaTime) {
            int loops = 1;
            if (bone.m_UpdateRate > 0f) {
                float period = 1f / bone.m_UpdateRate;
                ref float time = ref TimeRef(bone);
                time += deltaTime;
                loops = 0;
                while (time >= period) {
                    time -= period;
                    if (++loops >= 3) {
                        time = 0f;
                        break;
                    }
                }
            }
            return loops;
        }

        /// <summary>
        /// Converts a collider to world space once per frame. The radius is scaled by the absolute
        /// x lossy scale. The half-length of the segment is height / 2 minus radius in local space,
        /// and TransformPoint applies the transform's scale. Example: radius 0.1 and height 0.5
        /// give extent 0.15, so P0 and P1 sit 0.15 either side of the centre along the chosen axis;
        /// any height of 0.2 or less makes a sphere at the centre.
        /// </summary>
        private static int GetColliderIndex(DynamicBoneCollider collider) {
            if (ColliderIndexThisFrame.TryGetValue(collider, out int found)) return found;
            Transform transform = collider.transform;
            float radius = collider.m_Radius * Mathf.Abs(transform.lossyScale.x);
            float extent = collider.m_Height * 0.5f - collider.m_Radius;
            ColliderData data = new ColliderData {
                Radius = radius,
                Inside = (byte)(collider.m_Bound == DynamicBoneCollider.Bound.Inside ? 1 : 0)
            };
            if (extent <= 0f) {
                data.P0 = transform.TransformPoint(collider.m_Center);
            } else {
                Vector3 p0 = collider.m_Center;
                Vector3 p1 = collider.m_Center;
                switch (collider.m_Direction) {
                    case DynamicBoneCollider.Direction.X:
                        p0.x -= extent;
                        p1.x += extent;
                        break;
                    case DynamicBoneCollider.Direction.Y:
                        p0.y -= extent;
                        p1.y += extent;
                        break;
                    case DynamicBoneCollider.Direction.Z:
                        p0.z -= extent;
                        p1.z += extent;
                        break;
                }
                data.Capsule = 1;
                data.P0 = transform.TransformPoint(p0);
                data.P1 = transform.TransformPoint(p1);
            }
            int index = ColliderList.Count;
            ColliderList.Add(data);
            ColliderIndexThisFrame.Add(collider, index);
            return index;
        }

        /// <summary>
        /// Unlike GrowArray, this drops old contents, so it serves only arrays refilled every
        /// frame. Size is the next power of two, at least 16, so a count of 0 still allocates 16.
        /// </summary>
        private static void EnsureCapacity<T>(ref NativeArray<T> array, int count) where T : struct {
            if (array.IsCreated && array.Length >= count) return;
            if (array.IsCreated) array.Dispose();
            array = new NativeArray<T>(Math.Max(16, Mathf.NextPowerOfTwo(Math.Max(1, count))), Allocator.Persistent);
        }

        /// <summary>
        /// Frees all registry storage and marks every slot unregistered and dirty, so no slot keeps
        /// indices into freed arrays and each is rebuilt on its next sync.
        /// </summary>
        private static void DisposeRegistry() {
            if (transforms.isCreated) transforms.Dispose();
            DisposeArray(ref readPosition);
            DisposeArray(ref readRotation);
            DisposeArray(ref readLocalPosition);
            DisposeArray(ref readLocalRotation);
            DisposeArray(ref readMatrix);
            DisposeArray(ref readValid);
            DisposeArray(ref readFrame);
            DisposeArray(ref particleStatic);
            DisposeArray(ref particleState);
            DisposeArray(ref childCounts);
            DisposeArray(ref outRotation);
            DisposeArray(ref outFlags);
            FreeParticleRanges.Clear();
            particleHighWater = 0;
            ownerByTransform = Array.Empty<Slot>();
            localByTransform = Array.Empty<int>();
            for (int i = 0; i < Slots.Count; i++) {
                Slot slot = Slots[i];
                slot.Registered = false;
                slot.NativeStateValid = false;
                slot.LayoutDirty = true;
                slot.ParticleCount = 0;
                slot.TransformIndices = Array.Empty<int>();
            }
        }

        /// <summary>
        /// Hooked to Application.quitting in Install; it also frees the per-frame arrays.
        /// </summary>
        private static void DisposeAll() {
            DisposeRegistry();
            DisposeArray(ref frames);
            DisposeArray(ref colliders);
            DisposeArray(ref colliderRefs);
        }

        private static void DisposeArray<T>(ref NativeArray<T> array) where T : struct {
            if (array.IsCreated) array.Dispose();
        }

        /// <summary>
        /// Per-bone bookkeeping. ParticleObjects and ParticleTransforms are snapshots of the
        /// managed list from the last sync, and TransformIndices, ParticleStart and ParticleCount
        /// locate the bone's data in the shared native arrays. LayoutDirty asks for a sync.
        /// PullState means the managed particles hold newer positions than native state,
        /// NativeStateValid means native state has been filled since registration, and UseVanilla
        /// keeps the bone on DynamicBone's own update.
        /// </summary>
        private sealed class Slot {
            public DynamicBone Bone;
            public IList Particles;
            public object[] ParticleObjects = Array.Empty<object>();
            public Transform[] ParticleTransforms = Array.Empty<Transform>();
            public int[] TransformIndices = Array.Empty<int>();
            public int BoneTransformIndex = -1;
            public int ParticleStart;
            public int ParticleCount;
            public int NextChildCountRefresh;
            public bool LayoutDirty = true;
            public bool PullState = true;
            public bool UseVanilla;
            public bool Registered;
            public bool NativeStateValid;
        }

        /// <summary>
        /// Sums main-thread cost over windows of 60 seconds of unscaled time and logs per-frame
        /// averages. LateUpdateTicks and LateUpdateCalls are public counters that enter the report
        /// but are not added to anywhere here.
        /// </summary>
        internal static class Stats {
            private const float ReportIntervalSeconds = 60f;
            private static int lastFrame = -1;
            private static float windowStart = -1f;
            private static int frames;
            private static bool windowJobs;
            public static long LateUpdateTicks;
            public static long BatchTicks;
            public static long LateUpdateCalls;
            public static long Bones;
            public static long Particles;
            public static int InlineFrames;
            public static int WorkerFrames;

            /// <summary>
            /// Counts at most once per frame. The first call, or a switch between the job and
            /// vanilla modes, starts a new window without counting that frame, so one report never
            /// mixes the two modes.
            /// </summary>
            public static void CountFrame() {
                int frame = Time.frameCount;
                if (frame == lastFrame) return;
                lastFrame = frame;
                bool jobs = Active;
                float now = Time.unscaledTime;
                if (windowStart < 0f || jobs != windowJobs) {
                    Reset(now, jobs);
                    return;
                }
                frames++;
                if (now - windowStart < ReportIntervalSeconds || frames == 0) return;
                // Converts Stopwatch ticks to milliseconds. Each total divided by the frame count
                // gives an average per frame.
                double ticksToMilliseconds = 1000.0 / Stopwatch.Frequency;
                double lateUpdate = LateUpdateTicks * ticksToMilliseconds / frames;
                double batch = BatchTicks * ticksToMilliseconds / frames;
                RORO.GlobalLogger?.LogInfo(
                    $"DynamicBone main thread, {(windowJobs ? "jobs" : "vanilla")}: {lateUpdate + batch:0.000} ms/frame " +
                    $"(LateUpdate {lateUpdate:0.000} + batch {batch:0.000}), components {LateUpdateCalls / (double)frames:0.0}/frame, " +
                    $"simulated {Bones / (double)frames:0.0} bones and {Particles / (double)frames:0.0} particles/frame, " +
                    $"inline frames {InlineFrames}, worker frames {WorkerFrames}, over {frames} frames");
                Reset(now, jobs);
            }

            private static void Reset(float now, bool jobs) {
                windowStart = now;
                windowJobs = jobs;
                frames = 0;
                LateUpdateTicks = 0;
                BatchTicks = 0;
                LateUpdateCalls = 0;
                Bones = 0;
                Particles = 0;
                InlineFrames = 0;
                WorkerFrames = 0;
            }
        }

        // Copies the transforms registered for this frame into native arrays before the
        // particle step.
        private struct ReadTransformsJob : IJobParallelForTransform {
            /// <summary>
            /// Entries whose Frame differs from CurrentFrame are skipped.
            /// </summary>
            public int CurrentFrame;
            [ReadOnly] public NativeArray<int> Frame;
            [WriteOnly] public NativeArray<Vector3> Position;
            [WriteOnly] public NativeArray<Quaternion> Rotation;
            [WriteOnly] public NativeArray<Vector3> LocalPosition;
            [WriteOnly] public NativeArray<Quaternion> LocalRotation;
            [WriteOnly] public NativeArray<Matrix4x4> Matrix;
            [WriteOnly] public NativeArray<byte> Valid;

            public void Execute(int index, TransformAccess transform) {
                // Entries not stamped this frame are left as they were, Valid included, because no
                // batched bone reads them.
                if (Frame[index] != CurrentFrame) return;
                // A destroyed transform is not valid; SimulateJob then marks every bone using it
                // as invalid.
                if (!transform.isValid) {
                    Valid[index] = 0;
                    return;
                }
                Valid[index] = 1;
                transform.GetPositionAndRotation(out Vector3 position, out Quaternion rotation);
                transform.GetLocalPositionAndRotation(out Vector3 localPosition, out Quaternion localRotation);
                Position[index] = position;
                Rotation[index] = rotation;
                LocalPosition[index] = localPosition;
                LocalRotation[index] = localRotation;
                Matrix[index] = transform.localToWorldMatrix;
            }
        }

        // Native memory written by one index of this job is touched by no other index in the
        // batch: a bone writes its own particle ranges and frame, and only reads transforms.
        private struct SimulateJob : IJobParallelFor {
            /// <summary>
            /// Frames is read and written only at the job's own index, so it needs no exemption
            /// from the parallel-for check.
            /// </summary>
            public NativeArray<BoneFrame> Frames;
            [ReadOnly] public NativeArray<ParticleStatic> Particles;
            /// <summary>
            /// State, OutRotation and OutFlags are indexed by particle range rather than job index,
            /// which the default parallel-for check would reject; the exemption rests on bones'
            /// ranges never overlapping.
            /// </summary>
            [NativeDisableParallelForRestriction] public NativeArray<ParticleState> State;
            [ReadOnly] public NativeArray<int> ChildCounts;
            [ReadOnly] public NativeArray<ColliderData> Colliders;
            [ReadOnly] public NativeArray<int> ColliderRefs;
            [ReadOnly] public NativeArray<Vector3> Position;
            [ReadOnly] public NativeArray<Quaternion> Rotation;
            [ReadOnly] public NativeArray<Vector3> LocalPosition;
            [ReadOnly] public NativeArray<Quaternion> LocalRotation;
            [ReadOnly] public NativeArray<Matrix4x4> Matrix;
            [ReadOnly] public NativeArray<byte> Valid;
            [NativeDisableParallelForRestriction] public NativeArray<Quaternion> OutRotation;
            [NativeDisableParallelForRestriction] public NativeArray<byte> OutFlags;

            /// <summary>
            /// Steps one bone. If the bone's transform or any particle's transform is invalid, the
            /// frame is marked Invalid and particle state is left untouched, so the main thread can
            /// fall back. Object scale is the length of the matrix's first column, which is the
            /// transform's x-axis scale. Object move is how far the bone's transform travelled
            /// since the last step.
            /// </summary>
            public void Execute(int index) {
                BoneFrame frame = Frames[index];
                int start = frame.ParticleStart;
                int count = frame.ParticleCount;
                if (Valid[frame.BoneTransformIndex] == 0) {
                    frame.Invalid = 1;
                    Frames[index] = frame;
                    return;
                }
                for (int i = 0; i < count; i++) {
                    int transformIndex = Particles[start + i].TransformIndex;
                    if (transformIndex >= 0 && Valid[transformIndex] == 0) {
                        frame.Invalid = 1;
                        Frames[index] = frame;
                        return;
                    }
                }
                Matrix4x4 objectMatrix = Matrix[frame.BoneTransformIndex];
                Vector3 objectPosition = Position[frame.BoneTransformIndex];
                float objectScale = Mathf.Abs(new Vector3(objectMatrix.m00, objectMatrix.m10, objectMatrix.m20).magnitude);
                Vector3 objectMove = objectPosition - frame.ObjectPrevPosition;
                if (frame.Loops > 0) {
                    for (int loop = 0; loop < frame.Loops; loop++) {
                        UpdateParticles1(ref frame, start, count, objectMove, objectScale);
                        UpdateParticles2(ref frame, start, count, objectScale);
                        // Inertia from the object's movement is applied on the first step only;
                        // later steps in the same frame see no movement.
                        objectMove = Vector3.zero;
                    }
                } else {
                    // Zero steps: the chain is carried along with the object and its constraints
                    // are reapplied.
                    SkipUpdateParticles(ref frame, start, count, objectMove);
                }
                ApplyParticles(start, count);
                frame.ObjectPosition = objectPosition;
                frame.ObjectMove = objectMove;
                frame.ObjectScale = objectScale;
                Frames[index] = frame;
            }

            /// <summary>
            /// Verlet step. Gravity loses the part of the rotated local gravity that points along
            /// it, clamped so gravity is never increased; force is then added and the sum scaled by
            /// object scale. Example: Gravity (0, -1, 0) and rotated local gravity (0, -0.4, 0)
            /// leave (0, -0.6, 0). The local gravity is rotated by the first particle's transform.
            /// </summary>
            private void UpdateParticles1(ref BoneFrame frame, int start, int count, Vector3 objectMove, float objectScale) {
                Vector3 gravity = frame.Gravity;
                Vector3 gravityDirection = frame.Gravity.normalized;
                Vector3 localGravity = Rotation[Particles[start].TransformIndex] * frame.LocalGravity;
                Vector3 projected = gravityDirection * Mathf.Max(Vector3.Dot(localGravity, gravityDirection), 0f);
                gravity -= projected;
                gravity = (gravity + frame.Force) * objectScale;
                for (int i = 0; i < count; i++) {
                    ParticleStatic particle = Particles[start + i];
                    ParticleState state = State[start + i];
                    if (particle.ParentIndex >= 0) {
                        // Damping 0.1 keeps 90 percent of the previous step's movement.
                        Vector3 velocity = state.Position - state.PrevPosition;
                        Vector3 inertiaStep = objectMove * particle.Inert;
                        // PrevPosition is shifted by the same inertia step, so that shift does not
                        // count as velocity on the next step.
                        state.PrevPosition = state.Position + inertiaStep;
                        state.Position += velocity * (1f - particle.Damping) + gravity + inertiaStep;
                    } else {
                        // The root follows its transform and keeps its previous position for the
                        // next velocity.
                        state.PrevPosition = state.Position;
                        state.Position = Position[particle.TransformIndex];
                    }
                    State[start + i] = state;
                }
            }

            /// <summary>
            /// Constraint pass. It starts at 1 and treats particle 0 as the root; a parent earlier
            /// in the list has already been constrained in this pass by the time its child reads
            /// its position.
            /// </summary>
            private void UpdateParticles2(ref BoneFrame frame, int start, int count, float objectScale) {
                Plane plane = new Plane();
                for (int i = 1; i < count; i++) {
                    ParticleStatic particle = Particles[start + i];
                    ParticleStatic parent = Particles[start + particle.ParentIndex];
                    if (parent.TransformIndex < 0) continue;
                    ParticleState state = State[start + i];
                    Vector3 parentPosition = State[start + particle.ParentIndex].Position;
                    Matrix4x4 parentMatrix = Matrix[parent.TransformIndex];
                    // Rest length is measured from the transforms' current world positions, so it
                    // follows animation and scale.
                    float restLength = RestLength(particle, parent, parentMatrix);
                    // Weight 0 gives stiffness 1, which pins a particle to its target; weight 1
                    // uses the particle's own stiffness.
                    float stiffness = Mathf.Lerp(1f, particle.Stiffness, frame.Weight);
                    if (stiffness > 0f || particle.Elasticity > 0f) {
                        Vector3 target = Target(particle, parentMatrix, parentPosition);
                        Vector3 delta = target - state.Position;
                        state.Position += delta * particle.Elasticity;
                        if (stiffness > 0f) {
                            delta = target - state.Position;
                            float distance = delta.magnitude;
                            // Example: rest length 0.2 and stiffness 0.75 give maxDistance 0.1; a
                            // particle 0.15 from its target moves a third of the way and ends 0.1
                            // away.
                            float maxDistance = restLength * (1f - stiffness) * 2f;
                            if (distance > maxDistance) state.Position += delta * ((distance - maxDistance) / distance);
                        }
                    }
                    if (frame.ColliderCount > 0) {
                        float particleRadius = particle.Radius * objectScale;
                        for (int c = 0; c < frame.ColliderCount; c++) {
                            Collide(Colliders[ColliderRefs[frame.ColliderStart + c]], ref state.Position, particleRadius);
                        }
                    }
                    // Projects the particle onto a plane through its parent whose normal is the
                    // parent's X axis for 1, its Y axis for 2 and its Z axis for any other nonzero
                    // value.
                    if (frame.FreezeAxis != 0) {
                        Quaternion rotation = Rotation[parent.TransformIndex];
                        Vector3 normal = frame.FreezeAxis == 1 ? rotation * Vector3.right :
                            (frame.FreezeAxis == 2 ? rotation * Vector3.up : rotation * Vector3.forward);
                        plane.SetNormalAndPosition(normal, parentPosition);
                        state.Position -= plane.normal * plane.GetDistanceToPoint(state.Position);
                    }
                    Vector3 fromParent = parentPosition - state.Position;
                    float distanceToParent = fromParent.magnitude;
                    // Restores the rest length: 0.3 from the parent with rest 0.2 moves the
                    // particle a third of the way in and leaves it 0.2 away. Skipped at zero
                    // distance, where there is no direction.
                    if (distanceToParent > 0f) state.Position += fromParent * ((distanceToParent - restLength) / distanceToParent);
                    State[start + i] = state;
                }
            }

            /// <summary>
            /// Carries the chain with the object's movement and reapplies stiffness and length
            /// constraints, without gravity, elasticity, collisions or axis freezing, so a bone at
            /// a low update rate still follows its object between steps.
            /// </summary>
            private void SkipUpdateParticles(ref BoneFrame frame, int start, int count, Vector3 objectMove) {
                for (int i = 0; i < count; i++) {
                    ParticleStatic particle = Particles[start + i];
                    ParticleState state = State[start + i];
                    if (particle.ParentIndex >= 0) {
                        state.PrevPosition += objectMove;
                        state.Position += objectMove;
                        ParticleStatic parent = Particles[start + particle.ParentIndex];
                        if (parent.TransformIndex >= 0) {
                            Vector3 parentPosition = State[start + particle.ParentIndex].Position;
                            Matrix4x4 parentMatrix = Matrix[parent.TransformIndex];
                            float restLength = RestLength(particle, parent, parentMatrix);
                            float stiffness = Mathf.Lerp(1f, particle.Stiffness, frame.Weight);
                            if (stiffness > 0f) {
                                Vector3 delta = Target(particle, parentMatrix, parentPosition) - state.Position;
                                float distance = delta.magnitude;
                                float maxDistance = restLength * (1f - stiffness) * 2f;
                                if (distance > maxDistance) state.Position += delta * ((distance - maxDistance) / distance);
                            }
                            Vector3 fromParent = parentPosition - state.Position;
                            float distanceToParent = fromParent.magnitude;
                            if (distanceToParent > 0f) state.Position += fromParent * ((distanceToParent - restLength) / distanceToParent);
                        }
                    } else if (particle.TransformIndex >= 0) {
                        state.PrevPosition = state.Position;
                        state.Position = Position[particle.TransformIndex];
                    }
                    State[start + i] = state;
                }
            }

            /// <summary>
            /// Every output rotation starts as the transform's current rotation with flags cleared.
            /// Each child in turn may then rotate its parent so that the parent's local offset to
            /// the child points at the simulated child. This happens only when the parent has at
            /// most one child, since one direction cannot match several children. A flagged parent
            /// passes its new rotation down as parent rotation times the child's local rotation.
            /// </summary>
            private void ApplyParticles(int start, int count) {
                for (int i = 0; i < count; i++) {
                    int transformIndex = Particles[start + i].TransformIndex;
                    OutFlags[start + i] = 0;
                    if (transformIndex >= 0) OutRotation[start + i] = Rotation[transformIndex];
                }
                for (int i = 1; i < count; i++) {
                    ParticleStatic particle = Particles[start + i];
                    int parentIndex = start + particle.ParentIndex;
                    if (Particles[parentIndex].TransformIndex >= 0 && ChildCounts[parentIndex] <= 1) {
                        Vector3 childLocalPosition = particle.TransformIndex >= 0 ? LocalPosition[particle.TransformIndex] : particle.EndOffset;
                        Quaternion parentRotation = OutRotation[parentIndex];
                        Vector3 target = State[start + i].Position - State[parentIndex].Position;
                        OutRotation[parentIndex] = FromToRotation(parentRotation * childLocalPosition, target) * parentRotation;
                        OutFlags[parentIndex] = RotationChanged;
                    }
                    if (particle.TransformIndex >= 0 && OutFlags[parentIndex] != 0) {
                        OutRotation[start + i] = OutRotation[parentIndex] * LocalRotation[particle.TransformIndex];
                        OutFlags[start + i] = RotationChanged;
                    }
                }
            }

            /// <summary>
            /// A particle without a transform measures its end offset through the parent's matrix;
            /// otherwise rest length is the distance between the two transforms.
            /// </summary>
            private float RestLength(ParticleStatic particle, ParticleStatic parent, Matrix4x4 parentMatrix) {
                if (particle.TransformIndex < 0) return parentMatrix.MultiplyVector(particle.EndOffset).magnitude;
                return (Position[parent.TransformIndex] - Position[particle.TransformIndex]).magnitude;
            }

            /// <summary>
            /// Replaces the parent matrix's translation with the simulated parent position, giving
            /// where the child would sit if rigidly attached to the moved parent.
            /// </summary>
            private Vector3 Target(ParticleStatic particle, Matrix4x4 parentMatrix, Vector3 parentPosition) {
                parentMatrix.SetColumn(3, parentPosition);
                return parentMatrix.MultiplyPoint3x4(particle.TransformIndex >= 0 ? LocalPosition[particle.TransformIndex] : particle.EndOffset);
            }

            private static void Collide(ColliderData collider, ref Vector3 position, float particleRadius) {
                if (collider.Capsule == 0) {
                    if (collider.Inside == 0) OutsideSphere(ref position, particleRadius, collider.P0, collider.Radius);
                    else InsideSphere(ref position, particleRadius, collider.P0, collider.Radius);
                    return;
                }
                if (collider.Inside == 0) OutsideCapsule(ref position, particleRadius, collider.P0, collider.P1, collider.Radius);
                else InsideCapsule(ref position, particleRadius, collider.P0, collider.P1, collider.Radius);
            }

            /// <summary>
            /// Pushes the particle out until its centre is sphereRadius + particleRadius from the
            /// sphere's centre. Example: radii 0.5 and 0.1 with the particle 0.3 away move it to
            /// 0.6 along the same direction. A particle exactly at the centre has no direction and
            /// is left alone.
            /// </summary>
            private static void OutsideSphere(ref Vector3 position, float particleRadius, Vector3 center, float sphereRadius) {
                float minimum = sphereRadius + particleRadius;
                Vector3 delta = position - center;
                float deltaLengthSqr = delta.sqrMagnitude;
                if (deltaLengthSqr > 0f && deltaLengthSqr < minimum * minimum) position = center + delta * (minimum / Mathf.Sqrt(deltaLengthSqr));
            }

            /// <summary>
            /// Pulls the particle back within sphereRadius - particleRadius of the centre, along
            /// its current direction.
            /// </summary>
            private static void InsideSphere(ref Vector3 position, float particleRadius, Vector3 center, float sphereRadius) {
                float maximum = sphereRadius - particleRadius;
                Vector3 delta = position - center;
                float deltaLengthSqr = delta.sqrMagnitude;
                if (deltaLengthSqr > maximum * maximum) position = center + delta * (maximum / Mathf.Sqrt(deltaLengthSqr));
            }

            /// <summary>
            /// Uses the nearest point on the segment: beyond either end the cap acts as a sphere,
            /// and in between only the perpendicular offset is lengthened. Example: P0 at the
            /// origin, P1 at (0, 1, 0), position (0.05, 0.5, 0) and minimum 0.1 give t 0.5 and
            /// offset 0.05, so the particle moves to (0.1, 0.5, 0).
            /// </summary>
            private static void OutsideCapsule(ref Vector3 position, float particleRadius, Vector3 p0, Vector3 p1, float capsuleRadius) {
                float minimum = capsuleRadius + particleRadius;
                float minimumSqr = minimum * minimum;
                Vector3 segment = p1 - p0;
                Vector3 offset = position - p0;
                float dot = Vector3.Dot(offset, segment);
                if (dot <= 0f) {
                    float distanceSqr = offset.sqrMagnitude;
                    if (distanceSqr > 0f && distanceSqr < minimumSqr) position = p0 + offset * (minimum / Mathf.Sqrt(distanceSqr));
                    return;
                }
                float segmentLengthSqr = segment.sqrMagnitude;
                if (dot >= segmentLengthSqr) {
                    offset = position - p1;
                    float distanceSqr = offset.sqrMagnitude;
                    if (distanceSqr > 0f && distanceSqr < minimumSqr) position = p1 + offset * (minimum / Mathf.Sqrt(distanceSqr));
                } else if (segmentLengthSqr > 0f) {
                    // Dividing by the squared length gives the segment parameter t between 0 and
                    // 1; subtracting segment * t leaves the perpendicular offset.
                    dot /= segmentLengthSqr;
                    offset -= segment * dot;
                    float projectedLengthSqr = offset.sqrMagnitude;
                    if (projectedLengthSqr > 0f && projectedLengthSqr < minimumSqr) {
                        float projectedLength = Mathf.Sqrt(projectedLengthSqr);
                        position += offset * ((minimum - projectedLength) / projectedLength);
                    }
                }
            }

            /// <summary>
            /// Mirrors OutsideCapsule, pulling the particle back within capsuleRadius -
            /// particleRadius of the nearest point on the segment.
            /// </summary>
            private static void InsideCapsule(ref Vector3 position, float particleRadius, Vector3 p0, Vector3 p1, float capsuleRadius) {
                float maximum = capsuleRadius - particleRadius;
                float maximumSqr = maximum * maximum;
                Vector3 segment = p1 - p0;
                Vector3 offset = position - p0;
                float dot = Vector3.Dot(offset, segment);
                if (dot <= 0f) {
                    float distanceSqr = offset.sqrMagnitude;
                    if (distanceSqr > maximumSqr) position = p0 + offset * (maximum / Mathf.Sqrt(distanceSqr));
                    return;
                }
                float segmentLengthSqr = segment.sqrMagnitude;
                if (dot >= segmentLengthSqr) {
                    offset = position - p1;
                    float distanceSqr = offset.sqrMagnitude;
                    if (distanceSqr > maximumSqr) position = p1 + offset * (maximum / Mathf.Sqrt(distanceSqr));
                } else if (segmentLengthSqr > 0f) {
                    dot /= segmentLengthSqr;
                    offset -= segment * dot;
                    float projectedLengthSqr = offset.sqrMagnitude;
                    if (projectedLengthSqr > maximumSqr) {
                        float projectedLength = Mathf.Sqrt(projectedLengthSqr);
                        position += offset * ((maximum - projectedLength) / projectedLength);
                    }
                }
            }

            /// <summary>
            /// Half-angle construction: for unit a and b, w = sqrt(2 (1 + dot)) and the rotation is
            /// (cross / w, w / 2). Example: perpendicular vectors give dot 0 and w ≈ 1.414, so the
            /// scalar part is about 0.707, a 90 degree turn. Zero-length or nearly parallel inputs
            /// give identity.
            /// </summary>
            private static Quaternion FromToRotation(Vector3 from, Vector3 to) {
                float fromLength = from.magnitude;
                float toLength = to.magnitude;
                if (fromLength < 1e-6f || toLength < 1e-6f) return Quaternion.identity;
                Vector3 a = from / fromLength;
                Vector3 b = to / toLength;
                float dot = Vector3.Dot(a, b);
                if (dot >= 0.999999f) return Quaternion.identity;
                // Opposite vectors have no unique axis, so the code takes one perpendicular to a,
                // crossing with right unless a lies along it and then with up; a half turn about
                // that axis is (axis, 0).
                if (dot <= -0.999999f) {
                    Vector3 axis = Vector3.Cross(Vector3.right, a);
                    if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
                    axis.Normalize();
                    return new Quaternion(axis.x, axis.y, axis.z, 0f);
                }
                Vector3 cross = Vector3.Cross(a, b);
                float w = Mathf.Sqrt((1f + dot) * 2f);
                float inv = 1f / w;
                return new Quaternion(cross.x * inv, cross.y * inv, cross.z * inv, w * 0.5f);
            }
        }

        /// <summary>
        /// Fields up to ColliderCount are filled on the main thread. ObjectPosition, ObjectMove,
        /// ObjectScale and Invalid are written by the job for ApplyResults.
        /// </summary>
        private struct BoneFrame {
            public int ParticleStart;
            public int ParticleCount;
            public int BoneTransformIndex;
            /// <summary>
            /// Zero selects SkipUpdateParticles.
            /// </summary>
            public int Loops;
            public Vector3 ObjectPrevPosition;
            public Vector3 Gravity;
            public Vector3 Force;
            public Vector3 LocalGravity;
            public float Weight;
            /// <summary>
            /// 0 leaves the particles free; 1, 2 and any other value freeze along the parent's X, Y
            /// and Z axes.
            /// </summary>
            public int FreezeAxis;
            public int ColliderStart;
            public int ColliderCount;
            public Vector3 ObjectPosition;
            public Vector3 ObjectMove;
            public float ObjectScale;
            public byte Invalid;
        }

        /// <summary>
        /// World-space collider. P1 is used only when Capsule is 1, Radius is already scaled, and
        /// Inside 1 keeps particles within the shape instead of outside it.
        /// </summary>
        private struct ColliderData {
            public Vector3 P0;
            public Vector3 P1;
            public float Radius;
            public byte Capsule;
            public byte Inside;
        }

        /// <summary>
        /// Mutable state for one particle, the current and previous position of the Verlet step.
        /// </summary>
        private struct ParticleState {
            public Vector3 Position;
            public Vector3 PrevPosition;
        }

        /// <summary>
        /// ParentIndex is relative to the bone's ParticleStart and is negative for the root.
        /// TransformIndex indexes the read arrays.
        /// </summary>
        private struct ParticleStatic {
            public int ParentIndex;
            public int TransformIndex;
            public float Damping;
            public float Elasticity;
            public float Stiffness;
            public float Inert;
            public float Radius;
            public Vector3 EndOffset;
        }

        /// <summary>
        /// DeltaTime -1 marks an entry already stepped on the main thread during Simulate.
        /// </summary>
        private struct PendingBone {
            public Slot Slot;
            public float DeltaTime;
            public float TimeBeforeStep;
        }

        /// <summary>
        /// A block of particle indices returned by ReleaseSlot and reused by AllocateParticleRange.
        /// </summary>
        private struct Range {
            public int Start;
            public int Count;
        }
    }
}
