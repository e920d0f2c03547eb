/*
 * The air-jump blink and the Butterfly dash: a blink on the air jump only, and a dash that goes
 * up to 15 m, stops 1 m short of a wall, is invincible while it lasts, and ends with a barrier of
 * 1% of full health per nearby Butterfly, at most 20%.
 */
using EntityStates;
using RoR2;
using SolemnLamentMod.States;
using UnityEngine;
using Xunit;
using Record = StandIn.Record;

namespace SolemnLament.Tests
{
    public class MovementTests
    {
        [Fact]
        public void BlinkOnlyOnTheAirJump()
        {
            var game = Game.Start();
            game.Jump();
            Assert.False(Record.TakeEffects().ContainsKey("SL_Blink"));
            game.Jump();
            Assert.Equal(1, Record.TakeEffects()["SL_Blink"]);
            game.Jump();
            Assert.False(Record.TakeEffects().ContainsKey("SL_Blink"));
        }

        [Theory]
        [InlineData(0f, 12, 15f, 13.2f)]
        [InlineData(6.5f, 25, 5f, 22f)]
        public void DashStopsShortOfWallsAndGrantsBarrier(float wallAt, int stacks, float travelled, float barrier)
        {
            var game = Game.Start();
            for (int i = 0; i < stacks; i++) game.Enemies[i % 3].AddBuff(Game.Buff(i % 2 == 0 ? "Living" : "Departed"));
            var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
            wall.transform.position = new Vector3(0f, 1f, wallAt > 0f ? wallAt : -50f);
            wall.AddComponent<BoxCollider>();
            EntityStateMachine.FindByCustomName(game.Player.gameObject, "Body").SetInterruptState(new ButterflyDash(), InterruptPriority.Skill);
            Object.Destroy(wall);
            Assert.Equal(travelled, game.Player.transform.position.z, 3);
            game.Player.healthComponent.TakeDamage(new DamageInfo { attacker = game.Enemies[0].gameObject, damage = 10f });
            Assert.Equal(game.Player.maxHealth, game.Player.healthComponent.health);
            game.Wait(0.4f);
            Assert.Equal(barrier, game.Player.healthComponent.barrier, 3);
            Assert.False(game.Player.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Assert.Equal(2, Record.TakeEffects()["SL_Blink"]);
        }
    }
}
