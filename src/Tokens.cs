/*
 * Registers every display string that the survivor and its skills refer to. Each string is added
 * once in English as the default and once in Chinese under zh-CN, keyed by the tokens
 * SurvivorSetup assigns.
 */
using R2API;

namespace SolemnLamentMod
{
    internal static class Tokens
    {
        /// <summary>
        /// Each token gets two entries: the English text with no language argument, and the Chinese
        /// text under the zh-CN code.
        /// </summary>
        private static void Add(string token, string en, string zh)
        {
            LanguageAPI.Add(token, en);
            LanguageAPI.Add(token, zh, "zh-CN");
        }

        /// <summary>
        /// The keys must match exactly the strings that SurvivorSetup writes into the body, the
        /// survivor def, the passive slot and the skill defs.
        /// </summary>
        public static void Init()
        {
            // The name and subtitle keys are set on the body, and the name is also used as the
            // survivor's display name.
            Add("SOLEMNLAMENT_NAME", "Solemn Lament", "圣宣");
            Add("SOLEMNLAMENT_SUBTITLE", "Funeral of the Dead Butterflies", "葬仪亡蝶");
            Add("SOLEMNLAMENT_DESCRIPTION",
                "Twin pistols, one white and one black. Alternate shots to lay Butterflies on enemies, then lay them to rest.",
                "一白一黑的双枪。交替开火为敌人覆上蝴蝶，再将它们一并送葬。");
            // The outro and fail keys feed the survivor def's run-ending flavor tokens.
            Add("SOLEMNLAMENT_OUTRO", "..and so they left, mourning.", "……于是，他带着哀悼离开了。");
            Add("SOLEMNLAMENT_FAIL", "..and so they joined the butterflies.", "……于是，他也化作了蝴蝶。");

            // The passive keys are written straight onto the skill locator's passive slot. The
            // style tags are the game's rich-text color classes and are kept the same in both
            // languages.
            Add("SOLEMNLAMENT_PASSIVE_NAME", "The Living & The Departed", "生者与逝者");
            Add("SOLEMNLAMENT_PASSIVE_DESC", "White shots add <style=cIsDamage>The Living</style>, black shots add <style=cIsUtility>The Departed</style> (max 10 each). Every second, deal <style=cIsDamage>25%</style> damage per Living. Butterflies last <style=cIsUtility>30s</style> after the last hit. On death, remaining Butterflies fly to the nearest enemy within 60m.",
                "白枪命中叠<style=cIsDamage>生者</style>，黑枪命中叠<style=cIsUtility>逝者</style>（各最多 10 层）。每秒按生者层数各造成 <style=cIsDamage>25%</style> 伤害。蝴蝶在最后一次命中后持续 <style=cIsUtility>30 秒</style>。敌人死亡时，剩余蝴蝶飞向 60 米内最近的敌人。");

            // The slot keys follow the pattern SOLEMNLAMENT_ plus the slot plus _NAME or _DESC,
            // which Def builds from its slotToken argument.
            Add("SOLEMNLAMENT_PRIMARY_NAME", "Felicitations to the Departed", "予逝者以祝贺");
            Add("SOLEMNLAMENT_PRIMARY_DESC", "Fire alternating white and black shots for <style=cIsDamage>100% damage</style>.",
                "白枪黑枪交替射击，每发造成 <style=cIsDamage>100% 伤害</style>。");
            Add("SOLEMNLAMENT_SECONDARY_NAME", "Mourning for the Living", "与生者以哀悼");
            Add("SOLEMNLAMENT_SECONDARY_DESC", "<style=cIsDamage>Detonate</style> the Butterflies on every enemy, dealing <style=cIsDamage>200% + 70% per stack</style>.",
                "<style=cIsDamage>引爆</style>场上所有敌人身上的蝴蝶，每个敌人受到 <style=cIsDamage>200% + 每层 70%</style> 伤害。");
            Add("SOLEMNLAMENT_UTILITY_NAME", "From the Coffin, a Butterfly Takes Flight", "蝴蝶自棺中飞起");
            Add("SOLEMNLAMENT_UTILITY_DESC",
                "Load <style=cIsUtility>30 Butterfly Rounds</style>. Primary shots use them first: on hitting an enemy they <style=cIsDamage>explode</style> for <style=cIsDamage>120%</style> damage in 5m, laying that gun's Butterfly on every enemy caught.",
                "装填 <style=cIsUtility>30 发亡蝶弹</style>。左键优先消耗亡蝶弹，命中敌人时<style=cIsDamage>爆炸</style>，对 5 米内敌人造成 <style=cIsDamage>120%</style> 伤害，并给范围内每个敌人叠一层对应颜色的蝴蝶。");
            Add("SOLEMNLAMENT_SPECIAL_NAME", "Solemn Lament: Finale", "圣宣·终幕");
            Add("SOLEMNLAMENT_SPECIAL_DESC",
                "For <style=cIsUtility>10s</style>, take half damage. Hold primary to fire: every shot instantly hits <style=cIsDamage>every enemy on screen</style> for <style=cIsDamage>150%</style>. Kills extend the duration. Ends by <style=cIsDamage>detonating</style> all Butterflies.",
                "<style=cIsUtility>10 秒</style>内受到的伤害减半。按住左键开火，每一枪没有弹道，即时命中<style=cIsDamage>屏幕内所有看得见的敌人</style>，每个造成 <style=cIsDamage>150%</style>。击杀会延长持续时间。结束时<style=cIsDamage>引爆</style>全部蝴蝶。");
        }
    }
}
