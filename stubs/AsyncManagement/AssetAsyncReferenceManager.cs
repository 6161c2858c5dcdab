// Stand-in for the game's AsyncManagement assembly: its asset loader hands out Addressables loads,
// tagged with when they may be unloaded.
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RoR2.ContentManagement
{
    public enum AsyncReferenceHandleUnloadType { OnRunEnd }

    public static partial class AssetAsyncReferenceManager<T> where T : Object
    {
        public static AsyncOperationHandle<T> LoadAsset(AssetReferenceT<T> assetReference, AsyncReferenceHandleUnloadType unloadType)
            => Addressables.LoadAssetAsync<T>(assetReference);
    }
}
