/*
 * The sound mixer, heard through the waveOut stand-in's output: an explosion's clip plays alone
 * from 0.2 s after the shot that set it off, so its level, pan and pitch are read there, with the
 * soft clip undone. Five explosions at once keep four voices, a far one is dropped, a sound to the
 * camera's right is louder on the right, volume_sfx at 50 halves it, and the stereo clip plays as
 * mono at its own pitch and length.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using RoR2;
using UnityEngine;
using Xunit;

namespace SolemnLament.Tests
{
    public class SfxTests
    {
        const int Rate = 48000;

        /// <summary>The stereo samples the device wrote while the action's sounds played.</summary>
        static (float[] l, float[] r) Hear(Action action)
        {
            Thread.Sleep(500);
            long mark = new FileInfo(Game.Output).Length;
            action();
            Thread.Sleep(800);
            using var file = File.OpenRead(Game.Output);
            file.Position = mark;
            var bytes = new byte[(file.Length - mark) / 4 * 4];
            file.ReadExactly(bytes);
            var s = Enumerable.Range(0, bytes.Length / 2).Select(i => BitConverter.ToInt16(bytes, i * 2) / 32767f).ToArray();
            return (s.Where((_, i) => i % 2 == 0).ToArray(), s.Where((_, i) => i % 2 == 1).ToArray());
        }

        /// <summary>The explosion alone: from 0.2 s to 0.35 s after the first sound, as its level before the soft clip.</summary>
        static (float l, float r) Level((float[] l, float[] r) x)
        {
            int onset = Array.FindIndex(x.l, v => Math.Abs(v) > 0.001f);
            Assert.True(onset >= 0);
            float Peak(float[] c) => c.Skip(onset + Rate / 5).Take(Rate * 3 / 20).Max(Math.Abs) is float y ? y / (1f - 0.35f * y) : 0f;
            return (Peak(x.l), Peak(x.r));
        }

        /// <summary>One shot; the explosion's effect, and so its sound, starts on the next step.</summary>
        static void Fire(StandIn.Session game)
        {
            game.Press(1);
            game.Wait(0.05f);
        }

        static StandIn.Session Explosive(Vector3 enemyAt)
        {
            var game = Game.Start(enemies: 1, hp: 5000f);
            game.Wait(0.02f);
            game.Rig.target = null;
            game.Enemies[0].transform.position = enemyAt;
            game.AimAt(game.Enemies[0].corePosition);
            game.Player.AddBuff(Game.Buff("Rounds"));
            return game;
        }

        [Fact]
        public void FiveExplosionsAtOnceKeepFourVoices()
        {
            var game = Explosive(new Vector3(0f, 0f, 20f));
            float one = Level(Hear(() => Fire(game))).l;
            var banks = Enumerable.Range(0, 4).Select(_ =>
            {
                var body = UnityEngine.Object.Instantiate(Game.Survivor.bodyPrefab).GetComponent<CharacterBody>();
                body.teamComponent.teamIndex = TeamIndex.Player;
                body.AddBuff(Game.Buff("Rounds"));
                var bank = body.GetComponent<InputBankTest>();
                bank.aimDirection = Vector3.forward;
                return bank;
            }).ToArray();
            game.Player.AddBuff(Game.Buff("Rounds"));
            game.Wait(0.2f);
            float five = Level(Hear(() =>
            {
                foreach (var bank in banks) bank.skill1.PushState(true);
                game.Press(1);
                foreach (var bank in banks) bank.skill1.PushState(false);
                game.Wait(0.1f);
            })).l;
            Assert.Equal(4f, five / one, 1);
        }

        [Theory]
        [InlineData(80f, true)]
        [InlineData(100f, false)]
        public void FarSoundsAreDropped(float distance, bool heard)
        {
            var game = Explosive(new Vector3(0f, 0f, distance));
            Assert.Equal(heard, Level(Hear(() => Fire(game))).l > 0.001f);
        }

        [Fact]
        public void SoundsPanAndFollowTheVolumeSetting()
        {
            var game = Explosive(new Vector3(12f, 0f, 20f));
            var right = Level(Hear(() => Fire(game)));
            Assert.True(right.r > right.l * 1.2f);

            game = Explosive(new Vector3(0f, 0f, 20f));
            var full = Level(Hear(() => Fire(game)));
            Assert.Equal(full.l, full.r, 4);
            var sfx = RoR2.Console.instance.FindConVar("volume_sfx");
            try
            {
                sfx.SetString("50");
                game.Wait(1.1f);
                game.Player.AddBuff(Game.Buff("Rounds"));
                Assert.Equal(0.5f, Level(Hear(() => Fire(game))).l / full.l, 2);
            }
            finally
            {
                sfx.SetString("100");
                game.Wait(1.1f);
                game.Press(1);
            }
        }

        [Fact]
        public void StereoClipPlaysAsMonoAtItsPitch()
        {
            var game = Explosive(new Vector3(0f, 0f, 20f));
            var l = Hear(() => Fire(game)).l;
            int onset = Array.FindIndex(l, v => Math.Abs(v) > 0.001f), end = Array.FindLastIndex(l, v => Math.Abs(v) > 0.001f);
            Assert.Equal(0.4f, (end - onset) / (float)Rate, 1);
            var window = l.Skip(onset + Rate / 5).Take(Rate / 10).ToArray();
            int crossings = window.Skip(1).Where((v, i) => (v < 0) != (window[i] < 0)).Count();
            Assert.InRange(crossings * 5, 200, 240);
        }
    }
}
