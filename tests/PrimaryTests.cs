/*
 * The primary and the passive: alternating shots that lay Living and Departed, spend Butterfly
 * Rounds only when some are loaded, the marks' cap, burn, expiry and hand-off, the marker sprites
 * over marked bodies, and the shot effects removing themselves.
 */
using System.Linq;
using RoR2;
using SolemnLamentMod;
using UnityEngine;
using Xunit;
using Record = StandIn.Record;

namespace SolemnLament.Tests
{
    /// <summary>
    /// Drives the skill in slot 1 with Game.Hold and reads buff counts, health lost and the effect
    /// tallies that Record.TakeEffects empties on each call. Every test starts a fresh run, with
    /// crits off, so the damage sums are exact.
    /// </summary>
    public class PrimaryTests
    {
        [Fact]
        public void ShotsAlternateAndSpendRoundsOnlyWhenLoaded()
        {
            var game = Game.Start();
            CharacterBody e0 = game.Enemies[0], e1 = game.Enemies[1];
            game.Hold(1f, 1);
            var fx = Record.TakeEffects();
            // Six shots in one second, split between white and black tracers; hits of each colour
            // come in equal numbers because the shots alternate.
            Assert.Equal(6, fx["SL_TracerWhite"] + fx["SL_TracerBlack"]);
            Assert.Equal(fx["SL_HitWhite"], fx["SL_HitBlack"]);
            // All six shots land on the first enemy: three marks of each kind and 72 health lost,
            // 12 a shot.
            Assert.Equal((3, 3, 72f), (Game.Count(e0, "Living"), Game.Count(e0, "Departed"), Game.Lost(e0)));
            Assert.Equal(0f, Game.Lost(e1));
            // With no Rounds loaded, no shot detonates.
            Assert.False(fx.ContainsKey("SL_Detonate"));

            game.Player.AddBuff(Game.Buff("Rounds"));
            game.Player.AddBuff(Game.Buff("Rounds"));
            // Two Rounds are both spent within half a second, one detonation each, and the count
            // ends at zero rather than going below.
            game.Hold(0.5f, 1);
            Assert.Equal(0, Game.Count(game.Player, "Rounds"));
            Assert.Equal(2, Record.TakeEffects()["SL_Detonate"]);
        }

        [Fact]
        public void MarksCapBurnExpireAndShowMarkers()
        {
            // Raising health to 5000 keeps the target alive through five seconds of fire, long
            // enough to reach the cap.
            var game = Game.Start(hp: 5000f);
            CharacterBody e0 = game.Enemies[0], e1 = game.Enemies[1];
            game.Hold(5f, 1);
            Assert.Equal((10, 10), (Game.Count(e0, "Living"), Game.Count(e0, "Departed")));
            float before = Game.Lost(e0);
            game.Wait(1f);
            // Burn worked through: 12 × 0.25 × 10 marks gives 30 health in the one second of
            // waiting.
            Assert.Equal(12f * 0.25f * 10, Game.Lost(e0) - before, 3);

            game.Wait(1f);
            Assert.Contains(e0.GetComponentsInChildren<SpriteRenderer>(), s => s.enabled);
            Assert.NotNull(e1.GetComponent<ButterflyMarker>());
            Assert.DoesNotContain(e1.GetComponentsInChildren<SpriteRenderer>(), s => s.enabled);

            game.Wait(27.5f);
            // The marks still stand 29.5 s into the waiting and are gone one second later, and so
            // is the marker.
            Assert.Equal(10, Game.Count(e0, "Living"));
            game.Wait(1f);
            Assert.Equal((0, 0), (Game.Count(e0, "Living"), Game.Count(e0, "Departed")));
            Assert.DoesNotContain(e0.GetComponentsInChildren<SpriteRenderer>(), s => s.enabled);
        }

        [Theory]
        [InlineData(3f, true)]
        [InlineData(61f, false)]
        public void MarksPassOnDeathToTheNearestTeammateInRange(float distance, bool passed)
        {
            var game = Game.Start(enemies: 3, hp: 100f);
            CharacterBody e0 = game.Enemies[0], e1 = game.Enemies[1], e2 = game.Enemies[2];
            // The second enemy sits at the given distance from the first, and the third lies 70 m
            // away, beyond the distances tried.
            e1.transform.position = e0.transform.position + new Vector3(distance, 0f, 0f);
            e2.transform.position = e0.transform.position + new Vector3(0f, 0f, 70f);
            for (int i = 0; i < 9; i++) e1.AddBuff(Game.Buff("Living"));
            game.Hold(1.5f, 1);
            Assert.False(e0.healthComponent.alive);
            int departed = Game.Count(e0, "Departed");
            Assert.True(departed > 0);
            // In range, e1 goes from 9 Living to 10 and takes every Departed mark e0 held; at 61 m
            // nothing passes.
            Assert.Equal(passed ? (10, departed) : (9, 0), (Game.Count(e1, "Living"), Game.Count(e1, "Departed")));
            Assert.Equal(0, Game.Count(e2, "Departed"));
        }

        [Fact]
        public void ShotEffectsRemoveThemselves()
        {
            var game = Game.Start();
            game.Player.AddBuff(Game.Buff("Rounds"));
            game.Hold(0.05f, 1);
            // One Round and a 0.05 s hold leave four distinct kinds of FXBase alive at once.
            Assert.Equal(4, Object.FindObjectsOfType<FXBase>().Select(f => f.GetType()).Distinct().Count());
            game.Jump();
            // The second jump is the air jump, the only one that blinks.
            game.Jump();
            Assert.Contains(Object.FindObjectsOfType<FXBase>(), f => f is BlinkFX);
            game.Wait(3f);
            // After three seconds every effect, blink included, has destroyed itself.
            Assert.Empty(Object.FindObjectsOfType<FXBase>());
        }
    }
}
