/*
 * The custom model: on the body and the display it publishes its renderers, hides Commando's,
 * retargets the muzzle sockets and converts its materials; on a live body the guard restores it
 * after a skin change and its Animator follows the stock one. Without the bundle a fresh load of
 * the plugin keeps Commando's model.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using RoR2;
using SolemnLamentMod;
using UnityEngine;
using Xunit;
using Console = System.Console;

namespace SolemnLament.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Searches inactive children too, since prefab children may be inactive; the
        /// CharacterModel's transform is the anchor under which both models hang.
        /// </summary>
        static Transform Anchor(GameObject root) => root.GetComponentInChildren<CharacterModel>(true).transform;
        /// <summary>
        /// Single throws when the anchor has no direct child with that name or has more than one,
        /// so a missing or doubled model fails the test here.
        /// </summary>
        static Transform Model(Transform anchor) => anchor.Cast<Transform>().Single(t => t.name == "SolemnLamentModel");

        [Fact]
        public void SwapsTheModelOnBodyAndDisplay()
        {
            foreach (var root in new[] { Game.Survivor.bodyPrefab, Game.Survivor.displayPrefab })
            {
                var anchor = Anchor(root);
                var model = Model(anchor);
                // The order matters: the body comes first and the wings second, which the material
                // checks below rely on.
                Assert.Equal(new[] { "Body", "ButterflyWings" }, anchor.GetComponent<CharacterModel>().baseRendererInfos.Select(r => r.renderer.name));
                // Every renderer under the anchor must be enabled exactly when it lies inside the
                // custom model, so Commando's meshes are hidden and none of ours are.
                Assert.All(anchor.GetComponentsInChildren<Renderer>(true), r => Assert.Equal(r.transform.IsChildOf(model), r.enabled));
                var sockets = anchor.GetComponent<ChildLocator>();
                Assert.True(sockets.FindChild("MuzzleLeft").IsChildOf(model) && sockets.FindChild("MuzzleRight").IsChildOf(model));
            }
            // Only the body prefab's materials are checked, in the same order as the renderer
            // infos.
            var materials = Anchor(Game.Survivor.bodyPrefab).GetComponent<CharacterModel>().baseRendererInfos.Select(r => r.defaultMaterial).ToArray();
            Assert.All(materials, m => Assert.Equal("HGStandard", m.shader.name));
            // Only the second material, the wings', has cutout enabled.
            Assert.Equal(new[] { false, true }, materials.Select(m => m.IsKeywordEnabled("CUTOUT")));
            Assert.Equal("SolemnLamentBodyNormal", materials[0].GetTexture("_NormalTex").name);
        }

        [Fact]
        public void GuardKeepsTheModelAfterASkinChange()
        {
            var game = Game.Start();
            var anchor = Anchor(game.Player.gameObject);
            // Taken before the skin change, so the check below compares against the renderers the
            // plugin published.
            var ours = anchor.GetComponent<CharacterModel>().baseRendererInfos.Select(r => r.renderer).ToArray();
            anchor.GetComponent<ModelSkinController>().ApplySkin(0);
            var donor = anchor.GetComponentsInChildren<Renderer>(true).First(r => r.name == "CommandoMesh");
            // Turning the stock mesh back on imitates what a skin change can do, so the guard has
            // something to undo.
            donor.enabled = true;
            // The 0.1 s wait gives the guard frames in which to restore the renderer list and hide
            // the mesh again.
            game.Wait(0.1f);
            Assert.Equal(ours, anchor.GetComponent<CharacterModel>().baseRendererInfos.Select(r => r.renderer));
            Assert.False(donor.enabled);
        }

        [Fact]
        public void ModelFollowsTheStockAnimatorAndCarriesTheMuzzles()
        {
            var game = Game.Start();
            var anchor = Anchor(game.Player.gameObject);
            var animator = Model(anchor).GetComponent<Animator>();
            game.Move = Vector3.forward;
            game.Jump();
            bool Flag(string name) => animator.GetBool(Animator.StringToHash(name));
            // Moving forward while airborne after the jump: isMoving is set and isGrounded
            // cleared, read through hashed names as the stock Animator is.
            Assert.Equal((true, false), (Flag("isMoving"), Flag("isGrounded")));
            // Compared to three decimal places.
            Assert.Equal(7f, animator.GetFloat(Animator.StringToHash("forwardSpeed")), 3);
            game.Move = Vector3.zero;
            // One second standing still is long enough to land, so both flags flip back.
            game.Wait(1f);
            Assert.Equal((false, true), (Flag("isMoving"), Flag("isGrounded")));
            game.Press(1);
            game.Wait(0.02f);
            // Exactly one muzzle flash exists 0.02 s after pressing slot 1, and it sits on the
            // right socket inside the custom model, so the retargeted sockets carry the effects.
            var flash = UnityEngine.Object.FindObjectsOfType<MuzzleFX>().Single();
            Assert.Equal("MuzzleRight", flash.transform.parent.name);
            Assert.True(flash.transform.IsChildOf(Model(anchor)));
        }

        /// <summary>A second copy of the plugin and the stand-ins, loaded from a folder without the bundle.</summary>
        static readonly Lazy<(string log, string[] shown)> Bare = new Lazy<(string, string[])>(() =>
        {
            // A fresh temporary folder holding only the two assemblies, so the bundle the plugin
            // looks for beside its dll is absent.
            var dir = Directory.CreateTempSubdirectory().FullName;
            foreach (var file in new[] { "SolemnLament.dll", "Stubs.dll" }) File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(dir, file));
            var context = new Isolated(dir);
            var stubs = context.LoadFromAssemblyPath(Path.Combine(dir, "Stubs.dll"));
            var log = new StringWriter();
            var console = Console.Out;
            // Console output is redirected only while the plugin loads, and the finally block
            // restores it even if loading throws, so later tests write to the real console.
            Console.SetOut(log);
            try { stubs.GetType("StandIn.Host").GetMethod("LoadPlugins").Invoke(null, new object[] { Path.Combine(dir, "SolemnLament.dll") }); }
            finally { Console.SetOut(console); }
            // Quitting closes this copy's audio device, which would write into the same output.
            stubs.GetType("UnityEngine.Application").GetMethod("Quit").Invoke(null, null);
            // Reflection and dynamic are needed because these types come from the isolated context
            // and are not the same types this test assembly was compiled against.
            dynamic survivor = ((System.Collections.IEnumerable)stubs.GetType("RoR2.SurvivorCatalog").GetProperty("allSurvivorDefs").GetValue(null)).Cast<object>().Single();
            object prefab = survivor.bodyPrefab;
            var renderers = (object[])prefab.GetType().GetMethod("GetComponentsInChildren").MakeGenericMethod(stubs.GetType("UnityEngine.Renderer")).Invoke(prefab, new object[] { true });
            // Only enabled renderers count as shown, so the hidden ones drop out.
            return (log.ToString(), renderers.Cast<dynamic>().Where(r => (bool)r.enabled).Select(r => (string)r.name).ToArray());
        });

        /// <summary>
        /// Loads any requested assembly from the folder when a dll of that name is there; returning
        /// null leaves the rest to the default context. Passing true makes the context collectible.
        /// </summary>
        class Isolated : AssemblyLoadContext
        {
            readonly string dir;
            public Isolated(string dir) : base(true) { this.dir = dir; }
            protected override Assembly Load(AssemblyName name)
            {
                var path = Path.Combine(dir, name.Name + ".dll");
                return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }

        [Fact]
        public void WithoutTheBundleCommandosModelStays()
        {
            // Both checks read the one shared lazy result, so the copy is loaded at most once per
            // run.
            Assert.Contains("Model bundle not found at ", Bare.Value.log);
            Assert.Equal(new[] { "CommandoMesh", "GunMeshL", "GunMeshR" }, Bare.Value.shown);
        }
    }
}
