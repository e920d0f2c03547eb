/*
 * Defines the mod's buffs and damage tags and runs the stacking marks on the server. Hits tagged
 * WhiteShot or BlackShot add a Living or Departed stack through the damage-dealt hook. Explosive
 * hits also fire a blast that carries the mark tag onward. Each marked body gets a ButterflyDot
 * that ticks Living damage once a second and clears every mark when its timer runs out. Detonation
 * consumes all stacks in one hit, and a dying carrier passes its stacks to its nearest living
 * teammate.
 */
using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace SolemnLamentMod
{
    internal static class Buffs
    {
        public static BuffDef Living;
        public static BuffDef Departed;
        public static BuffDef FinaleArmor;
        public static BuffDef Rounds;

        public static DamageAPI.ModdedDamageType WhiteShot;
        public static DamageAPI.ModdedDamageType BlackShot;
        public static DamageAPI.ModdedDamageType Detonate;
        public static DamageAPI.ModdedDamageType Explosive;

        public static void Init()
        {
            // Both marks stack and count as debuffs. Their cap of ten is enforced in
            // Butterfly.AddStacks, not by the BuffDef.
            Living = Make("SolemnLamentLiving", new Color(0.95f, 0.95f, 0.95f), stack: true, debuff: true);
            Departed = Make("SolemnLamentDeparted", new Color(0.62f, 0.58f, 0.72f), stack: true, debuff: true);
            FinaleArmor = Make("SolemnLamentFinale", new Color(0.8f, 0.8f, 0.9f));
            Rounds = Make("SolemnLamentRounds", new Color(0.95f, 0.95f, 1f), stack: true);

            WhiteShot = DamageAPI.ReserveDamageType();
            BlackShot = DamageAPI.ReserveDamageType();
            Detonate = DamageAPI.ReserveDamageType();
            Explosive = DamageAPI.ReserveDamageType();

            // Runs on every stat recalculation. HasBuff makes this a flat 100 armor, whatever the
            // stack count.
            RecalculateStatsAPI.GetStatCoefficients += (body, args) =>
            {
                if (body && body.HasBuff(FinaleArmor)) args.armorAdd += 100f;
            };

            // Icons are set once game content has loaded, so vanilla buff sprites exist as
            // fallbacks when LoadSprite returns null for a missing embedded sprite.
            RoR2Application.onLoad += () =>
            {
                Living.iconSprite = Effects.LoadSprite("buff_living") ?? RoR2Content.Buffs.Bleeding.iconSprite;
                Departed.iconSprite = Effects.LoadSprite("buff_departed") ?? RoR2Content.Buffs.Bleeding.iconSprite;
                FinaleArmor.iconSprite = RoR2Content.Buffs.ArmorBoost.iconSprite;
                Rounds.iconSprite = Effects.LoadSprite("buff_rounds") ?? RoR2Content.Buffs.ArmorBoost.iconSprite;
            };
        }

        private static BuffDef Make(string name, Color color, bool stack = false, bool debuff = false)
        {
            var b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = name;
            b.buffColor = color;
            b.canStack = stack;
            b.isDebuff = debuff;
            ContentAddition.AddBuffDef(b);
            return b;
        }
    }

    internal static class Butterfly
    {
        /// <summary>
        /// The cap applies to each mark separately: a body holds at most 10 Living plus 10
        /// Departed, so Total never exceeds 20.
        /// </summary>
        public const int MaxStacks = 10;
        public const float DotCoefficientPerLiving = 0.25f;
        public const float DetonateCoefficientPerStack = 0.7f;
        public const float Duration = 30f;
        public const float SeekRange = 60f;
        public const float ExplodeRadius = 5f;
        public const float ExplodeCoefficient = 1.2f;

        public static void Init()
        {
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            GlobalEventManager.onCharacterDeathServer += OnCharacterDeath;
        }

        public static int Total(CharacterBody body)
        {
            if (!body) return 0;
            return body.GetBuffCount(Buffs.Living) + body.GetBuffCount(Buffs.Departed);
        }

        /// <summary>
        /// Server only. Adds up to the requested stacks of each mark, stopping at MaxStacks. It
        /// then makes sure the body has a ButterflyDot, records the attacker and resets the 30 s
        /// timer. A null attacker keeps the stored one, so DoT credit belongs to the latest
        /// non-null attacker.
        /// </summary>
        public static void AddStacks(CharacterBody victim, GameObject attacker, int living, int departed)
        {
            if (!NetworkServer.active || !victim || !victim.healthComponent || !victim.healthComponent.alive) return;
            // The cap is checked again on every pass: with 8 Living and living = 5, only 2 are
            // added.
            for (int i = 0; i < living && victim.GetBuffCount(Buffs.Living) < MaxStacks; i++)
                victim.AddBuff(Buffs.Living);
            for (int i = 0; i < departed && victim.GetBuffCount(Buffs.Departed) < MaxStacks; i++)
                victim.AddBuff(Buffs.Departed);

            var dot = victim.GetComponent<ButterflyDot>();
            if (!dot) dot = victim.gameObject.AddComponent<ButterflyDot>();
            if (attacker) dot.attacker = attacker;
            dot.Refresh();
        }

        public static void Clear(CharacterBody body)
        {
            if (!NetworkServer.active || !body) return;
            while (body.HasBuff(Buffs.Living)) body.RemoveBuff(Buffs.Living);
            while (body.HasBuff(Buffs.Departed)) body.RemoveBuff(Buffs.Departed);
        }

        /// <summary>
        /// Consumes all marks in one hit and returns the damage placed on the DamageInfo, or 0 when
        /// nothing happened. Damage is the attacker's damage times (baseCoefficient + 0.7 per
        /// stack). For example, 6 stacks with base 1 and damage 20 gives 20 × (1 + 4.2) = 104. A
        /// proc coefficient of 0 keeps this hit from triggering item procs.
        /// </summary>
        public static float DetonateOn(CharacterBody victim, CharacterBody attacker, Vector3 position, float baseCoefficient = 0f)
        {
            if (!NetworkServer.active || !victim || !attacker || !victim.healthComponent || !victim.healthComponent.alive)
                return 0f;
            int count = Total(victim);
            if (count <= 0) return 0f;

            // Marks are cleared before TakeDamage, so if this hit kills, OnCharacterDeath finds no
            // marks to hand off.
            Clear(victim);
            var info = new DamageInfo
            {
                attacker = attacker.gameObject,
                inflictor = attacker.gameObject,
                damage = attacker.damage * (baseCoefficient + DetonateCoefficientPerStack * count),
                crit = attacker.RollCrit(),
                position = position,
                procCoefficient = 0f,
                damageColorIndex = DamageColorIndex.DeathMark,
                damageType = DamageType.Generic,
            };
            victim.healthComponent.TakeDamage(info);
            SkillFX.SpawnDetonate(victim);
            return info.damage;
        }

        /// <summary>
        /// Detonates marks on every body outside the attacker's team and returns how many were hit.
        /// An attacker with no TeamComponent is treated as Player team.
        /// </summary>
        public static int DetonateAll(CharacterBody attacker, float baseCoefficient)
        {
            if (!NetworkServer.active || !attacker) return 0;
            int count = 0;
            TeamIndex skip = attacker.teamComponent ? attacker.teamComponent.teamIndex : TeamIndex.Player;
            for (TeamIndex t = TeamIndex.Neutral; t < TeamIndex.Count; t++)
            {
                if (t == skip) continue;
                // Loops over a copy of each team list, because a detonation can kill bodies and
                // change the live list during the loop.
                foreach (var member in new System.Collections.Generic.List<TeamComponent>(TeamComponent.GetTeamMembers(t)))
                {
                    var body = member ? member.body : null;
                    if (body && Total(body) > 0 && DetonateOn(body, attacker, body.corePosition, baseCoefficient) > 0f)
                        count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Server hook. Each tagged hit adds one stack of its mark, and Explosive hits also fire a
        /// blast.
        /// </summary>
        static void OnServerDamageDealt(DamageReport report)
        {
            if (report == null || report.damageInfo == null || !report.victimBody) return;
            var info = report.damageInfo;
            if (DamageAPI.HasModdedDamageType(info, Buffs.WhiteShot))
                AddStacks(report.victimBody, info.attacker, 1, 0);
            if (DamageAPI.HasModdedDamageType(info, Buffs.BlackShot))
                AddStacks(report.victimBody, info.attacker, 0, 1);
            if (DamageAPI.HasModdedDamageType(info, Buffs.Explosive))
                Explode(report);
        }

        /// <summary>
        /// The blast is centered on the hit position. It deals 1.2 × attacker damage with no
        /// falloff within 5 units. It carries WhiteShot or BlackShot, so every enemy it hits gains
        /// a stack through OnServerDamageDealt. It is not tagged Explosive, so it never triggers
        /// another blast.
        /// </summary>
        static void Explode(DamageReport report)
        {
            var info = report.damageInfo;
            var attacker = report.attackerBody;
            if (!NetworkServer.active || !attacker) return;

            bool white = DamageAPI.HasModdedDamageType(info, Buffs.WhiteShot);
            Vector3 position = info.position;
            var blast = new BlastAttack
            {
                attacker = attacker.gameObject,
                inflictor = attacker.gameObject,
                teamIndex = attacker.teamComponent ? attacker.teamComponent.teamIndex : TeamIndex.Player,
                position = position,
                radius = ExplodeRadius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = attacker.damage * ExplodeCoefficient,
                baseForce = 300f,
                crit = info.crit,
                procCoefficient = 0.5f,
                damageColorIndex = white ? DamageColorIndex.Default : DamageColorIndex.Fragile,
                damageType = DamageType.Generic,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
            };
            DamageAPI.AddModdedDamageType(blast, white ? Buffs.WhiteShot : Buffs.BlackShot);
            blast.Fire();
            SkillFX.SpawnExplosion(position, white);
        }

        /// <summary>
        /// A dying marked body passes its full Living and Departed counts to the nearest living
        /// teammate within 60 units. If none is in range, the marks are lost. The DoT's stored
        /// attacker is preferred over the killer.
        /// </summary>
        static void OnCharacterDeath(DamageReport report)
        {
            var victim = report != null ? report.victimBody : null;
            if (!NetworkServer.active || !victim) return;
            int living = victim.GetBuffCount(Buffs.Living);
            int departed = victim.GetBuffCount(Buffs.Departed);
            if (living + departed <= 0) return;

            var dot = victim.GetComponent<ButterflyDot>();
            GameObject attacker = dot ? dot.attacker : report.attacker;
            CharacterBody nearest = null;
            // Starting at the squared range lets sqrMagnitude be compared without a square root,
            // and bodies beyond 60 units never win.
            float best = SeekRange * SeekRange;
            foreach (var member in TeamComponent.GetTeamMembers(victim.teamComponent.teamIndex))
            {
                var body = member ? member.body : null;
                if (!body || body == victim || !body.healthComponent || !body.healthComponent.alive) continue;
                float dist = (body.corePosition - victim.corePosition).sqrMagnitude;
                if (dist < best)
                {
                    best = dist;
                    nearest = body;
                }
            }
            // AddStacks applies MaxStacks again, so a receiver that already holds marks may take
            // fewer than were passed.
            if (nearest) AddStacks(nearest, attacker, living, departed);
        }
    }

    /// <summary>
    /// Per-body DoT driver added by AddStacks. It stays on the body and idles while no marks
    /// remain.
    /// </summary>
    internal class ButterflyDot : MonoBehaviour
    {
        public GameObject attacker;
        CharacterBody body;
        float timer;
        float remaining;

        public void Refresh()
        {
            remaining = Butterfly.Duration;
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active || !body) return;
            int living = body.GetBuffCount(Buffs.Living);
            int depart = body.GetBuffCount(Buffs.Departed);
            // With no marks, the tick timer resets, so the first tick after re-marking is a full
            // second away. remaining is left alone until the next Refresh.
            if (living + depart <= 0)
            {
                timer = 0f;
                return;
            }

            remaining -= Time.fixedDeltaTime;
            if (remaining <= 0f)
            {
                Butterfly.Clear(body);
                timer = 0f;
                return;
            }

            timer += Time.fixedDeltaTime;
            if (timer < 1f) return;
            // Subtracting 1 instead of zeroing keeps the leftover time, so ticks stay on a
            // one-second cadence.
            timer -= 1f;

            var atk = attacker ? attacker.GetComponent<CharacterBody>() : null;
            // A tick needs at least one Living stack and an attacker that still has a
            // CharacterBody. For example, 4 Living with attacker damage 12 deals 12 × 0.25 × 4 =
            // 12 per tick. Departed-only bodies take no tick damage but still expire.
            if (living > 0 && atk && body.healthComponent && body.healthComponent.alive)
                body.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = attacker,
                    inflictor = attacker,
                    damage = atk.damage * Butterfly.DotCoefficientPerLiving * living,
                    crit = false,
                    position = body.corePosition,
                    procCoefficient = 0f,
                    damageColorIndex = DamageColorIndex.WeakPoint,
                    damageType = DamageType.DoT,
                });
        }
    }
}
