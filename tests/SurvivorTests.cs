/*
 * The plugin's start: it registers one survivor whose body carries SurvivorSetup's stats, tokens
 * and components, with each slot holding one variant that points at its state, and its tokens
 * resolve in English and Chinese.
 */
using System.Linq;
using RoR2;
using SolemnLamentMod;
using SolemnLamentMod.States;
using Xunit;

namespace SolemnLament.Tests
{
    /// <summary>
    /// These tests read the registered survivor through Game.Survivor and start no session.
    /// </summary>
    public class SurvivorTests
    {
        [Fact]
        public void RegistersOneSurvivorWithItsBodyAndSkills()
        {
            var survivor = Game.Survivor;
            var body = survivor.bodyPrefab.GetComponent<CharacterBody>();
            Assert.Equal("SolemnLamentBody", survivor.bodyPrefab.name);
            Assert.Contains(survivor.bodyPrefab, BodyCatalog.allBodyPrefabs);
            // Name and subtitle tokens, 110 base health, 12 base damage and two jumps are checked
            // together as one tuple.
            Assert.Equal(("SOLEMNLAMENT_NAME", "SOLEMNLAMENT_SUBTITLE", 110f, 12f, 2), (body.baseNameToken, body.subtitleNameToken, body.baseMaxHealth, body.baseDamage, body.baseJumpCount));
            Assert.NotNull(survivor.bodyPrefab.GetComponent<GunController>());
            Assert.NotNull(survivor.bodyPrefab.GetComponent<JumpFX>());

            var slots = survivor.bodyPrefab.GetComponent<SkillLocator>();
            Assert.True(slots.passiveSkill.enabled);
            var states = new[] { slots.primary, slots.secondary, slots.utility, slots.special }
                .Select(s => s.skillFamily.variants.Single().skillDef.activationState.stateType);
            // The order matches the slots: primary, secondary, utility, special.
            Assert.Equal(new[] { typeof(FireAlternating), typeof(Goodbye), typeof(LoadRounds), typeof(Finale) }, states);
        }

        [Fact]
        public void TokensResolveInBothLanguages()
        {
            var slots = Game.Survivor.bodyPrefab.GetComponent<SkillLocator>();
            // This resolves the survivor's display name, the passive's name and the special's
            // first variant name, joined by " / ", for the given language.
            string Name(string language) => string.Join(" / ", new[] { Game.Survivor.displayNameToken, slots.passiveSkill.skillNameToken,
                slots.special.skillFamily.variants[0].skillDef.skillNameToken }.Select(t => Language.GetString(t, language)));
            Assert.Equal("Solemn Lament / The Living & The Departed / Solemn Lament: Finale", Name("en"));
            Assert.Equal("圣宣 / 生者与逝者 / 圣宣·终幕", Name("zh-CN"));
        }
    }
}
