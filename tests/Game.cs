/*
 * The shared fixture: the plugin is loaded once per test run, as the loader does, and the tests
 * run one at a time. The waveOut stand-in writes what it plays to the file Output. Start clears
 * the bodies, rigs, overlays and effects of the previous test and spawns a new run with crits
 * off, so that damage numbers are exact.
 */
using System;
using System.IO;
using System.Linq;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;
using Record = StandIn.Record;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolemnLament.Tests
{
    public static class Game
    {
        public static readonly SurvivorDef Survivor;
        public static readonly string Output = Path.Combine(Path.GetTempPath(), $"solemnlament-{Environment.ProcessId}.raw");

        [System.Runtime.InteropServices.DllImport("libc.so.6")]
        static extern int setenv(string name, string value, int overwrite);

        static Game()
        {
            setenv("WINMM_OUT", Output, 1);
            Host.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "SolemnLament.dll"));
            Survivor = SurvivorCatalog.allSurvivorDefs.Single();
        }

        public static Session Start(int enemies = 3, float hp = 0f)
        {
            foreach (var old in UnityEngine.Object.FindObjectsOfType<CharacterBody>().Select(c => c.gameObject)
                .Concat(UnityEngine.Object.FindObjectsOfType<CameraRigController>().Select(c => c.gameObject))
                .Concat(UnityEngine.Object.FindObjectsOfType<Canvas>().Select(c => c.gameObject))
                .Concat(UnityEngine.Object.FindObjectsOfType<EffectComponent>().Select(c => c.gameObject)))
                UnityEngine.Object.Destroy(old);
            var game = new Session(Survivor, enemies, hp);
            game.Player.baseCrit = 0f;
            game.Player.RecalculateStats();
            Record.TakeEffects();
            Record.TakeSounds();
            return game;
        }

        public static BuffDef Buff(string name) => BuffCatalog.buffDefs.Single(b => b.name == "SolemnLament" + name);
        public static int Count(CharacterBody body, string buff) => body.GetBuffCount(Buff(buff));
        public static float Lost(CharacterBody body) => body.maxHealth - body.healthComponent.health;
    }
}
