/*
 * Plays the blink effect at the feet on each air jump after the first. FixedUpdate compares the
 * motor's jump count with the previous step's count.
 */
using RoR2;
using UnityEngine;

namespace SolemnLamentMod
{
    // Air-jump blink: the blink effect at this character's feet on each extra jump.
    public class JumpFX : MonoBehaviour
    {
        CharacterMotor motor;
        CharacterBody body;
        int last;

        void Awake()
        {
            motor = GetComponent<CharacterMotor>();
            body = GetComponent<CharacterBody>();
        }

        void FixedUpdate()
        {
            if (!motor || !body) return;
            var count = motor.jumpCount;                       // 0 grounded; 1+ per extra jump in the air
            // An effect fires only on the step the count rises, only from the second jump on, and
            // only while airborne. A count of 1 or a steady count does nothing.
            if (count > last && count >= 2 && !motor.isGrounded)
                SkillFX.SpawnBlink(body.footPosition, body.footPosition);
            last = count;
        }
    }
}
