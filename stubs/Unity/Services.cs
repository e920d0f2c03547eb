/*
 * Stand-in for Unity's Addressables (UnityEngine.AddressableAssets) and networking
 * (UnityEngine.Networking). Addressables serve the stand-in game's content by key and throw on an
 * unknown key; in this single-player stand-in the local game is the server.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.AddressableAssets
{
    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(object key) : base("No asset for key " + key) { }
    }

    public static class Addressables
    {
        static readonly Dictionary<string, Func<Object>> catalog = new Dictionary<string, Func<Object>>();
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        static Addressables() => RoR2.StandInContent.Register(catalog);

        public static ResourceManagement.AsyncOperations.AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            var k = key as string ?? "";
            if (!loaded.TryGetValue(k, out var asset))
            {
                if (!catalog.TryGetValue(k, out var make)) throw new InvalidKeyException(key);
                loaded[k] = asset = make();
            }
            if (!(asset is T result)) throw new InvalidKeyException(key);
            return new ResourceManagement.AsyncOperations.AsyncOperationHandle<T>(result);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        readonly T result;
        public AsyncOperationHandle(T result) { this.result = result; }
        public T WaitForCompletion() => result;
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>
        /// Always true in this stub, unlike Unity's NetworkServer.active, which is true only after
        /// a server has been started.
        /// </summary>
        public static bool active => true;
    }
}
