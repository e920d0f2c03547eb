/*
 * The utility skill. It plays the load sounds and a blink effect, then on the server adds
 * Butterfly Round buffs until the body holds 30, and leaves after 0.2s.
 */
using RoR2;
using EntityStates;
using UnityEngine.Networking;

namespace SolemnLamentMod.States
{
    public class LoadRounds : BaseSkillState
    {
        public const int Rounds = 30;
        public static float duration = 0.2f;

        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound("Play_bandit2_R_load", gameObject);
            Util.PlaySound("Play_huntress_shift_end", gameObject);
            if (characterBody) SkillFX.SpawnBlink(characterBody.corePosition, characterBody.corePosition);
            // Top the Butterfly Rounds back up to the full load.
            if (NetworkServer.active && characterBody)
            {
                // Counting up from the current stack, a body with 12 rounds left gets 18 more, and
                // one at 30 or above gets none.
                for (int i = characterBody.GetBuffCount(Buffs.Rounds); i < Rounds; i++)
                    characterBody.AddBuff(Buffs.Rounds);
            }
        }

        public override void FixedUpdate() { base.FixedUpdate(); if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain(); }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }
}
