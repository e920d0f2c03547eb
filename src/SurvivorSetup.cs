/*
 * Builds the survivor by cloning the Commando body and display prefabs, retuning the body's stats,
 * attaching the gun and jump components and applying the custom model when one loads. SetupSkills
 * then makes one SkillDef per slot and replaces each GenericSkill's family with a new
 * single-variant family through reflection. The four skill states, the body, the skill defs, the
 * families and the survivor def are all registered through ContentAddition. Init must run once,
 * before any of that content is needed, and the tokens it names are filled in by Tokens.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using R2API;
using System.Reflection;
using UnityEngine;

namespace SolemnLamentMod
{
    internal static class SurvivorSetup
    {
        /// <summary>
        /// These stay null until Init runs and then hold the registered clones and the survivor def
        /// built from them.
        /// </summary>
        public static GameObject BodyPrefab, DisplayPrefab;
        public static SurvivorDef Survivor;

        /// <summary>
        /// Backing field of a GenericSkill's family. SetFamily writes to it directly so that a slot
        /// on the cloned prefab can be given a new family. It is looked up once, when the class is
        /// first used.
        /// </summary>
        private static readonly FieldInfo SkillFamilyField =
            typeof(GenericSkill).GetField("_skillFamily",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

        public static void Init()
        {
            var commando = Assets.Load<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
            var commandoDisplay = Assets.Load<GameObject>("RoR2/Base/Commando/CommandoDisplay.prefab");
            // The third argument marks the body clone for network registration. The display clone,
            // shown only on the selection screen, is not registered.
            BodyPrefab = PrefabAPI.InstantiateClone(commando, "SolemnLamentBody", true);
            DisplayPrefab = PrefabAPI.InstantiateClone(commandoDisplay, "SolemnLamentDisplay", false);

            var body = BodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = "SOLEMNLAMENT_NAME";
            body.subtitleNameToken = "SOLEMNLAMENT_SUBTITLE";
            body.bodyColor = new Color(0.92f, 0.92f, 0.95f);
            body.baseMaxHealth = 110f;
            body.levelMaxHealth = 33f;
            body.baseRegen = 1f;
            body.levelRegen = 0.2f;
            body.baseDamage = 12f;
            body.levelDamage = 2.4f;
            body.baseMoveSpeed = 7f;
            body.baseArmor = 0f;
            body.baseJumpCount = 2; // a double jump

            // The fire states call TakeColor on this component to alternate between the two
            // pistols.
            BodyPrefab.AddComponent<GunController>();
            BodyPrefab.AddComponent<JumpFX>();
            var portrait = Effects.LoadSprite("icon_portrait");
            // If no portrait sprite loads, the cloned Commando portrait stays in place.
            if (portrait) body.portraitIcon = portrait.texture;

            string dir = System.IO.Path.GetDirectoryName(typeof(SurvivorSetup).Assembly.Location);
            // The custom model goes onto both prefabs only when loading it from the mod's folder
            // succeeds; otherwise the Commando model stays. The second argument is false for the
            // body and true for the display.
            if (ModelSwap.Load(dir))
            {
                ModelSwap.Apply(BodyPrefab, false);
                ModelSwap.Apply(DisplayPrefab, true);
            }

            SetupSkills(BodyPrefab);

            // Each activation state that the skill defs point to, and the Butterfly dash, are
            // registered so that they can be resolved by type, for example when a state change is
            // sent over the network.
            ContentAddition.AddEntityState<States.FireAlternating>(out _);
            ContentAddition.AddEntityState<States.Goodbye>(out _);
            ContentAddition.AddEntityState<States.LoadRounds>(out _);
            ContentAddition.AddEntityState<States.Finale>(out _);
            ContentAddition.AddEntityState<States.ButterflyDash>(out _);
            ContentAddition.AddBody(BodyPrefab);

            Survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            Survivor.name = "SolemnLament";
            Survivor.cachedName = "SolemnLament";
            Survivor.bodyPrefab = BodyPrefab;
            Survivor.displayPrefab = DisplayPrefab;
            Survivor.primaryColor = body.bodyColor;
            Survivor.displayNameToken = "SOLEMNLAMENT_NAME";
            Survivor.descriptionToken = "SOLEMNLAMENT_DESCRIPTION";
            Survivor.outroFlavorToken = "SOLEMNLAMENT_OUTRO";
            Survivor.mainEndingEscapeFailureFlavorToken = "SOLEMNLAMENT_FAIL";
            Survivor.desiredSortPosition = 100f;
            ContentAddition.AddSurvivorDef(Survivor);
        }

        private static void SetupSkills(GameObject prefab)
        {
            var slots = prefab.GetComponent<SkillLocator>();
            slots.passiveSkill.enabled = true;
            slots.passiveSkill.skillNameToken = "SOLEMNLAMENT_PASSIVE_NAME";
            slots.passiveSkill.skillDescriptionToken = "SOLEMNLAMENT_PASSIVE_DESC";
            // Icon falls back to the icons of the cloned Commando skills. The slots still hold
            // those skills here because SetFamily replaces them only at the end. For that reason
            // the SetFamily calls must stay after every Icon call.
            slots.passiveSkill.icon = Effects.LoadSprite("icon_passive") ?? Icon(slots.primary);

            // The primary has no cooldown, interrupt priority Any and mustKeyPress off, so holding
            // the key re-enters FireAlternating shot after shot.
            SkillDef primary = Def<States.FireAlternating>("SolemnLamentPrimary", "PRIMARY", Effects.LoadSprite("icon_primary") ?? Icon(slots.primary),
                "Weapon", 0f, 1, 1, InterruptPriority.Any);
            primary.mustKeyPress = false;
            primary.canceledFromSprinting = false;      // aim while sprinting
            primary.cancelSprintingOnActivation = true; // and stop to shoot
            // The secondary shares the Weapon machine with the primary. Its Skill priority is high
            // enough to interrupt FireAlternating, whose minimum is Skill.
            SkillDef secondary = Def<States.Goodbye>("SolemnLamentSecondary", "SECONDARY", Effects.LoadSprite("icon_secondary") ?? Icon(slots.secondary),
                "Weapon", 6f, 1, 1, InterruptPriority.Skill);
            // The utility runs on the Body machine, so loading rounds does not take over the
            // Weapon machine that fires the shots.
            SkillDef utility = Def<States.LoadRounds>("SolemnLamentUtility", "UTILITY", Effects.LoadSprite("icon_utility") ?? Icon(slots.utility),
                "Body", 8f, 1, 1, InterruptPriority.Skill);
            utility.cancelSprintingOnActivation = false; // keep sprinting
            utility.isCombatSkill = false;
            // PrioritySkill lets the special cut into Goodbye, whose state reports that priority
            // as its minimum.
            SkillDef special = Def<States.Finale>("SolemnLamentSpecial", "SPECIAL", Effects.LoadSprite("icon_special") ?? Icon(slots.special),
                "Weapon", 20f, 1, 1, InterruptPriority.PrioritySkill);
            special.beginSkillCooldownOnSkillEnd = true; // 20s counts from the end of the skill

            SetFamily(slots.primary, "SolemnLamentPrimaryFamily", primary);
            SetFamily(slots.secondary, "SolemnLamentSecondaryFamily", secondary);
            SetFamily(slots.utility, "SolemnLamentUtilityFamily", utility);
            SetFamily(slots.special, "SolemnLamentSpecialFamily", special);
        }

        /// <summary>
        /// Returns the icon of the slot's first variant. It returns null when the slot, its family,
        /// its variants or the first variant's skill def is missing, and the caller's icon then
        /// stays null.
        /// </summary>
        private static Sprite Icon(GenericSkill slot)
        {
            var family = slot ? slot.skillFamily : null;
            return family && family.variants != null && family.variants.Length > 0 && family.variants[0].skillDef
                ? family.variants[0].skillDef.icon : null;
        }

        /// <summary>
        /// Creates and registers a SkillDef. The tokens are built from slotToken, so "PRIMARY"
        /// yields SOLEMNLAMENT_PRIMARY_NAME and SOLEMNLAMENT_PRIMARY_DESC. Every call passes one
        /// stock and one recharge, and each use consumes one stock.
        /// </summary>
        private static SkillDef Def<T>(string name, string slotToken, Sprite icon, string machine, float cooldown,
            int stock, int recharge, InterruptPriority priority) where T : EntityState
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = name;
            def.skillName = name;
            def.skillNameToken = "SOLEMNLAMENT_" + slotToken + "_NAME";
            def.skillDescriptionToken = "SOLEMNLAMENT_" + slotToken + "_DESC";
            def.icon = icon;
            def.activationState = new SerializableEntityStateType(typeof(T));
            def.activationStateMachineName = machine;
            def.interruptPriority = priority;
            def.baseRechargeInterval = cooldown;
            def.baseMaxStock = stock;
            def.rechargeStock = recharge;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            def.isCombatSkill = true;
            def.canceledFromSprinting = false;
            def.cancelSprintingOnActivation = true;
            def.fullRestockOnAssign = true;
            def.resetCooldownTimerOnUse = false;
            def.beginSkillCooldownOnSkillEnd = false;
            def.mustKeyPress = false;
            ContentAddition.AddSkillDef(def);
            return def;
        }

        /// <summary>
        /// Wraps the def in a one-variant family and writes that family into the slot, so the
        /// loadout offers no alternative for the slot.
        /// </summary>
        private static void SetFamily(GenericSkill slot, string name, SkillDef def)
        {
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = name;
            family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null) } };
            SkillFamilyField.SetValue(slot, family);
            ContentAddition.AddSkillFamily(family);
        }
    }
}
