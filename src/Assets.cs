/*
 * Loads vanilla effect prefabs through Addressables on first access and caches each one in its own
 * field, so later accesses reuse it.
 */
using UnityEngine;

namespace SolemnLamentMod
{
    internal static class Assets
    {
        private static GameObject _blink;
        private static GameObject _tracer;
        private static GameObject _tracerHeavy;
        private static GameObject _hit;
        private static GameObject _muzzle;

        /// <summary>
        /// Blocks until the Addressables load finishes. A failed lookup is logged and returns null
        /// instead of throwing, so callers must handle a missing asset.
        /// </summary>
        public static T Load<T>(string key) where T : Object
        {
            try
            {
                var h = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(key);
                return h.WaitForCompletion();
            }
            catch (System.Exception e)
            {
                SolemnLamentPlugin.Log.LogWarning("Asset not found: " + key + " (" + e.Message + ")");
                return null;
            }
        }

        /// <summary>
        /// Unity's bool test treats a null or destroyed cache as false, so a failed load is retried
        /// on every access.
        /// </summary>
        public static GameObject BlinkEffect => _blink ? _blink : (_blink = Load<GameObject>("RoR2/Base/Huntress/HuntressBlinkEffect.prefab"));
        public static GameObject Tracer => _tracer ? _tracer : (_tracer = Load<GameObject>("RoR2/Base/Commando/TracerCommandoDefault.prefab"));
        public static GameObject TracerHeavy => _tracerHeavy ? _tracerHeavy : (_tracerHeavy = Load<GameObject>("RoR2/Base/Huntress/TracerHuntressSnipe.prefab"));
        public static GameObject Hit => _hit ? _hit : (_hit = Load<GameObject>("RoR2/Base/Commando/HitsparkCommando.prefab"));
        public static GameObject Muzzle => _muzzle ? _muzzle : (_muzzle = Load<GameObject>("RoR2/Base/Commando/MuzzleflashCommando.prefab"));
    }
}
