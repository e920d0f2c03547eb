/*
 * Builds two effect prefabs, a hit burst and a blink, and spawns them through EffectManager with
 * their parameters packed into EffectData. Each effect host owns one or two Swarms of butterfly
 * sprites, advances them every frame with its own age alongside timed burst or ink sprites, and
 * destroys itself once all of them have ended. Init also attaches a ButterflyMarker to every
 * character body as it starts.
 */
using RoR2;
using UnityEngine;

namespace SolemnLamentMod
{
    // 스킬 착탄 폭발·블링크 이펙트, 나비 표식 등록
    internal static class SkillFX
    {
        public static GameObject Detonate, Blink;
        public static void Init()
        {
            // Each colour gets four variants, indexed 0–3, so effects can pick one at random.
            for (int i = 0; i < 4; i++) { BurstW[i] = Effects.LoadSprite($"burst_white_{i}"); BurstB[i] = Effects.LoadSprite($"burst_black_{i}"); }
            Ink = Effects.LoadSprite("bfly_ink");
            Detonate = Effects.Make<DetonateFX>("SL_Detonate", fx => { }, false);
            Blink = Effects.Make<BlinkFX>("SL_Blink", fx => { }, false);
            // The GetComponent check keeps it to one marker per body even if the start event fires
            // again for it.
            CharacterBody.onBodyStartGlobal += body => { if (body && !body.GetComponent<ButterflyMarker>()) body.gameObject.AddComponent<ButterflyMarker>(); };
        }

        // 착탄 폭발 — 흰색 또는 검은색 버스트 하나와 폭발음
        public static void SpawnExplosion(Vector3 pos, bool white)
        {
            if (!Detonate) return;
            // genericFloat +1 or -1 makes DetonateFX show a single white or black burst and play
            // the explosion sound. A value of 0, which SpawnDetonate leaves in place, shows both
            // bursts silently.
            EffectManager.SpawnEffect(Detonate, new EffectData { origin = pos, scale = 1.6f, genericFloat = white ? 1f : -1f }, true);
        }

        public static void SpawnDetonate(CharacterBody victim)
        {
            if (!Detonate || !victim) return;
            // Effect scale follows the victim's radius clamped to 0.6–6, and it also sets the
            // swarm count and speed in DetonateFX.
            EffectManager.SpawnEffect(Detonate, new EffectData { origin = victim.corePosition, scale = Mathf.Clamp(victim.radius, 0.6f, 6f) }, true);
        }

        internal static Sprite[] BurstW = new Sprite[4], BurstB = new Sprite[4];
        internal static Sprite Ink;
        public static void SpawnBlink(Vector3 at, Vector3 from)
        {
            if (!Blink) return;
            // start carries the departure point so BlinkFX can lay a trail back to it.
            EffectManager.SpawnEffect(Blink, new EffectData { origin = at, start = from, scale = 1f }, false);
        }
    }

    // 흰/검은 나비 스프라이트 무리 — 흩어지며 날갯짓 후 사라짐
    internal class Swarm
    {
        private readonly FXBaseHost host;
        internal SpriteRenderer[] s; Vector3[] v; float[] roll, size, phase, life;
        float drag;
        public Swarm(FXBaseHost h) { host = h; }

