/*
 * A timed special. On entry the server adds FinaleArmor, and the authority finds its camera and
 * may show an overlay. Each fixed tick drops dead targets, extending the duration for each one.
 * While primary is held, volleys fire at a rate scaled by attack speed, and each volley lands a
 * very short bullet on every enemy that is in range, on screen and in line of sight. On exit the
 * server removes the armor and detonates every Butterfly.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using System.Collections.Generic;

namespace SolemnLamentMod.States
{
    public class Finale : BaseSkillState
    {
        private float duration;
        private float shotTimer;
        private GunController gun;
        private Camera cam;

        /// <summary>
        /// The finale starts at 10s. Each tracked target that dies adds 0.5s, up to a cap of 15s,
        /// so three deaths make it 11.5s.
        /// </summary>
        public static float baseDuration = 10f, maxDuration = 15f, killExtension = 0.5f;
        public static float shotsPerSecond = 12f;
        public static float damageCoefficient = 1.5f; // per beam
        public static float maxRange = 250f;
        /// <summary>
        /// Health components hit by at least one volley. These are the only targets whose deaths
        /// extend the finale.
        /// </summary>
        private readonly HashSet<HealthComponent> shotAt = new HashSet<HealthComponent>();
        private float lastSound = -1f;
        /// <summary>
        /// Alternates between the two shot sounds, independently of which pistol fires.
        /// </summary>
        private bool stampWhite = true;
        private FinaleOverlay overlay;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration;
            gun = GetComponent<GunController>();
            Sfx.Play(Sfx.FinaleStart, transform.position, gameObject, "Play_commando_R", 0.8f);
            if (NetworkServer.active && characterBody)
                characterBody.AddBuff(Buffs.FinaleArmor);
            if (isAuthority)
            {
                // The scene camera of the local player's rig, for world-to-screen tests.
                foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList)
                    if (rig && rig.target == gameObject && rig.sceneCam) { cam = rig.sceneCam; break; }
                // The overlay appears only for a player-controlled body whose camera rig was
                // found.
                if (cam && characterBody && characterBody.isPlayerControlled)
                    overlay = FinaleOverlay.Show();
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;

            // Killed enemies extend the finale up to the cap.
            int removed = shotAt.RemoveWhere(h => !h || !h.alive);
            if (removed > 0) duration = Mathf.Min(maxDuration, duration + removed * killExtension);

            // Hold to keep firing: a volley the instant it comes off cooldown.
            if (shotTimer > 0f) shotTimer -= Time.fixedDeltaTime;
            bool holding = inputBank && inputBank.skill1.down;
            if (holding && shotTimer <= 0f)
            {
                // Adding the interval instead of setting it keeps the average rate when a tick
                // overshoots; at attack speed 2 the interval is 1/24s. At most one volley fires
                // per tick, so the tick rate also caps the rate.
                shotTimer += 1f / (shotsPerSecond * attackSpeedStat);
                // If the interval is shorter than a tick, the timer would stay below zero.
                // Clamping it stops the extra shots from piling up.
                if (shotTimer < 0f) shotTimer = 0f;
                FireVolley();
            }
            if (characterBody && holding) characterBody.SetAimTimer(2f);
            // Progress is measured against the current duration, so an extension can move the bar
            // backwards.
            if (overlay) overlay.SetProgress(Mathf.Clamp01(fixedAge / duration));
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }

        private void FireVolley()
        {
            bool white = gun ? gun.TakeColor() : true;
            PlayAnimation(white ? "Gesture Additive, Right" : "Gesture Additive, Left",
                white ? "FirePistol, Right" : "FirePistol, Left");
            string muzzle = white ? "MuzzleRight" : "MuzzleLeft";
            // The pistol-specific prefab from Effects is used when it exists, otherwise the shared
            // one from Assets. The hit effect below follows the same rule.
            GameObject muzzleFx = Effects.Muzzle(white) ? Effects.Muzzle(white) : Assets.Muzzle;
            if (muzzleFx) EffectManager.SimpleMuzzleFlash(muzzleFx, gameObject, muzzle, false);
            // Beam run: alternate two sounds; each through the overlay pulses the
            // stamp. Without the overlay, fall back to a rate-limited fire sound.
            if (overlay ? overlay.Pulse(stampWhite) : Time.unscaledTime - lastSound >= FinaleOverlay.MinPulseInterval)
            {
                lastSound = Time.unscaledTime;
                Sfx.Play(stampWhite ? Sfx.FinaleShot1 : Sfx.FinaleShot2, transform.position,
                    gameObject, "Play_commando_M1", 0.45f);
                stampWhite = !stampWhite;
            }

            foreach (HurtBox hb in VisibleEnemies())
            {
                Vector3 target = hb.transform.position;
                Vector3 from = cam ? cam.transform.position : GetAimRay().origin;
                Vector3 dir = (target - from).normalized;
                // The bullet starts 0.75 units before the target, on the line from the viewpoint,
                // and reaches only 1.5 units. It therefore lands on the target with no travel and
                // cannot strike anything along the way.
                BulletAttack beam = new BulletAttack
                {
                    owner = gameObject,
                    weapon = gameObject,
                    origin = target - dir * 0.75f,
                    aimVector = dir,
                    minSpread = 0f,
                    maxSpread = 0f,
                    maxDistance = 1.5f,
                    radius = 0.5f,
                    damage = damageCoefficient * damageStat,
                    force = 50f,
                    tracerEffectPrefab = null
                };
                beam.hitEffectPrefab = Effects.Hit(white) ? Effects.Hit(white) : Assets.Hit;
                beam.isCrit = RollCrit();
                beam.smartCollision = false;
                // A zero stopper mask lets the short ray pass through whatever it meets instead of
                // stopping.
                beam.stopperMask = 0;
                beam.falloffModel = BulletAttack.FalloffModel.None;
                beam.procCoefficient = 0.5f;
                beam.damageColorIndex = white ? DamageColorIndex.Default : DamageColorIndex.Void;
                // The modded damage type tags the hit as a white or a black shot, matching the
                // pistol that fired.
                R2API.DamageAPI.AddModdedDamageType(beam, white ? Buffs.WhiteShot : Buffs.BlackShot);
                beam.Fire();
                shotAt.Add(hb.healthComponent);
            }
        }

        // Every living enemy with a clear line of fire, on screen and within range.
        private List<HurtBox> VisibleEnemies()
        {
            var result = new List<HurtBox>();
            TeamIndex ours = GetTeam();
            // Range and line of sight are measured from the camera when there is one, otherwise
            // from the aim origin, not from the character.
            Vector3 from = cam ? cam.transform.position : GetAimRay().origin;
            for (TeamIndex t = TeamIndex.Neutral; t < TeamIndex.Count; t++)
            {
                // Unlike the dash's barrier count, this skips the Neutral team as well as the
                // user's own.
                if (t == ours || t == TeamIndex.Neutral) continue;
                foreach (TeamComponent tc in TeamComponent.GetTeamMembers(t))
                {
                    CharacterBody body = tc ? tc.body : null;
                    if (!body || !body.healthComponent || !body.healthComponent.alive || !body.mainHurtBox) continue;
                    Vector3 p = body.mainHurtBox.transform.position;
                    if ((p - from).sqrMagnitude > maxRange * maxRange) continue;
                    if (cam)
                    {
                        Vector3 vp = cam.WorldToViewportPoint(p);
                        // A point behind the camera has a viewport z at or below zero, and x or y
                        // outside 0 to 1 is off screen. Without a camera this screen test is
                        // skipped.
                        if (vp.z <= 0f || vp.x < 0f || vp.x > 1f || vp.y < 0f || vp.y > 1f) continue;
                    }
                    // Any world geometry between the viewpoint and the hurtbox excludes the enemy.
                    // Trigger colliders are ignored.
                    if (Physics.Linecast(from, p, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                    result.Add(body.mainHurtBox);
                }
            }
            return result;
        }

        public override void OnExit()
        {
            if (overlay) overlay.Hide();
            if (NetworkServer.active && characterBody)
            {
                characterBody.RemoveBuff(Buffs.FinaleArmor);
                // Here the detonation coefficient is 0, while the secondary passes 2.
                Butterfly.DetonateAll(characterBody, 0f);
            }
            Sfx.Play(Sfx.Explode, transform.position, gameObject, "Play_bandit2_R_fire", 0.7f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
    }
}
