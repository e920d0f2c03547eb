/*
 * The utility, its exploding rounds, the secondary and the Finale special: the top-up to 30, the
 * blast that lays the shot's mark without setting off another, the detonation formula, the
 * finale's armor, volleys, kill extension, visibility rules and end detonation, the overlay's
 * throttled stamps, and the buff icons set on load.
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
    /// Each test starts its own session through Game.Start and drives it with Press, Hold and Wait,
    /// with slots 1 to 4 as primary, secondary, utility and special; Record.TakeEffects reports
    /// effect counts by name.
    /// </summary>
    public class SkillTests
    {
        [Fact]
        public void UtilityTopsRoundsUpToThirty()
        {
            var game = Game.Start();
            for (int i = 0; i < 12; i++) game.Player.AddBuff(Game.Buff("Rounds"));
            // Twelve stacks plus one utility press gives exactly 30, so the utility fills up to a
            // cap rather than adding a fixed amount.
            game.Press(3);
            Assert.Equal(30, Game.Count(game.Player, "Rounds"));
            game.Wait(8.1f);
            // After the 8.1 s wait a second press at 30 still leaves 30, and each of the two
            // activations is counted once as SL_Blink.
            game.Press(3);
            Assert.Equal(30, Game.Count(game.Player, "Rounds"));
            Assert.Equal(2, Record.TakeEffects()["SL_Blink"]);
        }

        [Fact]
        public void ExplosionLaysTheShotsMarkWithoutChaining()
        {
            var game = Game.Start();
            CharacterBody e0 = game.Enemies[0], e1 = game.Enemies[1], e2 = game.Enemies[2];
            game.Player.AddBuff(Game.Buff("Rounds"));
            game.Press(1);
            // The shot itself costs 12 and the blast costs 14.4 (12 × 1.2); e1 is hit only by the
            // blast and e2 by neither.
            Assert.Equal(12f + 14.4f, Game.Lost(e0), 3);
            Assert.Equal(14.4f, Game.Lost(e1), 3);
            Assert.Equal(0f, Game.Lost(e2));
            // Shot plus blast lay 2 Living on e0 and the blast alone lays 1 on e1, while one
            // SL_Detonate shows the blast set off no second blast.
            Assert.Equal((2, 1), (Game.Count(e0, "Living"), Game.Count(e1, "Living")));
            Assert.Equal(1, Record.TakeEffects()["SL_Detonate"]);
        }

        [Fact]
        public void SecondaryDetonatesEveryMarkOnce()
        {
            var game = Game.Start();
            CharacterBody e0 = game.Enemies[0], e2 = game.Enemies[2];
            game.Hold(1f, 1);
            float before = Game.Lost(e0);
            // Called here so that the count checked below covers only the secondary press.
            Record.TakeEffects();
            game.Press(2);
            // The second's firing leaves six marks on e0, and the hit is 12 × (2 + 0.7 × 6) =
            // 74.4.
            Assert.Equal(12f * (2f + 0.7f * 6), Game.Lost(e0) - before, 3);
            Assert.Equal((0, 0f), (Game.Count(e0, "Living") + Game.Count(e0, "Departed"), Game.Lost(e2)));
            Assert.Equal(1, Record.TakeEffects()["SL_Detonate"]);

            game.Wait(0.5f);
            // The second press comes about 3.7 s after the first, and the two new marks survive
            // it, so the secondary was not ready again.
            game.Hold(0.2f, 1);
            game.Wait(3f);
            game.Press(2);
            Assert.Equal(2, Game.Count(e0, "Living") + Game.Count(e0, "Departed"));
        }

        [Fact]
        public void FinaleArmorVolleysExtensionAndEndDetonation()
        {
            var game = Game.Start(enemies: 12, hp: 30f);
            // This lays the twelve enemies on a 4 × 3 grid at z = 20, with x at -4.5, -1.5, 1.5,
            // 4.5 and y at 0, 3, 6.
            for (int i = 0; i < 12; i++) game.Enemies[i].transform.position = new Vector3(i % 4 * 3f - 4.5f, i / 4 * 3f, 20f);
            game.Press(4);
            Assert.Equal(100f, game.Player.armor);
            game.Hold(0.5f, 1);
            Assert.All(game.Enemies, e => Assert.False(e.healthComponent.alive));
            // The kills keep the Finale buff past 14.8 s and it is gone by 15.1 s; the kill-free
            // run below has lost it by 10.5 s.
            game.Wait(14.3f);
            Assert.True(Game.Count(game.Player, "Finale") > 0);
            game.Wait(0.3f);
            Assert.Equal((0, 0f), (Game.Count(game.Player, "Finale"), game.Player.armor));

            game = Game.Start(enemies: 1, hp: 5000f);
            var e0 = game.Enemies[0];
            game.Press(4);
            game.Hold(1f, 1);
            Assert.Equal((6, 6), (Game.Count(e0, "Living"), Game.Count(e0, "Departed")));
            game.Wait(8.5f);
            float before = Game.Lost(e0);
            game.Wait(1f);
            Assert.Equal(0, Game.Count(game.Player, "Finale"));
            Assert.Equal(0, Game.Count(e0, "Living") + Game.Count(e0, "Departed"));
            // The last second holds the end detonation: 0.7 per mark over all 12 marks gives
            // 100.8, with no base term as in the secondary.
            Assert.Equal(12f * 0.7f * 12, Game.Lost(e0) - before, 3);
        }

        [Fact]
        public void FinaleHitsOnlyVisibleEnemies()
        {
            var game = Game.Start(enemies: 6, hp: 5000f);
            var e = game.Enemies;
            // e1 sits far to the side, e2 behind, e3 at z = 260 and e5 on the neutral team, so
            // none of them should be hit.
            e[1].transform.position = new Vector3(40f, 0f, 20f);
            e[2].transform.position = new Vector3(0f, 0f, -20f);
            e[3].transform.position = new Vector3(0f, 0f, 260f);
            e[4].transform.position = new Vector3(10f, 0f, 20f);
            e[5].teamComponent.teamIndex = TeamIndex.Neutral;
            var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
            // On the line from the origin to e4 at (10, 0, 20), x is 5 where z = 10, which falls
            // within the wall's 4.8 to 6.8 span.
            wall.transform.position = new Vector3(5.8f, 1f, 10f);
            wall.AddComponent<BoxCollider>().size = new Vector3(2f, 4f, 2f);
            game.Press(4);
            game.Hold(0.5f, 1);
            Object.Destroy(wall);
            Assert.True(Game.Lost(e[0]) > 0f);
            Assert.All(e.Skip(1), x => Assert.Equal(0f, Game.Lost(x)));
        }

        [Fact]
        public void OverlayPulsesAreThrottledAndFadeOut()
        {
            var game = Game.Start(enemies: 0);
            var overlay = FinaleOverlay.Show();
            // A forced pulse stamps at once; unforced ones fail at 0.1 s and succeed at 0.167 s,
            // so the throttle gap lies between the two.
            Assert.True(overlay.Pulse(true));
            Assert.False(overlay.Pulse(false));
            game.Wait(0.1f);
            Assert.False(overlay.Pulse(false));
            game.Wait(0.067f);
            Assert.True(overlay.Pulse(false));
            game.Wait(0.1f);
            Assert.Matches("alpha=1.00 images=[1-9].*weight=1.00", StandIn.Session.Screen());
            overlay.Hide();
            game.Wait(0.3f);
            // The overlay object is destroyed within 0.3 s of Hide, and the screen then reports
            // none.
            Assert.False(overlay);
            Assert.Equal("none", StandIn.Session.Screen());
        }

        [Fact]
        public void BuffIconsAreSetOnLoad()
        {
            // Finale reuses the armor-boost icon, while the other three have icons of their own
            // that match neither Bleeding nor ArmorBoost.
            Assert.Same(RoR2Content.Buffs.ArmorBoost.iconSprite, Game.Buff("Finale").iconSprite);
            foreach (var name in new[] { "Living", "Departed", "Rounds" })
            {
                var icon = Game.Buff(name).iconSprite;
                Assert.NotNull(icon);
                Assert.DoesNotContain(icon, new[] { RoR2Content.Buffs.Bleeding.iconSprite, RoR2Content.Buffs.ArmorBoost.iconSprite });
            }
        }
    }
}
