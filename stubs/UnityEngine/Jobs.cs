// Stand-in for Unity's job system (Unity.Jobs, Unity.Collections, UnityEngine.Jobs). Jobs really
// run: a scheduled job starts on worker threads once the jobs it depends on have finished, and
// Complete waits for it. NativeArray keeps its values in a managed buffer.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Jobs;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    [AttributeUsage(AttributeTargets.Field)] public sealed class ReadOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class WriteOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class NativeDisableParallelForRestrictionAttribute : Attribute { }

    public partial struct NativeArray<T> : IDisposable where T : struct
    {
        T[] buffer;

        /// <summary>
        /// The allocator and options are ignored; the buffer is always zeroed, even with
        /// UninitializedMemory, which in Unity leaves the contents undefined.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            buffer = new T[length];
        }

        public bool IsCreated => buffer != null;
        public int Length => buffer?.Length ?? 0;

        public T this[int index]
        {
            get => Buffer[index];
            set => Buffer[index] = value;
        }

        T[] Buffer => buffer ?? throw new ObjectDisposedException("NativeArray");

        /// <summary>
        /// Only this struct copy loses its buffer, so other copies still read and write it; in
        /// Unity, disposing frees the memory that every copy shares.
        /// </summary>
        public void Dispose() => buffer = null;

        public static void Copy(NativeArray<T> src, NativeArray<T> dst, int length) => Array.Copy(src.Buffer, dst.Buffer, length);
    }
}

namespace Unity.Jobs
{
    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public partial struct JobHandle
    {
        internal Task task;

        public bool IsCompleted => task == null || task.IsCompleted;

        // A failed job's exception comes out here, where the main thread waits for it.
        public void Complete() => task?.GetAwaiter().GetResult();

        /// <summary>
        /// Does nothing here, because Start already queues each job on the thread pool; Unity uses
        /// this call to push batched jobs to its workers.
        /// </summary>
        public static void ScheduleBatchedJobs() { }

        internal static JobHandle Start(JobHandle dependsOn, Action work)
        {
            Task before = dependsOn.task ?? Task.CompletedTask;
            return new JobHandle { task = before.ContinueWith(t => { t.GetAwaiter().GetResult(); work(); }, TaskScheduler.Default) };
        }

        // Splits [0, length) into batches that run in parallel on the thread pool.
        internal static void RunBatches(int length, int batch, Action<int> execute)
        {
            if (batch < 1) batch = 1;
            int batches = (length + batch - 1) / batch;
            Parallel.For(0, batches, b =>
            {
                int end = Math.Min(length, (b + 1) * batch);
                for (int i = b * batch; i < end; i++) execute(i);
            });
        }
    }

    public static partial class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor =>
            JobHandle.Start(dependsOn, () => JobHandle.RunBatches(arrayLength, innerloopBatchCount, jobData.Execute));
    }
}

namespace UnityEngine.Jobs
{
    public interface IJobParallelForTransform
    {
        void Execute(int index, TransformAccess transform);
    }

    /// <summary>What a transform job sees of one transform.</summary>
    public partial struct TransformAccess
    {
        readonly Transform transform;
        internal TransformAccess(Transform transform) { this.transform = transform; }

        public bool isValid => transform;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation) => transform.GetPositionAndRotation(out position, out rotation);
        public void GetLocalPositionAndRotation(out Vector3 localPosition, out Quaternion localRotation) => transform.GetLocalPositionAndRotation(out localPosition, out localRotation);
    }

    public partial struct TransformAccessArray : IDisposable
    {
        List<Transform> items;

        /// <summary>
        /// desiredJobCount is ignored in this stub.
        /// </summary>
        public TransformAccessArray(int capacity, int desiredJobCount = -1) { items = new List<Transform>(capacity); }

        public bool isCreated => items != null;
        public int length => items.Count;

        public Transform this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public void Add(Transform transform) => items.Add(transform);

        public void RemoveAtSwapBack(int index)
        {
            int last = items.Count - 1;
            items[index] = items[last];
            items.RemoveAt(last);
        }

        public void Dispose() => items = null;

        internal Transform[] Snapshot() => items.ToArray();
    }

    public static partial class IJobParallelForTransformExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, TransformAccessArray transforms, JobHandle dependsOn = default) where T : struct, IJobParallelForTransform
        {
            Transform[] items = transforms.Snapshot();
            // Each transform runs as its own parallel batch, whatever its hierarchy; Unity splits
            // this work by transform root.
            return JobHandle.Start(dependsOn, () => JobHandle.RunBatches(items.Length, 1, i => jobData.Execute(i, new TransformAccess(items[i]))));
        }

        public static JobHandle ScheduleReadOnly<T>(this T jobData, TransformAccessArray transforms, int batchSize, JobHandle dependsOn = default) where T : struct, IJobParallelForTransform
        {
            Transform[] items = transforms.Snapshot();
            return JobHandle.Start(dependsOn, () => JobHandle.RunBatches(items.Length, batchSize, i => jobData.Execute(i, new TransformAccess(items[i]))));
        }
    }
}
