/*
 * The secondary skill. It plays both pistols' fire animations, a sound and muzzle flashes, then on
 * the server calls Butterfly.DetonateAll with a coefficient of 2. The state lasts 0.35s divided by
 * attack speed, and only PrioritySkill or higher can interrupt it.
 */
using EntityStates;
using RoR2;
using UnityEngine.Networking;

namespace SolemnLamentMod.States
{
    public class Goodbye : BaseSkillState
    {
        private float duration;
        public static float baseCoefficient = 2f;
        public static float baseDuration = 0.35f;

        public override void OnEnter()
        {
            base.OnEnter();
            // For example, at attack speed 1.4 the state lasts 0.25s.
            duration = baseDuration / attackSpeedStat;
            StartAimMode(GetAimRay(), 2f, false);
            PlayAnimation("Gesture Additive, Right", "FirePistol, Right");
            PlayAnimation("Gesture Additive, Left", "FirePistol, Left");
            Sfx.Play(Sfx.Explode, transform.position, gameObject, "Play_bandit2_R_fire", 0.7f);
            if (Effects.MuzzleWhite) EffectManager.SimpleMuzzleFlash(Effects.Muzzle(false), gameObject, "MuzzleLeft", false);
            if (Effects.MuzzleBlack) EffectManager.SimpleMuzzleFlash(Effects.Muzzle(true), gameObject, "MuzzleRight", false);
            // Goodbye is a global detonation: every living enemy's Butterflies burst.
            if (NetworkServer.active)
                Butterfly.DetonateAll(characterBody, baseCoefficient);
        }
        public override void FixedUpdate() { base.FixedUpdate(); if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain(); }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}
