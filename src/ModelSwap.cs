/*
 * Replaces a survivor's stock body with a model from an asset bundle, while the stock rig keeps
 * working underneath it. Load reads the bundle and converts the prefab's materials to the game's
 * HGStandard shader. Apply must come after a successful Load: it instantiates the prefab under the
 * model anchor and adds AnimMirror to copy locomotion parameters from the stock Animator. It also
 * hides every donor mesh, publishes the new renderers to CharacterModel and retargets ChildLocator
 * sockets. ModelGuard stays on the anchor and restores the renderers and the hiding after skin
 * changes or other code alters them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace SolemnLamentMod
{
    internal static class ModelSwap
    {
        public const string BundleFile = "solemnlament";
        public const string PrefabName = "SolemnLamentModel";

        static GameObject modelPrefab;
        static Shader hgStandard;
        /// <summary>
        /// Reflection reaches ChildLocator's socket list. If the field is not found, this is null
        /// and Apply skips socket retargeting.
        /// </summary>
        static readonly FieldInfo PairsField = typeof(ChildLocator).GetField("transformPairs",
            BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

        /// <summary>
        /// On any failure this returns false and leaves modelPrefab unset, and Apply then does
        /// nothing.
        /// </summary>
        public static bool Load(string pluginDir)
        {
            var path = Path.Combine(pluginDir, BundleFile);
            if (!File.Exists(path))
            {
                SolemnLamentPlugin.Log.LogWarning("Model bundle not found at " + path
                    + "; keeping Commando model.");
                return false;
            }

            var bundle = AssetBundle.LoadFromFile(path);
            if (!bundle) { SolemnLamentPlugin.Log.LogError("Failed to load model bundle."); return false; }

            modelPrefab = bundle.LoadAsset<GameObject>(PrefabName);
            if (!modelPrefab)
            {
                SolemnLamentPlugin.Log.LogError("Prefab " + PrefabName + " not in bundle. Assets: "
                    + string.Join(", ", bundle.GetAllAssetNames()));
                return false;
            }

            // If the shader cannot be loaded, ConvertMaterial returns early and every material
            // keeps its original shader.
            hgStandard = Assets.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader");

            // The prefab's shared materials are converted in place once, so every instance Apply
            // creates uses the converted materials.
            foreach (var r in modelPrefab.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials) ConvertMaterial(m);
            return true;
        }

        static void ConvertMaterial(Material m)
        {
            // Skipping materials already on HGStandard means a material shared by several
            // renderers is converted only once.
            if (!m || !hgStandard || m.shader == hgStandard) return;
            // The texture, normal map and tint are read before the shader changes, then written
            // into HGStandard's own property names.
            var albedo = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
            var normal = m.HasProperty("_BumpMap") ? m.GetTexture("_BumpMap") : null;
            var tint = m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;

            m.shader = hgStandard;
            m.SetTexture("_MainTex", albedo);
            m.SetColor("_Color", tint);
            if (normal)
            {
                m.SetTexture("_NormalTex", normal);
                m.SetFloat("_NormalStrength", 1f);
            }
            m.SetFloat("_Smoothness", 0.2f);
            m.SetFloat("_SpecularStrength", 0.1f);
            // The match is a case-insensitive substring of the material name, so "Butterfly_Wing"
            // or "decalFront" get the alpha cutout.
            if (m.name.ToLower().Contains("decal") || m.name.ToLower().Contains("butterfly"))
                m.EnableKeyword("CUTOUT");   // alpha-tested: hard edges, no translucency queue
        }

        public static void Apply(GameObject root, bool isDisplay)
        {
            if (!modelPrefab || !root) return;

            // A character-select display has its CharacterModel on a child. An in-game body
            // reaches its model through ModelLocator.
            Transform anchor = isDisplay
                ? root.GetComponentInChildren<CharacterModel>()?.transform
                : root.GetComponent<ModelLocator>()?.modelTransform;
            if (!anchor) { SolemnLamentPlugin.Log.LogError("No model transform on " + root.name); return; }

            var oldModel = anchor.GetComponent<CharacterModel>();
            // The guard added below marks the anchor as swapped, so calling Apply again on the
            // same body creates no second instance.
            if (anchor.GetComponent<ModelGuard>()) return;   // already swapped

            // Instantiate as a child of the same anchor: same rotation semantics as the old model.
            var instance = Object.Instantiate(modelPrefab, anchor, false);
            instance.name = PrefabName;
            // The position and rotation are zeroed after parenting, so the new model sits exactly
            // at the anchor, as the stock model does.
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;

            // The stock Animator keeps running; our rig's Animator copies its parameters each frame.
            var mirror = instance.AddComponent<AnimMirror>();
            mirror.source = anchor.GetComponent<Animator>();
            mirror.target = instance.GetComponent<Animator>();

            // Only renderers with at most one material are published, since a RendererInfo holds a
            // single default material. Renderers with more materials are left out of the list.
            var ourInfos = instance.GetComponentsInChildren<Renderer>(true)
                .Where(r => (r is SkinnedMeshRenderer || r is MeshRenderer)
                            && r.sharedMaterials.Length <= 1)
                .Select(r => new CharacterModel.RendererInfo
                {
                    renderer = r,
                    defaultMaterial = r.sharedMaterial,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false,
                })
                .ToArray();

            // The donor mesh stays under the same anchor (so item displays and ChildLocator
            // lookups line up) but must never render: every mesh renderer under the anchor
            // that is not ours is disabled, and ModelGuard keeps it that way.
            var hidden = anchor.GetComponentsInChildren<Renderer>(true)
                .Where(r => !r.transform.IsChildOf(instance.transform)
                            && (r is SkinnedMeshRenderer || r is MeshRenderer))
                .ToArray();
            foreach (var r in hidden) r.enabled = false;

            // Publish our renderers; the guard reapplies them after skin changes.
            if (oldModel) oldModel.baseRendererInfos = ourInfos;
            var guard = anchor.gameObject.AddComponent<ModelGuard>();
            guard.ours = ourInfos;
            guard.hide = hidden;

            // ChildLocator: retarget stock sockets that exist in our prefab so items display on us.
            var childLocator = anchor.GetComponent<ChildLocator>();
            if (childLocator && PairsField != null)
            {
                var pairs = (ChildLocator.NameTransformPair[])PairsField.GetValue(childLocator);
                if (pairs != null)
                {
                    for (var i = 0; i < pairs.Length; i++)
                    {
                        // Each stock socket is matched by exact name anywhere in the new model's
                        // hierarchy.
                        var t = FindDeep(instance.transform, pairs[i].name);
                        // Indexing an array of structs writes into the array element itself.
                        if (t) pairs[i].transform = t;   // missing socket keeps the stock one
                    }
                    PairsField.SetValue(childLocator, pairs);   // value-type array: write back
                }
            }
        }

        /// <summary>
        /// Depth-first search in pre-order that returns the first transform with an exact,
        /// case-sensitive name match, or null if none matches.
        /// </summary>
        public static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            foreach (Transform c in t)
            {
                var found = FindDeep(c, name);
                if (found) return found;
            }
            return null;
        }
    }

    // Copies the stock animator's locomotion parameters onto our rig's animator each frame.
    public class AnimMirror : MonoBehaviour
    {
        public Animator source, target;

        static readonly string[] Bools = { "isMoving", "isSprinting", "isGrounded" };
        static readonly string[] Floats = { "upSpeed", "forwardSpeed", "rightSpeed", "walkSpeed" };
        /// <summary>
        /// The hashes are resolved once, on the first frame both controllers exist, and are not
        /// refreshed if the source controller changes later.
        /// </summary>
        int[] srcB, srcF;   // source hashes the controller actually has; 0 = absent

        void Update()
        {
            if (!source || !target || !source.runtimeAnimatorController
                || !target.runtimeAnimatorController) return;
            if (srcB == null)
            {
                var names = new HashSet<string>(source.parameters.Select(p => p.name));
                srcB = Bools.Select(n => names.Contains(n) ? Animator.StringToHash(n) : 0).ToArray();
                srcF = Floats.Select(n => names.Contains(n) ? Animator.StringToHash(n) : 0).ToArray();
            }
            for (var i = 0; i < Bools.Length; i++)
                if (srcB[i] != 0) target.SetBool(Bools[i], source.GetBool(srcB[i]));
            for (var i = 0; i < Floats.Length; i++)
                if (srcF[i] != 0) target.SetFloat(Floats[i], source.GetFloat(srcF[i]));
        }
    }

    // Keeps CharacterModel republishing our rendererInfos across skin changes and re-asserts
    // the donor-mesh hiding.
    public class ModelGuard : MonoBehaviour
    {
        public CharacterModel.RendererInfo[] ours;
        public Renderer[] hide;
        CharacterModel model;

        /// <summary>
        /// AddComponent runs Awake at once, before Apply assigns ours and hide, which is why
        /// Reapply and LateUpdate check both for null.
        /// </summary>
        void Awake()
        {
            model = GetComponent<CharacterModel>();
            var skinCtrl = GetComponent<ModelSkinController>();
            if (skinCtrl) skinCtrl.onSkinApplied += _ => Reapply();
        }

        void Reapply()
        {
            // The comparison is by array reference, so it returns early once the published array
            // is already ours.
            if (model && ours != null && ours.Length > 0 && model.baseRendererInfos != ours)
            {
                model.baseRendererInfos = ours;
                // forceUpdate has CharacterModel pick up the replaced renderer list instead of
                // keeping the skin's renderers.
                model.forceUpdate = true;
            }
        }

        void LateUpdate()
        {
            // Per-frame check (first element): reapply only while the infos have drifted,
            // so no dirty loop.
            if (model && ours != null && ours.Length > 0
                && (model.baseRendererInfos == null || model.baseRendererInfos.Length == 0
                    || model.baseRendererInfos[0].renderer != ours[0].renderer))
                Reapply();
            // Donor meshes never render, even if something re-enables them.
            if (hide != null)
                foreach (var r in hide)
                    if (r && r.enabled) r.enabled = false;
        }
    }
}
