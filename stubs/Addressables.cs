// Stand-in for Unity's Addressables: catalogs that map keys to assets, loaded on first use and
// then shared. The game's catalog holds placeholders for its assets (GameAssets.cs).
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // The catalogs loaded so far, the game's first; a host may take one out or add one.
        public static readonly List<ResourceLocationMap> ResourceLocators = new List<ResourceLocationMap> { RoR2.GameAssets.Catalog() };

        // An unknown key, or an asset of another type, completes with null.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            foreach (var locator in ResourceLocators)
                if (locator.TryLoad(key, out var asset)) return new AsyncOperationHandle<T>(asset as T);
            return new AsyncOperationHandle<T>(null);
        }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public class ResourceLocationMap
    {
        private readonly Dictionary<object, Lazy<Object>> assets = new Dictionary<object, Lazy<Object>>();

        public IEnumerable<object> Keys { get { return assets.Keys; } }

        public void Add(object key, Func<Object> load) { assets[key] = new Lazy<Object>(load); }

        internal bool TryLoad(object key, out Object asset)
        {
            asset = assets.TryGetValue(key, out var lazy) ? lazy.Value : null;
            return lazy != null;
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    // Loads here finish at once, so the handle only hands on the result.
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;
        public AsyncOperationHandle(T result) { this.result = result; }
        public T WaitForCompletion() { return result; }
    }
}
