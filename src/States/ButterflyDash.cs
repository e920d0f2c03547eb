/*
 * A short dash. On entry, the authority moves the character up to 15 units along its move input,
 * or along the aim when there is no input, stopping short of walls, while the server grants brief
 * invincibility. The state ends after duration. On leaving, the server grants a barrier scaled by
 * how many Butterflies sit on nearby bodies that are not on the user's team, counted with
 * Butterfly.Total.
 */
using RoR2;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace SolemnLamentMod.States
{
    public class ButterflyDash : BaseSkillState
    {
        public static float duration = 0.15f;
        public static float distance = 15f;
        // Barrier: stronger with more Butterflies near you.
        public static float shieldRadius = 30f;
        /// <summary>
        /// The barrier per stack and its cap are fractions of full combined health. For example, 12
        /// stacks give 0.12, while 25 stacks would give 0.25 but are capped at 0.2.
        /// </summary>
        public static float shieldPerStack = 0.01f;
        public static float shieldCap = 0.2f;
        /// <summary>
        /// Recorded at entry so that OnExit can draw the blink from the landing point back to the
        /// start.
        /// </summary>
        private Vector3 startPos;

        public override void OnEnter()
        {
            base.OnEnter();
            startPos = characterBody ? characterBody.corePosition : transform.position;
            Util.PlaySound("Play_huntress_shift_start", gameObject);
            if (NetworkServer.active && characterBody)
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, duration + 0.2f);
            SkillFX.SpawnBlink(startPos, startPos);

            if (isAuthority && inputBank && characterDirection && characterMotor && characterBody)
            {
                Vector3 move = inputBank.moveVector;
                Vector3 dir = move.sqrMagnitude > 0.01f ? move.normalized : GetAimRay().direction.normalized;

                // Dash along the move input, or the aim without it.
                // Stop short of any wall to avoid clipping.
                Vector3 start = characterBody.corePosition;
                float len = distance;
                // A wall 6 units ahead gives a 5-unit dash, and a wall within 1 unit gives no
                // movement at all.
                if (Physics.Raycast(start, dir, out RaycastHit hit, distance, LayerIndex.world.mask))
                    len = Mathf.Max(0f, hit.distance - 1f);
                Vector3 target = dir * len;
                characterMotor.Motor.SetPosition(
                    characterMotor.Motor.TransientPosition + target);
                // Downward velocity is zeroed while horizontal and upward velocity is kept, so a
                // fall's speed does not carry on after the dash.
                characterMotor.velocity = new Vector3(
                    characterMotor.velocity.x, Mathf.Max(0f, characterMotor.velocity.y), characterMotor.velocity.z);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (characterBody) SkillFX.SpawnBlink(characterBody.corePosition, startPos);
            Util.PlaySound("Play_huntress_shift_end", gameObject);
            // Barrier for a share of full health per nearby Butterfly.
            if (NetworkServer.active && characterBody && healthComponent)
            {
                int stacks = 0;
                TeamIndex ours = teamComponent ? teamComponent.teamIndex : TeamIndex.Player;
                // Every team except the user's own is scanned, including Neutral.
                for (TeamIndex t = TeamIndex.Neutral; t < TeamIndex.Count; t++)
                {
                    if (t == ours) continue;
                    foreach (TeamComponent tc in TeamComponent.GetTeamMembers(t))
                    {
                        CharacterBody body = tc ? tc.body : null;
                        if (!body) continue;
                        if ((body.corePosition - characterBody.corePosition).sqrMagnitude > shieldRadius * shieldRadius) continue;
                        stacks += Butterfly.Total(body);
                    }
                }
                float barrierFraction = Mathf.Min(shieldCap, stacks * shieldPerStack);
                if (barrierFraction > 0f)
                    healthComponent.AddBarrier(healthComponent.fullCombinedHealth * barrierFraction);
            }
            base.OnExit();
        }

        /// <summary>
        /// Only a Death-priority interrupt can cut the dash short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
    }
}
