/*
 * A small working replacement of the R2API modules that the plugin calls (R2API): ContentAddition
 * fills the game's catalogs, PrefabAPI clones into a prefab, LanguageAPI adds strings per
 * language, DamageAPI reserves modded damage types and carries them from an attack to the
 * DamageInfo it deals, and RecalculateStatsAPI adds the stat hooks' armor when a body's stats are
 * recalculated.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    public static class ContentAddition
    {
        static bool Add<T>(List<T> list, T item)
        {
            if (item == null || list.Contains(item)) return false;
            list.Add(item);
            return true;
        }

        public static void AddEntityState<T>(out bool wasAdded) where T : EntityState => wasAdded = Add(EntityStateCatalog.stateTypes, typeof(T));
        public static bool AddBody(GameObject bodyPrefab) => bodyPrefab && bodyPrefab.GetComponent<CharacterBody>() && Add(BodyCatalog.bodies, bodyPrefab);
        public static bool AddSurvivorDef(SurvivorDef survivorDef) => Add(SurvivorCatalog.survivors, survivorDef);
        public static bool AddSkillDef(SkillDef skillDef) => Add(SkillCatalog.skillDefs, skillDef);
        public static bool AddSkillFamily(SkillFamily skillFamily) => Add(SkillCatalog.skillFamilies, skillFamily);
        public static bool AddBuffDef(BuffDef buffDef) => buffDef && Add(BuffCatalog.defs, buffDef);
        public static bool AddEffect(GameObject effect) => effect && effect.GetComponent<EffectComponent>() && Add(EffectCatalog.effects, effect);
    }

    public static class PrefabAPI
    {
        /// <summary>A copy of the object that is a prefab: it never runs, and Instantiate makes live copies of it.</summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            var map = new Dictionary<Object, Object>();
            var clone = StandIn.Cloner.Clone(g, map);
            clone.isPrefab = true;
            clone.name = nameToSet;
            return clone;
        }
    }

    public static class LanguageAPI
    {
        /// <summary>Without a language the string serves every language; a named language overrides it.</summary>
        public static void Add(string key, string value) => Language.SetString("", key, value);
        public static void Add(string key, string value, string language) => Language.SetString(language, key, value);
    }

    public static class DamageAPI
    {
        public enum ModdedDamageType { }

        static int reserved;
        static readonly ConditionalWeakTable<object, HashSet<ModdedDamageType>> tags = new ConditionalWeakTable<object, HashSet<ModdedDamageType>>();

        public static ModdedDamageType ReserveDamageType() => (ModdedDamageType)reserved++;

        static void Add(object carrier, ModdedDamageType type) => tags.GetOrCreateValue(carrier).Add(type);
        public static void AddModdedDamageType(DamageInfo damageInfo, ModdedDamageType type) => Add(damageInfo, type);
        public static void AddModdedDamageType(BulletAttack bulletAttack, ModdedDamageType type) => Add(bulletAttack, type);
        public static void AddModdedDamageType(BlastAttack blastAttack, ModdedDamageType type) => Add(blastAttack, type);
        public static bool HasModdedDamageType(DamageInfo damageInfo, ModdedDamageType type) => tags.TryGetValue(damageInfo, out var set) && set.Contains(type);

        internal static void CopyModdedDamageTypes(object attack, DamageInfo damageInfo)
        {
            if (tags.TryGetValue(attack, out var set)) foreach (var t in set) Add(damageInfo, t);
        }
    }

    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs
        {
            public float armorAdd;
        }

        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        static RecalculateStatsAPI() => CharacterBody.recalculateStatsHook = body =>
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            body.armor += args.armorAdd;
        };
    }
}
