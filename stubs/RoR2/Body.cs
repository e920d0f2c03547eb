/*
 * Stand-in for the game's characters (RoR2): bodies with stats from base and level values and
 * buffs counted per BuffDef, health with armor, crits, barrier and death, teams, hurtboxes, the
 * motor with gravity and jumps on flat ground at height 0, the input bank, the camera rig and the
 * game's global events, buffs, layers, console variables and sounds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral = 0, Player, Monster, Lunar, Void, Count }
    public enum DamageType { Generic = 0, DoT = 1 << 20 }
    public enum DamageColorIndex { Default, Fragile, WeakPoint, DeathMark, Void }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public bool canStack, isDebuff;
        public Sprite iconSprite;
    }

    public class CharacterBody : MonoBehaviour
    {
        public string baseNameToken, subtitleNameToken;
        public Color bodyColor = Color.white;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseRegen, levelRegen, baseDamage = 12f, levelDamage = 2.4f;
        public float baseAttackSpeed = 1f, baseCrit = 1f, baseArmor, levelArmor, baseMoveSpeed = 7f, baseJumpPower = 15f;
        public int baseJumpCount = 1;
        public float level = 1f, radius = 1f;
        public Texture portraitIcon;
        public HurtBox mainHurtBox;
        public bool isPlayerControlled;

        public static event Action<CharacterBody> onBodyStartGlobal;
        internal static Action<CharacterBody> recalculateStatsHook;

        [NonSerialized] readonly Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();
        [NonSerialized] readonly List<(BuffDef def, float left)> timedBuffs = new List<(BuffDef, float)>();

        public float maxHealth { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; internal set; }
        public float moveSpeed { get; private set; }
        public int maxJumpCount { get; private set; }

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public Vector3 footPosition => transform.position;
        public Vector3 corePosition => transform.position + Vector3.up * radius;

        void Awake() => RecalculateStats();
        void Start() => onBodyStartGlobal?.Invoke(this);

        /// <summary>
        /// Stats from base and level values, then the stat hooks; a raised maximum heals by the
        /// difference, as a level-up does, and health never stays above the maximum.
        /// </summary>
        public void RecalculateStats()
        {
            // Only base and level values and the hook's armor go in here. Attack speed, crit, move
            // speed and jump count stay at their base values, whereas the game also adds items,
            // buffs and level growth to them.
            float oldMax = maxHealth, lv = level - 1f;
            maxHealth = baseMaxHealth + levelMaxHealth * lv;
            damage = baseDamage + levelDamage * lv;
            attackSpeed = baseAttackSpeed;
            crit = baseCrit;
            armor = baseArmor + levelArmor * lv;
            moveSpeed = baseMoveSpeed;
            maxJumpCount = baseJumpCount;
            recalculateStatsHook?.Invoke(this);
            var hc = healthComponent;
            if (hc) hc.health = Mathf.Min(maxHealth, hc.health + Mathf.Max(0f, maxHealth - oldMax));
        }

        public int GetBuffCount(BuffDef def) => def != null && buffs.TryGetValue(def, out int n) ? n : 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;

        public void AddBuff(BuffDef def)
        {
            if (!def || (!def.canStack && HasBuff(def))) return;
            buffs[def] = GetBuffCount(def) + 1;
            RecalculateStats();
        }

        public void RemoveBuff(BuffDef def)
        {
            if (!HasBuff(def)) return;
            buffs[def]--;
            RecalculateStats();
        }

        /// <summary>Each stack keeps its own timer; a buff that can't stack keeps the longer one.</summary>
        public void AddTimedBuff(BuffDef def, float duration)
        {
            if (!def) return;
            int i = timedBuffs.FindIndex(b => b.def == def);
            if (!def.canStack && i >= 0) { timedBuffs[i] = (def, Mathf.Max(duration, timedBuffs[i].left)); return; }
            timedBuffs.Add((def, duration));
            AddBuff(def);
        }

        void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var (def, left) = timedBuffs[i];
                left -= Time.fixedDeltaTime;
                if (left > 0f) { timedBuffs[i] = (def, left); continue; }
                timedBuffs.RemoveAt(i);
                RemoveBuff(def);
            }
        }

        public bool RollCrit() => Util.CheckRoll(crit);
        /// <summary>
        /// Does nothing in this stub, and neither does AddSpreadBloom below; in the game
        /// SetAimTimer keeps the body facing its aim for the duration, and AddSpreadBloom widens
        /// the spread.
        /// </summary>
        public void SetAimTimer(float duration) { }
        public void AddSpreadBloom(float value) { }
    }

    public class HealthComponent : MonoBehaviour
    {
        [NonSerialized] public float health, barrier;

        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 0f;
        /// <summary>
        /// This stub has no shield, so combined health is just full health and TakeDamage goes from
        /// barrier straight to health; the game counts shield in combined health and takes damage
        /// from it after barrier.
        /// </summary>
        public float fullCombinedHealth => fullHealth;

        public void AddBarrier(float value)
        {
            if (alive) barrier = Mathf.Min(barrier + value, fullCombinedHealth);
        }

        /// <summary>
        /// Doubles a crit, cuts by armor as the game does, takes barrier before health, then tells
        /// the global events of the damage and of a killing blow.
        /// </summary>
        public void TakeDamage(DamageInfo info)
        {
            var victim = body;
            if (!alive || info.rejected || (victim && victim.HasBuff(RoR2Content.Buffs.HiddenInvincibility))) return;
            float amount = info.damage * (info.crit ? 2f : 1f);
            float armor = victim ? victim.armor : 0f;
            amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            float fromBarrier = Mathf.Min(barrier, amount);
            barrier -= fromBarrier;
            health = Mathf.Max(0f, health - (amount - fromBarrier));
            var report = new DamageReport(info, this);
            GlobalEventManager.onServerDamageDealt?.Invoke(report);
            if (alive) return;
            GetComponent<TeamComponent>()?.Leave();
            GlobalEventManager.onCharacterDeathServer?.Invoke(report);
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        static readonly Dictionary<TeamIndex, List<TeamComponent>> members = new Dictionary<TeamIndex, List<TeamComponent>>();
        [SerializeField] TeamIndex team = TeamIndex.Neutral;
        [NonSerialized] bool listed;

        public CharacterBody body => GetComponent<CharacterBody>();

        public TeamIndex teamIndex
        {
            get => team;
            set { bool was = listed; Leave(); team = value; if (was) Join(); }
        }

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex team) => List(team).AsReadOnly();
        static List<TeamComponent> List(TeamIndex t) => members.TryGetValue(t, out var l) ? l : members[t] = new List<TeamComponent>();

        /// <summary>The bodies of every team but the given one, team by team.</summary>
        internal static CharacterBody[] BodiesOutside(TeamIndex team)
        {
            var bodies = new List<CharacterBody>();
            for (var t = TeamIndex.Neutral; t < TeamIndex.Count; t++)
                if (t != team) bodies.AddRange(List(t).Select(m => m.body).Where(b => b));
            return bodies.ToArray();
        }

        void Awake() => Join();
        void OnDestroy() => Leave();
        void Join() { if (!listed) List(team).Add(this); listed = true; }
        internal void Leave() { List(team).Remove(this); listed = false; }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
    }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position, force;
        public DamageColorIndex damageColorIndex;
        public DamageType damageType;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly GameObject attacker;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim)
        {
            this.damageInfo = damageInfo;
            victimBody = victim ? victim.body : null;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
        }
    }

    public static class GlobalEventManager
    {
        public static Action<DamageReport> onServerDamageDealt;
        public static Action<DamageReport> onCharacterDeathServer;
    }

    /// <summary>The feet stay on or above the ground at height 0; landing ends the jumps.</summary>
    public class CharacterMotor : MonoBehaviour
    {
        public const float Gravity = 30f;
        public KinematicCharacterController.KinematicCharacterMotor Motor;
        [NonSerialized] public Vector3 velocity, moveDirection;
        [NonSerialized] public int jumpCount;
        [NonSerialized] public bool isGrounded = true;

        /// <summary>
        /// Only the ground at height 0 stops movement here, and nothing else is collided with.
        /// Horizontal speed is set straight from moveDirection with no acceleration, unlike the
        /// game's motor.
        /// </summary>
        void FixedUpdate()
        {
            var body = GetComponent<CharacterBody>();
            float speed = body ? body.moveSpeed : 0f, dt = Time.fixedDeltaTime;
            velocity = new Vector3(moveDirection.x * speed, isGrounded ? 0f : velocity.y - Gravity * dt, moveDirection.z * speed);
            var p = transform.position + velocity * dt;
            if (p.y <= 0f && velocity.y <= 0f)
            {
                p.y = 0f;
                velocity.y = 0f;
                isGrounded = true;
                jumpCount = 0;
            }
            else isGrounded = false;
            transform.position = p;
        }

        internal void Jump(float power)
        {
            velocity.y = power;
            isGrounded = false;
            jumpCount++;
        }
    }

    public class CharacterDirection : MonoBehaviour { }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down, wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool value) { wasDown = down; down = value; }
        }

        [NonSerialized] public ButtonState skill1, skill2, skill3, skill4, jump;
        [NonSerialized] public Vector3 moveVector, aimDirection = Vector3.forward;
        public Vector3 aimOrigin => GetComponent<CharacterBody>() is CharacterBody b && b ? b.corePosition : transform.position;
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    /// <summary>Follows its target from behind, looking along the target's aim.</summary>
    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static ReadOnlyCollection<CameraRigController> readOnlyInstancesList => instances.AsReadOnly();
        public GameObject target;
        public Camera sceneCam;

        void Awake() => instances.Add(this);
        void OnDestroy() => instances.Remove(this);

        internal void Follow()
        {
            var bank = target ? target.GetComponent<InputBankTest>() : null;
            if (!bank || !sceneCam) return;
            sceneCam.transform.rotation = Quaternion.LookRotation(bank.aimDirection);
            sceneCam.transform.position = bank.aimOrigin - bank.aimDirection.normalized * 4f;
        }

        void LateUpdate() => Follow();
    }

    public static class Util
    {
        /// <summary>
        /// Records the sound name and returns a fixed 1; the game plays the event through its sound
        /// engine and returns the playing id.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            StandIn.Record.Sound(soundString);
            return 1;
        }

        public static bool CheckRoll(float percentChance) => percentChance > 0f && UnityEngine.Random.value * 100f < percentChance;
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Bleeding = Make("bdBleeding", true), ArmorBoost = Make("bdArmorBoost", false), HiddenInvincibility = Make("bdHiddenInvincibility", false);

            static BuffDef Make(string name, bool stack)
            {
                var def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name;
                def.canStack = stack;
                def.iconSprite = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "tex" + name }, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
                BuffCatalog.defs.Add(def);
                return def;
            }
        }
    }

    public static class RoR2Application
    {
        public static Action onLoad;
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 }, postProcess = new LayerIndex { intVal = 20 };
    }

    public class BaseConVar
    {
        public readonly string name;
        string value;
        public BaseConVar(string name, string value) { this.name = name; this.value = value; }
        public string GetString() => value;
        public void SetString(string newValue) => value = newValue;
    }

    public class Console : MonoBehaviour
    {
        static Console console;
        readonly Dictionary<string, BaseConVar> conVars = new[] { "volume_master", "volume_sfx" }.ToDictionary(n => n, n => new BaseConVar(n, "100"));

        public static Console instance => console ? console : console = new GameObject("Console").AddComponent<Console>();
        public BaseConVar FindConVar(string name) => conVars.TryGetValue(name, out var v) ? v : null;
    }
}

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public Vector3 TransientPosition => transform.position;
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
    }
}
