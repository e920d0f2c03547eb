/*
 * Stand-in for the game's own content (RoR2), served through Addressables: Commando's body and
 * display prefabs with the components the plugin reads, a monster body, the vanilla effects and
 * the HGStandard shader. Each is built in code as a plain prefab when first asked for.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    internal static class StandInContent
    {
        internal static readonly string[] LocomotionParameters = { "isMoving", "isSprinting", "isGrounded", "upSpeed", "forwardSpeed", "rightSpeed", "walkSpeed" };

        internal static void Register(Dictionary<string, Func<UnityEngine.Object>> catalog)
        {
            catalog["RoR2/Base/Commando/CommandoBody.prefab"] = () => Body("CommandoBody", true);
            catalog["RoR2/Base/Commando/CommandoDisplay.prefab"] = () => Display();
            catalog["RoR2/Base/Lemurian/LemurianBody.prefab"] = () => Body("LemurianBody", false);
            foreach (var effect in new[] { "Huntress/HuntressBlinkEffect", "Commando/TracerCommandoDefault", "Huntress/TracerHuntressSnipe", "Commando/HitsparkCommando", "Commando/MuzzleflashCommando" })
                catalog["RoR2/Base/" + effect + ".prefab"] = () => Effect(effect.Substring(effect.IndexOf('/') + 1));
            catalog["RoR2/Base/Shaders/HGStandard.shader"] = () => new Shader("HGStandard", "_MainTex", "_Color", "_NormalTex", "_NormalStrength", "_Smoothness", "_SpecularStrength");
        }

        static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>A playable body (state machines, skills, input) or a monster that only stands and takes hits.</summary>
        static GameObject Body(string name, bool playable)
        {
            var root = GameObject.Prefab(name);
            var body = root.AddComponent<CharacterBody>();
            root.AddComponent<HealthComponent>();
            root.AddComponent<TeamComponent>();
            root.AddComponent<CharacterMotor>().Motor = root.AddComponent<KinematicCharacterController.KinematicCharacterMotor>();
            root.AddComponent<CharacterDirection>();
            var model = Model(Child(root.transform, "ModelBase").transform, playable ? "mdlCommandoDualies" : "mdlLemurian", playable);
            root.AddComponent<ModelLocator>().modelTransform = model.transform;
            var hurtBox = Child(model.transform, "HurtBox").AddComponent<HurtBox>();
            hurtBox.transform.localPosition = Vector3.up;
            hurtBox.healthComponent = root.GetComponent<HealthComponent>();
            body.mainHurtBox = hurtBox;
            body.baseNameToken = name.ToUpperInvariant() + "_NAME";
            if (!playable)
            {
                // The monster gets 2000 health plus 600 per level, far more than the game's
                // Lemurian, so it lasts through many hits.
                body.baseMaxHealth = 2000f;
                body.levelMaxHealth = 600f;
                return root;
            }
            body.baseMaxHealth = 110f;
            body.levelMaxHealth = 33f;
            root.AddComponent<InputBankTest>();
            Machine(root, "Body", typeof(GenericCharacterMain));
            Machine(root, "Weapon", typeof(Idle));
            var slots = root.AddComponent<SkillLocator>();
            slots.primary = Skill(root, "CommandoPrimary", "Weapon");
            slots.secondary = Skill(root, "CommandoSecondary", "Weapon");
            slots.utility = Skill(root, "CommandoUtility", "Body");
            slots.special = Skill(root, "CommandoSpecial", "Weapon");
            return root;
        }

        static void Machine(GameObject root, string name, Type main)
        {
            var machine = root.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.mainStateType = new SerializableEntityStateType(main);
        }

        static GenericSkill Skill(GameObject root, string name, string machine)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = def.skillName = name;
            def.skillNameToken = name.ToUpperInvariant() + "_NAME";
            // Every skill enters the empty Idle state, unlike the game's Commando, whose skills
            // each run their own firing, sliding or shooting state.
            def.activationState = new SerializableEntityStateType(typeof(Idle));
            def.activationStateMachineName = machine;
            def.icon = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "tex" + name }, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = name + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false) } };
            var slot = root.AddComponent<GenericSkill>();
            slot.skillName = name;
            typeof(GenericSkill).GetField("_skillFamily", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(slot, family);
            return slot;
        }

        static GameObject Display()
        {
            var root = GameObject.Prefab("CommandoDisplay");
            Model(root.transform, "mdlCommandoDualies", true);
            return root;
        }

        /// <summary>
        /// The model: CharacterModel listing its meshes, one default skin, an Animator with the
        /// locomotion parameters and, for Commando, the pistols' muzzles in the ChildLocator.
        /// </summary>
        static GameObject Model(Transform parent, string name, bool commando)
        {
            var model = Child(parent, name);
            var meshes = new List<CharacterModel.RendererInfo>();
            foreach (var mesh in commando ? new[] { "CommandoMesh", "GunMeshL", "GunMeshR" } : new[] { name + "Mesh" })
            {
                Renderer r = mesh.StartsWith("Gun") ? (Renderer)Child(model.transform, mesh).AddComponent<MeshRenderer>() : Child(model.transform, mesh).AddComponent<SkinnedMeshRenderer>();
                // These materials use Unity's Standard shader, not the HGStandard shader that the
                // game's character materials use.
                r.sharedMaterial = new Material(Shader.Find("Standard")) { name = "mat" + mesh };
                meshes.Add(new CharacterModel.RendererInfo { renderer = r, defaultMaterial = r.sharedMaterial });
            }
            model.AddComponent<CharacterModel>().baseRendererInfos = meshes.ToArray();
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skin" + name + "Default";
            skin.rendererInfos = meshes.ToArray();
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            var animator = model.AddComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController { name = name };
            animator.parameters = Array.ConvertAll(LocomotionParameters, p => new AnimatorControllerParameter { name = p });
            var pairs = new List<ChildLocator.NameTransformPair>();
            if (commando)
                foreach (var (muzzle, side) in new[] { ("MuzzleLeft", -0.4f), ("MuzzleRight", 0.4f) })
                {
                    var t = Child(model.transform, muzzle).transform;
                    t.localPosition = new Vector3(side, 1.3f, 0.6f);
                    pairs.Add(new ChildLocator.NameTransformPair { name = muzzle, transform = t });
                }
            var locator = model.AddComponent<ChildLocator>();
            typeof(ChildLocator).GetField("transformPairs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(locator, pairs.ToArray());
            return model;
        }

        static GameObject Effect(string name)
        {
            var root = GameObject.Prefab(name);
            root.AddComponent<EffectComponent>();
            root.AddComponent<DestroyOnTimer>();
            return root;
        }
    }
}