        /// <summary>
        /// Allocates fresh arrays for n butterflies: even indices are white, odd ones black, and
        /// every fifth (i%5==4) uses the ink sprite when it loaded. Directions are turned upward by
        /// taking |y|×0.6 plus upBias, and each speed is scaled by a random 0.6–1.2.
        /// </summary>
        public void Emit(Vector3 center, int n, float speed, float sizeMin, float sizeMax, float lifeMin, float lifeMax, float upBias, float drag, float spread = 0)
        {
            this.drag = drag; s = new SpriteRenderer[n]; v = new Vector3[n]; roll = new float[n]; size = new float[n]; phase = new float[n]; life = new float[n];
            for (int i = 0; i < n; i++)
            {
                bool white = i % 2 == 0;
                Sprite sp = (i % 5 == 4 && SkillFX.Ink) ? SkillFX.Ink : (white ? Effects.FlyWhite : Effects.FlyBlack);
                size[i] = UnityEngine.Random.Range(sizeMin, sizeMax);
                s[i] = host.Sprite(sp, size[i], Color.white, 5 + i % 3);
                Vector3 dir = UnityEngine.Random.onUnitSphere; dir.y = Mathf.Abs(dir.y) * 0.6f + upBias;
                s[i].transform.position = center + UnityEngine.Random.insideUnitSphere * spread;
                v[i] = dir.normalized * speed * UnityEngine.Random.Range(0.6f, 1.2f);
                roll[i] = UnityEngine.Random.Range(-35f, 35f); phase[i] = UnityEngine.Random.Range(0f, 6.28f); life[i] = UnityEngine.Random.Range(lifeMin, lifeMax);
            }
        }
        // 살아 있는 나비가 있으면 true
        public bool Tick(float age, float dt)
        {
            if (s == null) return false;
            bool any = false;
            for (int i = 0; i < s.Length; i++)
            {
                var sr = s[i]; if (!sr) continue;
                // Each butterfly has its own lifetime, so t reaches 1 at different ages. Expired
                // sprites are destroyed and nulled so later ticks skip them.
                float t = age / life[i];
                if (t >= 1f) { UnityEngine.Object.Destroy(sr.gameObject); s[i] = null; continue; }
                any = true;
                // The exponential drag doesn't depend on frame rate. With drag 3.5, speed falls to
                // about 3% after one second, while a constant 0.9 m/s² lift keeps the butterflies
                // rising.
                v[i] *= Mathf.Exp(-drag * dt);
                v[i] += Vector3.up * 0.9f * dt;
                sr.transform.position += v[i] * dt;
                FXBase.Face(sr.transform, roll[i] + Mathf.Sin(age * 7f + phase[i]) * 15f);
                // The wing flap squashes the x scale to between 0.25 and 1 of size.
                float f = 0.25f + 0.75f * Mathf.Abs(Mathf.Sin(age * 18f + phase[i]));
                sr.transform.localScale = new Vector3(size[i] * f, size[i], 1);
                // Fully opaque until 55% of life, then fading linearly to 0 at the end.
                sr.color = new Color(1, 1, 1, t < 0.55f ? 1f : 1f - (t - 0.55f) / 0.45f);
            }
            return any;
        }
    }

    // Swarm이 MakeSprite를 쓸 수 있게 노출
    public abstract class FXBaseHost : FXBase
    {
        internal SpriteRenderer Sprite(Sprite sp, float size, Color c, int order) => MakeSprite(sp, size, c, order);
    }

    public class DetonateFX : FXBaseHost
    {
        SpriteRenderer bw, bb;
        float rw, rb;
        Swarm swarm;
        const float BurstLife = 0.35f;
        float scale = 1f;
        void Start()
        {
            var d = Data;
            if (d != null) { transform.position = d.origin; scale = d.scale > 0 ? d.scale : 1f; }
            // The black burst is turned 60–120° away from the white one so the two don't line up.
            rw = UnityEngine.Random.Range(0f, 360f); rb = rw + UnityEngine.Random.Range(60f, 120f);
            float gf = d?.genericFloat ?? 0;
            // whiteOnly and blackOnly come from genericFloat: above 0.5 keeps only the white burst,
            // below -0.5 keeps only the black one, and either case plays the explosion sound.
            bool whiteOnly = gf > 0.5f, blackOnly = gf < -0.5f; if (whiteOnly || blackOnly) Sfx.Play(Sfx.Explode, transform.position, null, null, 0.35f);
            if (!blackOnly) bw = MakeSprite(SkillFX.BurstW[UnityEngine.Random.Range(0, 4)], 2.4f * scale, Color.white, 3);
            if (!whiteOnly) bb = MakeSprite(SkillFX.BurstB[UnityEngine.Random.Range(0, 4)], 2.0f * scale, Color.white, 4);
            swarm = new Swarm(this);
            // The count is 10·√scale clamped to 8–18. At scale 1.6 that gives round(12.6) = 13
            // butterflies; at scale 6 it caps at 18.
            swarm.Emit(transform.position, Mathf.Clamp(Mathf.RoundToInt(10 * Mathf.Sqrt(scale)), 8, 18), 5.5f * Mathf.Sqrt(scale), 0.3f * Mathf.Sqrt(scale), 0.55f * Mathf.Sqrt(scale), 0.6f, 1f, 0.3f, 3.5f, 0.3f * scale);
            // Running Update once here places the sprites before the first render.
            Update();
        }
        void Update()
        {
            age += Time.deltaTime;
            // e eases t out: at t 0.5, e is 0.75, so the bursts grow quickly and then settle.
            float t = Mathf.Clamp01(age / BurstLife), e = 1f - (1f - t) * (1f - t);
            if (bw) { bw.transform.localScale = Vector3.one * 2.4f * scale * Mathf.Lerp(0.5f, 1.15f, e); bw.color = new Color(1, 1, 1, 1f - t * t); Face(bw.transform, rw); }
            if (bb) { bb.transform.localScale = Vector3.one * 2.0f * scale * Mathf.Lerp(0.4f, 1.0f, e); bb.color = new Color(1, 1, 1, 1f - t); Face(bb.transform, rb); }
            if (t >= 1f) { if (bw) UnityEngine.Object.Destroy(bw.gameObject); if (bb) UnityEngine.Object.Destroy(bb.gameObject); bw = bb = null; }
            // The object outlives the 0.35 s bursts until its last butterfly expires.
            if (!swarm.Tick(age, Time.deltaTime) && t >= 1f) UnityEngine.Object.Destroy(gameObject);
        }
    }

