/*
 * Fires one primary shot per entry. It takes the next pistol color from GunController, spends one
 * Butterfly Round if the body has any, fires through Shooting.Fire and leaves after 0.16s divided
 * by attack speed, for example 0.08s at attack speed 2.
 */
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace SolemnLamentMod.States
{
    public class FireAlternating : BaseSkillState
    {
        private float duration;
        public static float damageCoefficient = 1f;
        public static float baseDuration = 0.16f;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            Ray aim = GetAimRay();
            StartAimMode(aim, 2f, false);

            GunController gun = GetComponent<GunController>();
            // White fires the right pistol and black the left. With no GunController, every shot
            // is white.
            bool white = gun ? gun.TakeColor() : true;
            PlayAnimation(white ? "Gesture Additive, Right" : "Gesture Additive, Left",
                white ? "FirePistol, Right" : "FirePistol, Left");
            AddRecoil(-0.4f, -0.8f, -0.3f, 0.3f);

            bool rounds = characterBody && characterBody.HasBuff(Buffs.Rounds);
            // The round check runs on every instance, but only the server removes the buff.
            if (rounds && NetworkServer.active) characterBody.RemoveBuff(Buffs.Rounds);
            // White shots butterfly the living, black shots the departed.
            Shooting.Fire(this, isAuthority, aim, damageCoefficient, white, Assets.Tracer, 100f, rounds);
            if (characterBody) characterBody.AddSpreadBloom(0.6f);
        }
        public override void FixedUpdate() { base.FixedUpdate(); if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain(); }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }
}
