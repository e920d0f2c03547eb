/*
 * Stand-in for the loader's and the game's part around the plugin (StandIn): Host loads BepInEx
 * plugins from an assembly and raises the game's load event, Record counts the effects spawned and
 * sounds played, and Session is a run: the chosen survivor as the player, with a camera rig,
 * monsters standing 20 m ahead, and the player's inputs held for a number of 1/60 s steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;

namespace StandIn
{
    public static class Host
    {
        /// <summary>
        /// Creates each [BepInPlugin] class of the assembly on a new GameObject, as the loader
        /// does, so that Awake runs; then raises RoR2Application.onLoad as the game does once its
        /// content is loaded.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(string assemblyPath)
        {
            var assembly = Assembly.Load(AssemblyName.GetAssemblyName(assemblyPath));
            var plugins = new List<BaseUnityPlugin>();
            foreach (var type in assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
                plugins.Add((BaseUnityPlugin)new GameObject(type.GetCustomAttribute<BepInPlugin>().Name).AddComponent(type));
            RoR2Application.onLoad?.Invoke();
            return plugins;
        }
    }

    public static class Record
    {
        static readonly Dictionary<string, int> effects = new Dictionary<string, int>(), sounds = new Dictionary<string, int>();

        internal static void Effect(string name) => Count(effects, name);
        internal static void Sound(string name) => Count(sounds, name);
        static void Count(Dictionary<string, int> counts, string name) { lock (counts) counts[name] = counts.TryGetValue(name, out int n) ? n + 1 : 1; }

        /// <summary>The counts since the last call, by name.</summary>
        public static Dictionary<string, int> TakeEffects() => Take(effects);
        public static Dictionary<string, int> TakeSounds() => Take(sounds);

        static Dictionary<string, int> Take(Dictionary<string, int> counts)
        {
            lock (counts)
            {
                var copy = new Dictionary<string, int>(counts);
                counts.Clear();
                return copy;
            }
        }
    }

    public class Session
    {
        public const float Step = 1f / 60f;
        public readonly CharacterBody Player;
        public readonly List<CharacterBody> Enemies = new List<CharacterBody>();
        public readonly CameraRigController Rig;
        /// <summary>Keeps each step to 1/60 s of wall-clock time, as a game runs (and its sound plays).</summary>
        public bool RealTime;
        readonly InputBankTest input;
        readonly System.Diagnostics.Stopwatch clock = new System.Diagnostics.Stopwatch();
        long steps;

        /// <summary>
        /// The survivor's body at the origin, player-controlled on the player team, and the
        /// monsters 20 m ahead, 3 m apart, with the player aiming at the first.
        /// </summary>
        public Session(SurvivorDef survivor, int enemies = 3, float enemyHealth = 0f)
        {
            Player = UnityEngine.Object.Instantiate(survivor.bodyPrefab).GetComponent<CharacterBody>();
            Player.isPlayerControlled = true;
            Player.teamComponent.teamIndex = TeamIndex.Player;
            input = Player.GetComponent<InputBankTest>();
            var monster = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Lemurian/LemurianBody.prefab").WaitForCompletion();
            for (int i = 0; i < enemies; i++)
            {
                var enemy = UnityEngine.Object.Instantiate(monster).GetComponent<CharacterBody>();
                enemy.name = "e" + i;
                enemy.teamComponent.teamIndex = TeamIndex.Monster;
                enemy.transform.position = new Vector3(3f * i, 0f, 20f);
                if (enemyHealth > 0f) { enemy.baseMaxHealth = enemyHealth; enemy.levelMaxHealth = 0f; enemy.RecalculateStats(); }
                Enemies.Add(enemy);
            }
            if (enemies > 0) AimAt(Enemies[0].corePosition);
            Rig = new GameObject("CameraRig").AddComponent<CameraRigController>();
            Rig.target = Player.gameObject;
            Rig.sceneCam = new GameObject("SceneCamera").AddComponent<Camera>();
            Rig.sceneCam.transform.SetParent(Rig.transform, false);
            Rig.Follow();
        }

        public void AimAt(Vector3 point) => input.aimDirection = (point - input.aimOrigin).normalized;
        public Vector3 Move { get => input.moveVector; set => input.moveVector = value; }

        /// <summary>Holds the keys (1 to 4 for the skills, 0 for jump) for the steps, then lets go.</summary>
        public void Hold(float seconds, params int[] keys)
        {
            for (int i = Math.Max(1, Mathf.RoundToInt(seconds / Step)); i > 0; i--) Tick(keys);
        }

        public void Press(int key) => Hold(0f, key);
        public void Wait(float seconds) { for (int i = Mathf.RoundToInt(seconds / Step); i > 0; i--) Tick(); }

        public void Jump()
        {
            Press(0);
            Wait(0.3f);
        }

        void Tick(params int[] keys)
        {
            if (input)
            {
                input.skill1.PushState(keys.Contains(1));
                input.skill2.PushState(keys.Contains(2));
                input.skill3.PushState(keys.Contains(3));
                input.skill4.PushState(keys.Contains(4));
                input.jump.PushState(keys.Contains(0));
            }
            Engine.Step(Step);
            if (!RealTime) return;
            if (!clock.IsRunning) clock.Start();
            var ahead = TimeSpan.FromSeconds(++steps * (double)Step) - clock.Elapsed;
            if (ahead > TimeSpan.Zero) System.Threading.Thread.Sleep(ahead);
        }

        /// <summary>What a renderer would show over the world: live canvases and post-process volumes.</summary>
        public static string Screen()
        {
            var parts = UnityEngine.Object.FindObjectsOfType<Canvas>().Select(c =>
                $"{c.name} alpha={(c.GetComponent<CanvasGroup>()?.alpha ?? 1f):0.00} images={c.GetComponentsInChildren<Image>().Count(i => i.enabled)}")
                .Concat(UnityEngine.Object.FindObjectsOfType<PostProcessVolume>().Select(v => $"volume {v.name} weight={v.weight:0.00}"));
            return string.Join(" | ", parts.DefaultIfEmpty("none"));
        }
    }
}
