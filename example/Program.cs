/*
 * The start: does the loader's and the game's part around the plugin in the stand-in host. It
 * loads SolemnLament.dll as BepInEx would, shows the character select screen, spawns the survivor
 * and the monsters, then plays the actions given on the command line and prints what happened
 * after each one.
 *   dotnet run --project example -- [lang=zh-CN] [enemies=N] [hp=X] primary:1 secondary utility special jump wait:2
 */
using System;
using Console = System.Console;
using System.Globalization;
using System.IO;
using System.Linq;
using RoR2;
using StandIn;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        // Both the default culture for new threads and the current thread's culture are set to
        // invariant, so float.Parse of "hp=2.5" and the "0.00" formats below use a dot whatever
        // the machine's locale.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // Takes the text after "key=" from the first argument that starts with it, so "enemies=5"
        // gives "5"; when no argument matches, the fallback is returned.
        string Arg(string key, string fallback) => args.FirstOrDefault(a => a.StartsWith(key + "="))?.Substring(key.Length + 1) ?? fallback;
        Language.currentLanguageName = Arg("lang", "en");

        Host.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "SolemnLament.dll"));
        // The survivor shown is the last def in the catalog once the plugin has loaded.
        var survivor = SurvivorCatalog.allSurvivorDefs.Last();
        var slots = survivor.bodyPrefab.GetComponent<SkillLocator>();
        Console.WriteLine($"{Language.GetString(survivor.displayNameToken)}: {Language.GetString(survivor.bodyPrefab.GetComponent<CharacterBody>().subtitleNameToken)}");
        Console.WriteLine(Language.GetString(survivor.descriptionToken));
        Console.WriteLine("passive: " + Language.GetString(slots.passiveSkill.skillNameToken));
        // Each slot prints the name of its first variant only.
        foreach (var slot in new[] { slots.primary, slots.secondary, slots.utility, slots.special })
            Console.WriteLine("skill: " + Language.GetString(slot.skillFamily.variants[0].skillDef.skillNameToken));

        var game = new Session(survivor, int.Parse(Arg("enemies", "3")), float.Parse(Arg("hp", "0"))) { RealTime = true };
        var model = game.Player.GetComponent<ModelLocator>().modelTransform;
        Console.WriteLine("model: " + string.Join(", ", model.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).Select(r => r.name)));
        // The effects and sounds recorded during setup are taken and dropped here, before any
        // action runs.
        Record.TakeEffects();
        Record.TakeSounds();

        // Arguments containing "=" are settings; every other argument is an action, and actions
        // run in the order given.
        foreach (var action in args.Where(a => !a.Contains("=")))
        {
            var parts = action.Split(':');
            // A ":N" suffix gives the seconds, so "wait:2" gives 2; without a suffix the value is
            // 0.
            float seconds = parts.Length > 1 ? float.Parse(parts[1]) : 0f;
            switch (parts[0])
            {
                case "primary": game.Hold(seconds, 1); break;
                case "secondary": game.Press(2); break;
                case "utility": game.Press(3); break;
                case "special": game.Press(4); break;
                case "jump": game.Jump(); break;
                case "wait": game.Wait(seconds); break;
                // An unknown action ends the run with exit code 2, which skips the remaining
                // actions and the quit below.
                default: Console.Error.WriteLine("unknown action " + action); return 2;
            }
            // One status line follows each action: the player's health, barrier and buff stacks,
            // then each enemy's health and marks, or "dead".
            Console.WriteLine($"t={Time.time:0.00}s player {Health(game.Player, false)} barrier={game.Player.healthComponent.barrier:0.#} "
                + $"rounds={Buffs(game.Player, "SolemnLamentRounds")} finale={(Buffs(game.Player, "SolemnLamentFinale") > 0 ? "yes" : "no")} | "
                + string.Join(" | ", game.Enemies.Select(e => $"{e.name} " + (e.healthComponent.alive
                    ? $"{Health(e, true)} living={Buffs(e, "SolemnLamentLiving")} departed={Buffs(e, "SolemnLamentDeparted")}" : "dead"))));
            Console.WriteLine("effects: " + Counts(Record.TakeEffects()));
            Console.WriteLine("sounds: " + Counts(Record.TakeSounds()));
            Console.WriteLine("screen: " + Session.Screen());
        }
        game.Wait(0.5f);
        UnityEngine.Application.Quit();
        return 0;
    }

    /// <summary>
    /// With withMax the result looks like "hp=87.5/110", and without it like "hp=87.5".
    /// </summary>
    static string Health(CharacterBody body, bool withMax) =>
        $"hp={body.healthComponent.health:0.#}" + (withMax ? $"/{body.healthComponent.fullHealth:0.#}" : "");

    /// <summary>
    /// A name with no matching BuffDef gives null, which GetBuffCount counts as 0.
    /// </summary>
    static int Buffs(CharacterBody body, string name) => body.GetBuffCount(BuffCatalog.buffDefs.FirstOrDefault(b => b.name == name));

    /// <summary>
    /// Pairs are sorted by key and written as "keyxcount", so {b:1, a:2} gives "ax2 bx1"; an empty
    /// dictionary gives "none".
    /// </summary>
    static string Counts(System.Collections.Generic.Dictionary<string, int> counts) =>
        counts.Count == 0 ? "none" : string.Join(" ", counts.OrderBy(c => c.Key).Select(c => $"{c.Key}x{c.Value}"));
}
