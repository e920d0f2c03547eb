/*
 * Stand-in for the game's skills and entity states (RoR2, RoR2.Skills, EntityStates): state
 * machines that run one state at a time, skills with stock, recharge and interrupt priorities,
 * the body's main state that reads the input bank every fixed step (skills, jumps, locomotion
 * parameters), the survivor def and the content catalogs that ContentAddition fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    public struct SerializableEntityStateType
    {
        public Type stateType { get; }
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
    }

    public class EntityState
    {
        public RoR2.EntityStateMachine outer;
        public float fixedAge;

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected RoR2.CharacterBody characterBody => GetComponent<RoR2.CharacterBody>();
        protected RoR2.HealthComponent healthComponent => GetComponent<RoR2.HealthComponent>();
        protected RoR2.TeamComponent teamComponent => GetComponent<RoR2.TeamComponent>();
        protected RoR2.InputBankTest inputBank => GetComponent<RoR2.InputBankTest>();
        protected RoR2.CharacterMotor characterMotor => GetComponent<RoR2.CharacterMotor>();
        protected RoR2.CharacterDirection characterDirection => GetComponent<RoR2.CharacterDirection>();
        protected RoR2.SkillLocator skillLocator => GetComponent<RoR2.SkillLocator>();
        /// <summary>The local player's game is the server and has authority over every body.</summary>
        protected bool isAuthority => true;

        protected T GetComponent<T>() where T : class => outer.GetComponent<T>();
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        /// <summary>
        /// This plays nothing, while the game's version plays the named state on the given layer of
        /// the model's Animator.
        /// </summary>
        protected void PlayAnimation(string layerName, string animationStateName) { }
        protected RoR2.TeamIndex GetTeam() => teamComponent ? teamComponent.teamIndex : RoR2.TeamIndex.Neutral;
    }

    public class BaseState : EntityState
    {
        protected float damageStat => characterBody ? characterBody.damage : 0f;
        protected float attackSpeedStat => characterBody ? characterBody.attackSpeed : 1f;
        protected Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
        protected bool RollCrit() => characterBody && characterBody.RollCrit();
        /// <summary>
        /// Aim mode and recoil do nothing in this stub; in the game they turn the body toward the
        /// aim for the duration and kick the camera.
        /// </summary>
        protected void StartAimMode(Ray aimRay, float duration, bool snap) { }
        protected void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }
    }

    public class BaseSkillState : BaseState { }

    public class Idle : EntityState { }

    /// <summary>
    /// Activates each skill whose key is held (or just pressed, for skills that need a press),
    /// jumps while jumps remain, moves along the move input and sets the model's locomotion
    /// parameters.
    /// </summary>
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var bank = inputBank;
            var body = characterBody;
            var motor = characterMotor;
            if (!bank) return;
            var slots = skillLocator;
            if (slots)
            {
                Use(slots.primary, bank.skill1);
                Use(slots.secondary, bank.skill2);
                Use(slots.utility, bank.skill3);
                Use(slots.special, bank.skill4);
            }
            if (!motor || !body) return;
            if (bank.jump.justPressed && motor.jumpCount < body.maxJumpCount) motor.Jump(body.baseJumpPower);
            motor.moveDirection = bank.moveVector;
            var model = GetComponent<RoR2.ModelLocator>()?.modelTransform;
            var animator = model ? model.GetComponent<Animator>() : null;
            if (!animator) return;
            Vector3 aim = bank.aimDirection, right = Vector3.Cross(Vector3.up, aim).normalized, v = motor.velocity;
            animator.SetBool("isMoving", bank.moveVector.sqrMagnitude > 0.01f);
            // Sprinting is always reported as off, because this main state never reads a sprint
            // input, unlike the game's, which sprints on the sprint key.
            animator.SetBool("isSprinting", false);
            animator.SetBool("isGrounded", motor.isGrounded);
            animator.SetFloat("upSpeed", v.y);
            animator.SetFloat("forwardSpeed", Vector3.Dot(new Vector3(v.x, 0f, v.z), new Vector3(aim.x, 0f, aim.z).normalized));
            animator.SetFloat("rightSpeed", Vector3.Dot(v, right));
            animator.SetFloat("walkSpeed", body.moveSpeed);
        }

        static void Use(RoR2.GenericSkill skill, RoR2.InputBankTest.ButtonState button)
        {
            if (skill && skill.skillDef && button.down && (!skill.skillDef.mustKeyPress || button.justPressed)) skill.ExecuteIfReady();
        }
    }
}

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType mainStateType;
        [NonSerialized] public EntityState state, nextState;

        public static EntityStateMachine FindByCustomName(GameObject go, string name) =>
            go.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == name);

        void Awake() => SetState(NewMain());
        EntityState NewMain() => (EntityState)Activator.CreateInstance(mainStateType.stateType ?? typeof(Idle));

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        public void SetState(EntityState newState)
        {
            nextState = null;
            state?.OnExit();
            state = newState;
            newState.outer = this;
            newState.OnEnter();
        }

        public void SetNextState(EntityState newState) => nextState = newState;
        public void SetNextStateToMain() => SetNextState(NewMain());

        /// <summary>The state that is running, or about to run, must allow the priority.</summary>
        public bool CanInterruptState(InterruptPriority priority) =>
            (nextState ?? state) == null || (nextState ?? state).GetMinimumInterruptPriority() <= priority;

        public bool SetInterruptState(EntityState newState, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetState(newState);
            return true;
        }

        void OnDestroy() => state?.OnExit();
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
    }

    /// <summary>
    /// A slot: it takes its family's first variant when it wakes, with full stock, and recharges
    /// one stock every baseRechargeInterval (not while its state runs, for skills that recharge
    /// from their end).
    /// </summary>
    public class GenericSkill : MonoBehaviour
    {
        [SerializeField] private SkillFamily _skillFamily;
        public string skillName;
        [NonSerialized] public int stock;
        [NonSerialized] float rechargeStopwatch;
        [NonSerialized] EntityState running;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef skillDef { get; private set; }

        void Awake()
        {
            // This always takes the family's first variant, where the game uses the variant picked
            // in the player's loadout and falls back to the family's default.
            skillDef = _skillFamily && _skillFamily.variants.Length > 0 ? _skillFamily.variants[0].skillDef : null;
            if (skillDef) stock = skillDef.baseMaxStock;
        }

        public bool IsReady() => skillDef && stock >= skillDef.requiredStock;

        public bool ExecuteIfReady()
        {
            if (!IsReady()) return false;
            var machine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
            if (!machine) return false;
            var state = (EntityState)Activator.CreateInstance(skillDef.activationState.stateType);
            if (!machine.SetInterruptState(state, skillDef.interruptPriority)) return false;
            running = state;
            stock -= skillDef.stockToConsume;
            if (skillDef.resetCooldownTimerOnUse) rechargeStopwatch = 0f;
            return true;
        }

        void FixedUpdate()
        {
            if (!skillDef || stock >= skillDef.baseMaxStock) return;
            if (skillDef.beginSkillCooldownOnSkillEnd && running != null && running.outer && running.outer.state == running) return;
            rechargeStopwatch += Time.fixedDeltaTime;
            // The wait is compared with baseRechargeInterval as it stands, so no cooldown
            // reductions apply, unlike the game, which waits the skill's final recharge interval
            // after items and buffs.
            if (rechargeStopwatch < skillDef.baseRechargeInterval) return;
            rechargeStopwatch = 0f;
            stock = Mathf.Min(skillDef.baseMaxStock, stock + skillDef.rechargeStock);
        }
    }

    public class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; }
        }
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public static class SurvivorCatalog
    {
        internal static readonly List<SurvivorDef> survivors = new List<SurvivorDef>();
        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivors;
    }

    public static class BodyCatalog
    {
        internal static readonly List<GameObject> bodies = new List<GameObject>();
        public static IEnumerable<GameObject> allBodyPrefabs => bodies;
    }

    public static class BuffCatalog
    {
        internal static readonly List<BuffDef> defs = new List<BuffDef>();
        public static BuffDef[] buffDefs => defs.ToArray();
    }

    public static class EffectCatalog
    {
        internal static readonly List<GameObject> effects = new List<GameObject>();
    }

    public static class EntityStateCatalog
    {
        internal static readonly List<Type> stateTypes = new List<Type>();
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority;
        public float baseRechargeInterval;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool isCombatSkill, canceledFromSprinting, cancelSprintingOnActivation, fullRestockOnAssign, resetCooldownTimerOnUse, beginSkillCooldownOnSkillEnd, mustKeyPress;
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = new Variant[0];
    }

    public static class SkillCatalog
    {
        internal static readonly List<SkillDef> skillDefs = new List<SkillDef>();
        internal static readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();
        public static IEnumerable<SkillDef> allSkillDefs => skillDefs;
        public static IEnumerable<SkillFamily> allSkillFamilies => skillFamilies;
    }
}
