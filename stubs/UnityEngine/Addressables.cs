// Stand-in for Unity's Addressables: keys resolve against an in-memory table that the game fills
// (Addressables.Assets). A load finishes at once; a released handle is no longer valid.
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public partial class AssetReference
    {
        readonly string m_AssetGUID;
        public AssetReference(string guid) { m_AssetGUID = guid; }
        public virtual object RuntimeKey => m_AssetGUID;
        /// <summary>
        /// Only a null or empty key counts as invalid in this stub; Addressables also rejects a key
        /// that is not a well-formed GUID.
        /// </summary>
        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(m_AssetGUID);
    }

    public partial class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }

    public static partial class Addressables
    {
        /// <summary>The game's content, by key (the host's part).</summary>
        public static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            string name = (key is AssetReference reference ? reference.RuntimeKey : key)?.ToString() ?? "";
            Assets.TryGetValue(name, out Object asset);
            return new AsyncOperationHandle<TObject>(new AsyncOperation<TObject>(asset is TObject found ? found : default, asset is TObject));
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => handle.Operation.Released = true;
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    internal sealed class AsyncOperation<TObject>
    {
        internal readonly TObject Result;
        internal readonly bool Found;
        internal bool Released;
        internal AsyncOperation(TObject result, bool found) { Result = result; Found = found; }
    }

    public partial struct AsyncOperationHandle<TObject>
    {
        internal readonly AsyncOperation<TObject> Operation;
        internal AsyncOperationHandle(AsyncOperation<TObject> operation) { Operation = operation; }

        public bool IsValid() => Operation != null && !Operation.Released;
        public bool IsDone => IsValid();
        /// <summary>
        /// A released or never-created handle gives the default value here, where Addressables
        /// throws on use of an invalid handle.
        /// </summary>
        public TObject Result => IsValid() ? Operation.Result : default;
        public AsyncOperationStatus Status => !IsValid() ? AsyncOperationStatus.None : Operation.Found ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
    }
}
