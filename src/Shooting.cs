/*
 * Fires one primary shot for a state. The white shot leaves the right pistol and the black one the
 * left: a muzzle flash, the shot's sound, and on the authority one bullet along the aim that tags
 * its hit with the pistol's Butterfly and, with Butterfly Rounds loaded, as Explosive.
 */
using RoR2;
using EntityStates;
using UnityEngine;

namespace SolemnLamentMod
{
    internal static class Shooting
    {
        /// <summary>
        /// A static helper cannot read the state's isAuthority, so the caller passes it. Effects
        /// fall back to the shared prefabs from Assets when the pistol-specific ones are missing,
        /// and the sound falls back to the game's pistol shot.
        /// </summary>
        public static void Fire(EntityState state, bool isAuthority, Ray aim, float damageCoefficient, bool white,
            GameObject tracer, float force, bool rounds)
        {
            GameObject gameObject = state.outer.gameObject;
            CharacterBody body = gameObject.GetComponent<CharacterBody>();
            string muzzle = white ? "MuzzleRight" : "MuzzleLeft";
            GameObject muzzleFx = Effects.Muzzle(white) ? Effects.Muzzle(white) : Assets.Muzzle;
            if (muzzleFx) EffectManager.SimpleMuzzleFlash(muzzleFx, gameObject, muzzle, false);
            Sfx.Play(white ? Sfx.ShotWhite : Sfx.ShotBlack, gameObject.transform.position, gameObject, "Play_commando_M1", 0.55f);
            if (!isAuthority || !body) return;

            BulletAttack bullet = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aim.origin,
                aimVector = aim.direction,
                minSpread = 0f,
                maxSpread = 0f,
                damage = damageCoefficient * body.damage,
                force = force,
                tracerEffectPrefab = Effects.Tracer(white) ? Effects.Tracer(white) : tracer,
                muzzleName = muzzle
            };
            bullet.hitEffectPrefab = Effects.Hit(white) ? Effects.Hit(white) : Assets.Hit;
            bullet.isCrit = body.RollCrit();
            bullet.falloffModel = BulletAttack.FalloffModel.None;
            bullet.procCoefficient = 1f;
            bullet.damageColorIndex = white ? DamageColorIndex.Default : DamageColorIndex.Void;
            // The pistol's tag lays its Butterfly on the hit; Explosive makes the hit set off
            // Butterfly.Explode.
            R2API.DamageAPI.AddModdedDamageType(bullet, white ? Buffs.WhiteShot : Buffs.BlackShot);
            if (rounds) R2API.DamageAPI.AddModdedDamageType(bullet, Buffs.Explosive);
            bullet.Fire();
        }
    }
}