    // 블링크 — 도착 지점 나비 폭발, 경로 잔상, 잉크 얼룩
    public class BlinkFX : FXBaseHost
    {
        Swarm burst, trail;
        SpriteRenderer ink;   // 잉크 얼룩, 0.35초 동안 퍼지며 사라짐
        float inkRoll;
        void Start()
        {
            // Without start, the departure point equals the arrival, so len is 0 and no trail is
            // made.
            var d = Data; var at = d?.origin ?? transform.position; var from = d?.start ?? at;
            transform.position = at;
            burst = new Swarm(this); burst.Emit(at, 14, 4.5f, 0.25f, 0.5f, 0.5f, 0.9f, 0.4f, 4f, 0.5f);
            float len = (from - at).magnitude;
            if (len > 1f)
            {
                trail = new Swarm(this);
                // One trail butterfly per 1.2 m, clamped to 3–14; a 10 m blink gives 8.
                int nt = Mathf.Clamp(Mathf.RoundToInt(len / 1.2f), 3, 14);
                trail.Emit(at, nt, 0.8f, 0.2f, 0.4f, 0.4f, 0.8f, 0.5f, 2f, 0f);
                // Trail butterflies are emitted at the arrival point and then moved to evenly
                // spaced points (i+0.5)/n along the path, with 0.4 m of jitter.
                for (int i = 0; i < trail.s.Length; i++) if (trail.s[i]) trail.s[i].transform.position = Vector3.Lerp(from, at, (i + 0.5f) / trail.s.Length) + UnityEngine.Random.insideUnitSphere * 0.4f;
            }
            if (SkillFX.Ink) { ink = MakeSprite(SkillFX.Ink, 2.2f, new Color(1, 1, 1, 0.6f), 2); inkRoll = UnityEngine.Random.Range(-20f, 20f); }
            Update();
        }
        void Update()
        {
            age += Time.deltaTime;
            bool any = burst.Tick(age, Time.deltaTime);
            if (trail != null) any |= trail.Tick(age, Time.deltaTime);
            if (ink)
            {
                float t = Mathf.Clamp01(age / 0.35f);
                ink.transform.localScale = Vector3.one * Mathf.Lerp(1.4f, 2.6f, t);
                ink.color = new Color(1, 1, 1, 0.6f * (1f - t));
                Face(ink.transform, inkRoll);
                if (t >= 1f) { UnityEngine.Object.Destroy(ink.gameObject); ink = null; }
            }
            // The object is destroyed only after both swarms and the ink splash have ended.
            if (!any && !ink) UnityEngine.Object.Destroy(gameObject);
        }
    }
}
