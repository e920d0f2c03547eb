/*
 * BepInEx entry point for the mod. The dependency attributes make the listed R2API modules load
 * first, and Awake runs the mod's setup steps in a fixed order.
 */
using BepInEx;

namespace SolemnLamentMod
{
    [BepInDependency("com.bepis.r2api.content_management")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.recalculatestats")]
    [BepInDependency("com.bepis.r2api.damagetype")]
    [BepInPlugin(GUID, NAME, VERSION)]
    public class SolemnLamentPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.pith.SolemnLament";
        public const string NAME = "SolemnLament";
        public const string VERSION = "1.0.1";
        internal static BepInEx.Logging.ManualLogSource Log;

        void Awake()
        {
            // The logger is published before any Init call, so setup code and other classes can
            // write through SolemnLamentPlugin.Log.
            Log = Logger;
            Buffs.Init();
            Effects.Init();
            SkillFX.Init();
            Sfx.Init();
            Tokens.Init();
            SurvivorSetup.Init();
            Butterfly.Init();
            Log.LogInfo("Solemn Lament loaded.");
        }
    }
}
