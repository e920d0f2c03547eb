/*
 * Stand-in for the game's attacks, effects, models and language tables (RoR2): bullets cast
 * against the hurtboxes of other teams, blasts by radius, effects spawned as live copies with
 * their EffectData, the model's child locator, renderer list and skins, and strings per language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    /// <summary>
    /// A ray from origin along aimVector up to maxDistance (or the first wall), widened by radius,
    /// that hits the hurtboxes of bodies not on the owner's team: only the nearest unless
    /// stopperMask is 0. One DamageInfo and one hit effect per hit, one tracer per shot.
    /// </summary>
    public class BulletAttack
    {
        /// <summary>
        /// Only None exists here; the game also has falloff models that scale bullet damage by
        /// distance.
        /// </summary>
        public enum FalloffModel { None }
        public GameObject owner, weapon, tracerEffectPrefab, hitEffectPrefab;
        public Vector3 origin, aimVector;
        public float minSpread, maxSpread, maxDistance = 200f, radius, damage = 1f, force, procCoefficient = 1f;
        public bool isCrit, smartCollision;
        public string muzzleName = "";
        public LayerMask stopperMask = ~0;
        public FalloffModel falloffModel;
        public DamageColorIndex damageColorIndex;
        public DamageType damageType;

        public void Fire()
        {
            // minSpread, maxSpread and smartCollision are not read, so every bullet goes straight
            // along aimVector; the game scatters bullets within the spread.
            Vector3 dir = aimVector.normalized;
            float max = maxDistance;
            if (Physics.Raycast(origin, dir, out RaycastHit wall, max, LayerIndex.world.mask)) max = wall.distance;
            var team = owner ? owner.GetComponent<TeamComponent>() : null;
            var hits = new List<(float distance, HurtBox box)>();
            foreach (var body in TeamComponent.BodiesOutside(team ? team.teamIndex : TeamIndex.None))
            {
                var box = body.mainHurtBox;
                if (!box || body.gameObject == owner) continue;
                Vector3 to = box.transform.position - origin;
                float along = Vector3.Dot(to, dir), reach = radius + body.radius, off2 = to.sqrMagnitude - along * along;
                if (off2 > reach * reach) continue;
                float half = Mathf.Sqrt(reach * reach - off2), enter = along - half;
                if (enter <= max && along + half >= 0f) hits.Add((Mathf.Max(0f, enter), box));
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            if (stopperMask != 0 && hits.Count > 1) hits.RemoveRange(1, hits.Count - 1);
            Vector3 end = origin + dir * (hits.Count > 0 && stopperMask != 0 ? hits[0].distance : max);
            foreach (var (distance, box) in hits)
            {
                Vector3 point = origin + dir * distance;
                var info = new DamageInfo
                {
                    attacker = owner, inflictor = weapon, damage = damage, crit = isCrit, force = dir * force,
                    procCoefficient = procCoefficient, position = point, damageColorIndex = damageColorIndex, damageType = damageType,
                };
                R2API.DamageAPI.CopyModdedDamageTypes(this, info);
                if (box.healthComponent) box.healthComponent.TakeDamage(info);
                if (hitEffectPrefab) EffectManager.SpawnEffect(hitEffectPrefab, new EffectData { origin = point }, true);
            }
            if (!tracerEffectPrefab) return;
            var tracer = new EffectData { start = origin, origin = end };
            var locator = EffectData.Locator(owner);
            if (locator) tracer.SetChildLocatorTransformReference(owner, locator.FindChildIndex(muzzleName));
            EffectManager.SpawnEffect(tracerEffectPrefab, tracer, true);
        }
    }

    /// <summary>Hits every body within radius of position, less its own radius, outside teamIndex.</summary>
    public class BlastAttack
    {
        public enum FalloffModel { None }
        public struct Result { public int hitCount; }
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public FalloffModel falloffModel;
        public DamageColorIndex damageColorIndex;
        public DamageType damageType;
        public AttackerFiltering attackerFiltering;

        public Result Fire()
        {
            var result = new Result();
            foreach (var body in TeamComponent.BodiesOutside(teamIndex))
            {
                // attackerFiltering is not read, so the attacker is always skipped; in the game,
                // AlwaysHitSelf lets a blast hit its own attacker.
                if (body.gameObject == attacker || !body.healthComponent) continue;
                Vector3 to = body.transform.position - position;
                if (to.magnitude - body.radius > radius) continue;
                var info = new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage, crit = crit, force = to.normalized * baseForce,
                    procCoefficient = procCoefficient, position = body.corePosition, damageColorIndex = damageColorIndex, damageType = damageType,
                };
                R2API.DamageAPI.CopyModdedDamageTypes(this, info);
                body.healthComponent.TakeDamage(info);
                result.hitCount++;
            }
            return result;
        }
    }

    public class EffectData
    {
        public Vector3 origin, start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f, genericFloat;
        GameObject rootObject;
        int childIndex = -1;

        internal static ChildLocator Locator(GameObject root)
        {
            var model = root ? root.GetComponent<ModelLocator>()?.modelTransform : null;
            return model ? model.GetComponent<ChildLocator>() : null;
        }

        public void SetChildLocatorTransformReference(GameObject root, int index) { rootObject = root; childIndex = index; }
        public Transform ResolveChildLocatorTransformReference() => Locator(rootObject)?.FindChild(childIndex);
        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public class EffectComponent : MonoBehaviour
    {
        public bool parentToReferencedTransform, positionAtReferencedTransform;
        [NonSerialized] public EffectData effectData;
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, Always }
        public enum VFXIntensity { Low, Medium, High }
        public bool DoNotPool;
        public VFXPriority vfxPriority;
        public VFXIntensity vfxIntensity;
    }

    /// <summary>Removes the game's own plain effects after their time.</summary>
    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration = 0.5f;
        [NonSerialized] float age;

        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration) Destroy(gameObject);
        }
    }

    public static class EffectManager
    {
        /// <summary>A live copy of the prefab at the data's origin, or on the referenced child when the prefab asks.</summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            // Any prefab is spawned here and transmit is ignored; the game spawns only prefabs
            // found in EffectCatalog and logs an error for the others.
            if (!effectPrefab) return;
            StandIn.Record.Effect(effectPrefab.name);
            var instance = UnityEngine.Object.Instantiate(effectPrefab);
            instance.transform.position = effectData.origin;
            var component = instance.GetComponent<EffectComponent>();
            if (!component) return;
            component.effectData = effectData.Clone();
            var reference = effectData.ResolveChildLocatorTransformReference();
            if (!reference) return;
            if (component.positionAtReferencedTransform) instance.transform.position = reference.position;
            if (component.parentToReferencedTransform) instance.transform.SetParent(reference, true);
        }

        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            var locator = EffectData.Locator(obj);
            var muzzle = locator ? locator.FindChild(muzzleName) : null;
            if (!muzzle) return;
            var data = new EffectData { origin = muzzle.position };
            data.SetChildLocatorTransformReference(obj, locator.FindChildIndex(muzzleName));
            SpawnEffect(effectPrefab, data, false);
        }
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        [SerializeField] private NameTransformPair[] transformPairs = new NameTransformPair[0];

        public int FindChildIndex(string childName) => Array.FindIndex(transformPairs, p => p.name == childName);
        public Transform FindChild(int index) => index >= 0 && index < transformPairs.Length ? transformPairs[index].transform : null;
        public Transform FindChild(string childName) => FindChild(FindChildIndex(childName));
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    /// <summary>Shows the renderers it lists, each with its default material, every frame.</summary>
    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        [NonSerialized] public bool forceUpdate;

        void LateUpdate()
        {
            foreach (var info in baseRendererInfos)
            {
                if (!info.renderer) continue;
                info.renderer.enabled = true;
                if (info.defaultMaterial) info.renderer.sharedMaterial = info.defaultMaterial;
            }
            forceUpdate = false;
        }
    }

    public class SkinDef : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public event Action<int> onSkinApplied;

        /// <summary>Puts the skin's renderer list on the CharacterModel, then tells the listeners.</summary>
        public void ApplySkin(int skinIndex)
        {
            var model = GetComponent<CharacterModel>();
            if (model && skinIndex >= 0 && skinIndex < skins.Length) model.baseRendererInfos = skins[skinIndex].rendererInfos.ToArray();
            onSkinApplied?.Invoke(skinIndex);
        }
    }

    /// <summary>
    /// The game's string tables: a token is looked up in the language's table, else in the table
    /// for every language (under ""), else it stands for itself.
    /// </summary>
    public static class Language
    {
        static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();
        public static string currentLanguageName { get; set; } = "en";

        internal static void SetString(string language, string token, string text)
        {
            if (!tables.TryGetValue(language, out var table)) tables[language] = table = new Dictionary<string, string>();
            table[token] = text;
        }

        public static string GetString(string token) => GetString(token, currentLanguageName);

        /// <summary>
        /// Falls back to the "" table, not to English; the game falls back to the English string
        /// before returning the token itself.
        /// </summary>
        public static string GetString(string token, string language) =>
            tables.TryGetValue(language, out var t) && t.TryGetValue(token, out var s) ? s
            : tables.TryGetValue("", out var all) && all.TryGetValue(token, out var a) ? a : token;
    }
}
