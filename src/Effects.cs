/*
 * Builds the mod's tracer, hit and muzzle effects in code and loads sprites embedded in the
 * assembly. Init loads the sprites and a line material, then registers six effect prefabs: a white
 * and a black variant of each, set by the FXBase white flag. When the game spawns one, Start reads
 * the EffectData and builds child sprites or lines. Update animates them by age and destroys the
 * object when done. Sprites are turned each frame to face the scene camera.
 */
using RoR2;
using R2API;
using UnityEngine;

namespace SolemnLamentMod
{
    internal static class Effects
    {
        public static GameObject TracerWhite; public static GameObject TracerBlack;
        public static GameObject HitWhite; public static GameObject HitBlack;
        public static GameObject MuzzleWhite; public static GameObject MuzzleBlack;

        /// <summary>
        /// The selectors cross over: a white gun gets the black tracer, hit and muzzle, and a black
        /// gun gets the white ones.
        /// </summary>
        public static GameObject Tracer(bool whiteGun) => whiteGun ? TracerBlack : TracerWhite;
        public static GameObject Hit(bool whiteGun) => whiteGun ? HitBlack : HitWhite;
        public static GameObject Muzzle(bool whiteGun) => whiteGun ? MuzzleBlack : MuzzleWhite;

        internal static Sprite BurstWhite, BurstBlack, FlyWhite, FlyBlack;
        internal static Material LineMat;

        public static void Init()
        {
            BurstWhite = LoadSprite("burst_white_0");
            BurstBlack = LoadSprite("burst_black_0");
            FlyWhite = LoadSprite("bfly_white");
            FlyBlack = LoadSprite("bfly_black");

            // A plain vertex-color shader: the tracer is flat-color.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            // Without a shader, LineMat stays null. TracerFX retries the lookup when it spawns and
            // destroys itself if it still has no material.
            if (shader) LineMat = new Material(shader);
            SolemnLamentPlugin.Log.LogInfo("Effects line shader: " + (shader ? shader.name : "none"));

            TracerWhite = Make<TracerFX>("SL_TracerWhite", fx => fx.white = true);
            TracerBlack = Make<TracerFX>("SL_TracerBlack", fx => fx.white = false);
            HitWhite = Make<HitFX>("SL_HitWhite", fx => fx.white = true);
            HitBlack = Make<HitFX>("SL_HitBlack", fx => fx.white = false);
            MuzzleWhite = Make<MuzzleFX>("SL_MuzzleWhite", fx => fx.white = true, parent: true);
            MuzzleBlack = Make<MuzzleFX>("SL_MuzzleBlack", fx => fx.white = false, parent: true);
        }

        /// <summary>
        /// Builds a template with an EffectComponent, VFXAttributes and the FX component, and lets
        /// setup set its fields. R2API then clones the template into a prefab, the template is
        /// destroyed, and the clone is registered as an effect. With parent set, the effect spawns
        /// at the referenced transform and follows it, which keeps muzzle flashes on the barrel.
        /// </summary>
        internal static GameObject Make<T>(string name, System.Action<T> setup, bool parent = false) where T : FXBase
        {
            var go = new GameObject(name);
            var ec = go.AddComponent<EffectComponent>();
            ec.parentToReferencedTransform = parent;
            ec.positionAtReferencedTransform = parent;
            var attrs = go.AddComponent<VFXAttributes>();
            // With pooling off, each spawn is a new object whose age starts at zero.
            attrs.DoNotPool = true;
            attrs.vfxPriority = VFXAttributes.VFXPriority.Always;
            attrs.vfxIntensity = VFXAttributes.VFXIntensity.Low;
            setup(go.AddComponent<T>());
            var clone = PrefabAPI.InstantiateClone(go, name, false);
            Object.Destroy(go);
            ContentAddition.AddEffect(clone);
            return clone;
        }

        /// <summary>
        /// Reads a PNG embedded under the SolemnLament resource prefix. When the resource is
        /// absent, it logs a warning and returns null, so callers can fall back with ??.
        /// </summary>
        internal static Sprite LoadSprite(string name)
        {
            using var s = typeof(Effects).Assembly.GetManifestResourceStream("SolemnLament." + name + ".png");
            if (s == null)
            {
                SolemnLamentPlugin.Log.LogWarning("missing sprite " + name);
                return null;
            }
            var ms = new System.IO.MemoryStream();
            s.CopyTo(ms);
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            ImageConversion.LoadImage(tex, ms.ToArray());
            tex.wrapMode = TextureWrapMode.Clamp;
            // Pixels per unit equals the texture width, so at scale 1 every sprite is one world
            // unit wide, and MakeSprite's size is its width in units.
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), tex.width);
        }

        /// <summary>
        /// Prefers the first rig that has a scene camera, then falls back to Camera.main. A null
        /// result makes Face leave the rotation unchanged.
        /// </summary>
        internal static Camera Cam()
        {
            foreach (var rig in CameraRigController.readOnlyInstancesList)
                if (rig && rig.sceneCam) return rig.sceneCam;
            return Camera.main;
        }
    }

    public abstract class FXBase : MonoBehaviour
    {
        public bool white;
        protected float age;

        protected EffectData Data => GetComponent<EffectComponent>()?.effectData;

        /// <summary>
        /// Adds a child sprite at the effect's origin, with size as its uniform scale. Order sorts
        /// it against the tracer lines, which use 0 and 1.
        /// </summary>
        protected SpriteRenderer MakeSprite(Sprite s, float size, Color c, int order = 0)
        {
            var go = new GameObject("spr");
            go.transform.SetParent(transform, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = s;
            sr.color = c;
            sr.sortingOrder = order;
            go.transform.localScale = Vector3.one * size;
            return sr;
        }

        /// <summary>
        /// Points the forward axis along the line from the camera through the object, with the
        /// camera's up, then rolls by roll degrees, so a flat sprite faces the viewer.
        /// </summary>
        internal static void Face(Transform t, float roll)
        {
            var cam = Effects.Cam();
            if (!cam) return;
            t.rotation = Quaternion.LookRotation(t.position - cam.transform.position, cam.transform.up)
                         * Quaternion.Euler(0f, 0f, roll);
        }
    }

    // A thin line over a faint glow halo. No tracer bullet.
    public class TracerFX : FXBase
    {
        LineRenderer core, halo;
        Vector3 a, b;
        Transform muzzle;
        const float Travel = 0.05f;      // the line reaches its target almost instantly
        const float Life = 0.22f;        // then it fades in place

        // Butterfly flecks drifting off the line.
        SpriteRenderer[] flecks;
        Vector3[] fleckVel;
        float[] fleckRoll;

        void Start()
        {
            var d = Data;
            if (!Effects.LineMat)
            {
                var sh = Shader.Find("Sprites/Default");
                if (sh) Effects.LineMat = new Material(sh);
            }
            // Without EffectData there are no endpoints, so the effect removes itself at once.
            if (d == null || !Effects.LineMat) { Destroy(gameObject); return; }

            // origin is the hit point and start is the firing point. A resolved muzzle transform
            // overrides start and is followed every frame.
            b = d.origin;
            a = d.start;
            muzzle = d.ResolveChildLocatorTransformReference();
            if (muzzle) a = muzzle.position;

            var coreCol = white ? new Color(1f, 1f, 1f, 1f) : new Color(0.03f, 0.03f, 0.04f, 1f);
            var haloCol = white ? new Color(1f, 1f, 1f, 0.22f) : new Color(0.85f, 0.85f, 0.9f, 0.28f);

            halo = Line(haloCol, 0.16f, 0);
            core = Line(coreCol, 0.055f, 1);

            var fly = white ? Effects.FlyWhite : Effects.FlyBlack;
            const int FleckCount = 2;
            // No flecks are made when the butterfly sprite failed to load.
            flecks = new SpriteRenderer[fly ? FleckCount : 0];
            fleckVel = new Vector3[flecks.Length];
            fleckRoll = new float[flecks.Length];
            for (int i = 0; i < flecks.Length; i++)
            {
                flecks[i] = MakeSprite(fly, Random.Range(0.14f, 0.22f), Color.white, 2);
                // Each fleck starts 25% to 85% of the way along the shot and drifts mostly upward.
                flecks[i].transform.position = Vector3.Lerp(a, b, Random.Range(0.25f, 0.85f));
                fleckVel[i] = Random.onUnitSphere * 0.6f + Vector3.up * 0.8f;
                fleckRoll[i] = Random.Range(-40f, 40f);
            }

            // Calling Update here sets positions and colors before the first render.
            Update();
        }

        LineRenderer Line(Color col, float width, int order)
        {
            var go = new GameObject("line");
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = Effects.LineMat;
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.numCapVertices = 2;
            lr.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.35f), new Keyframe(0.15f, 1f), new Keyframe(1f, 0.6f));
            lr.widthMultiplier = width;
            lr.startColor = lr.endColor = col;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.sortingOrder = order;
            return lr;
        }

        void Update()
        {
            if (!core) return;
            age += Time.deltaTime;
            if (muzzle) a = muzzle.position;

            // The stroke appears at the muzzle and lengthens out to the target, then fades where it sits.
            float travel = Mathf.Clamp01(age / Travel);
            // With Travel 0.05 s and Life 0.22 s, at age 0.03 the line reaches 60% of the way and
            // fade is 0. At 0.135 it is full length and fade is 0.5, so its tail has moved 15%
            // toward the target and alpha is scaled by 1 − 0.25 = 0.75.
            float fade = Mathf.Clamp01((age - Travel) / (Life - Travel));
            Vector3 start = Vector3.Lerp(a, b, fade * 0.3f);
            Vector3 end = Vector3.Lerp(a, b, travel);

            float inv = 1f - fade * fade;
            foreach (var lr in new[] { core, halo })
            {
                lr.SetPosition(0, start);
                lr.SetPosition(1, end);
                var c = lr.startColor;
                // Alpha is rebuilt from each line's base value, not from its current color, so the
                // fade does not compound from frame to frame.
                c.a = ((lr == core) ? 1f : (white ? 0.22f : 0.28f)) * inv;
                lr.startColor = lr.endColor = c;
            }

            for (int i = 0; i < flecks.Length; i++)
            {
                if (!flecks[i]) continue;
                flecks[i].transform.position += fleckVel[i] * Time.deltaTime;
                Face(flecks[i].transform, fleckRoll[i]);
                // Width pulses like flapping wings
                flecks[i].transform.localScale = new Vector3(
                    flecks[i].transform.localScale.y * (0.35f + 0.65f * Mathf.Abs(Mathf.Sin(age * 22f + i))),
                    flecks[i].transform.localScale.y, 1f);
                flecks[i].color = new Color(1f, 1f, 1f, 1f - Mathf.Clamp01(age / 0.5f));
            }

            // The object lives for the longer of the line's life and the 0.5 s fleck fade, so
            // flecks are not cut off.
            if (age > Mathf.Max(Life, 0.5f)) Destroy(gameObject);
        }
    }

    // A burst where the bullet lands, sometimes followed by a drifting butterfly that wobbles as it moves.
    public class HitFX : FXBase
    {
        SpriteRenderer burst;
        SpriteRenderer fly;
        float roll, flyRoll;
        Vector3 drift;
        const float BurstLife = 0.22f;
        const float FlyLife = 0.7f;

        void Start()
        {
            var d = Data;
            if (d != null) transform.position = d.origin;
            roll = Random.Range(0f, 360f);
            burst = MakeSprite(white ? Effects.BurstWhite : Effects.BurstBlack, 1.1f, Color.white, 3);
            // About 60% of hits also spawn a butterfly.
            if (Random.value < 0.6f)
            {
                fly = MakeSprite(white ? Effects.FlyWhite : Effects.FlyBlack, 0.38f, Color.white, 4);
                drift = new Vector3(Random.Range(-0.4f, 0.4f), 1.1f, Random.Range(-0.4f, 0.4f));
                flyRoll = Random.Range(-25f, 25f);
            }
            Update();
        }

        void Update()
        {
            age += Time.deltaTime;
            if (burst)
            {
                float t = Mathf.Clamp01(age / BurstLife);
                // Scale eases out from 0.55 to 1.15 over 0.22 s while alpha falls as 1 − t². At t
                // = 0.5, scale is 0.55 + 0.6 × 0.75 = 1.0 and alpha is 0.75.
                burst.transform.localScale = Vector3.one * Mathf.Lerp(0.55f, 1.15f, 1f - (1f - t) * (1f - t));
                burst.color = new Color(1f, 1f, 1f, 1f - (t * t));
                Face(burst.transform, roll);
                // Only the burst child goes here. The object lives on for the butterfly until
                // FlyLife.
                if (t >= 1f) { Destroy(burst.gameObject); burst = null; }
            }
            if (fly)
            {
                float t = Mathf.Clamp01(age / FlyLife);
                fly.transform.position += drift * Time.deltaTime * (1f - t * 0.6f);
                Face(fly.transform, flyRoll + Mathf.Sin(age * 9f) * 12f);   // wobble
                float squash = 0.3f + 0.7f * Mathf.Abs(Mathf.Sin(age * 20f));
                fly.transform.localScale = new Vector3(0.38f * squash, 0.38f, 1f);
                // The butterfly stays opaque for the first 60% of its 0.7 s, then fades linearly,
                // so at t = 0.8 alpha is 0.5.
                fly.color = new Color(1f, 1f, 1f, t < 0.6f ? 1f : 1f - (t - 0.6f) / 0.4f);
            }
            if (age > FlyLife) Destroy(gameObject);
        }
    }

    // Short flash at the end of the barrel.
    public class MuzzleFX : FXBase
    {
        SpriteRenderer s;
        float roll;

        void Start()
        {
            roll = Random.Range(0f, 360f);
            // Update, called right after, replaces this 0.55 size on the same frame.
            s = MakeSprite(white ? Effects.BurstWhite : Effects.BurstBlack, 0.55f, Color.white, 3);
            Update();
        }

        void Update()
        {
            age += Time.deltaTime;
            // The flash lasts 0.1 s. It grows from 0.45 to 0.7 scale while alpha falls as 1 − t²,
            // and then the object is destroyed.
            float t = Mathf.Clamp01(age / 0.1f);
            if (s)
            {
                s.color = new Color(1f, 1f, 1f, 1f - (t * t));
                s.transform.localScale = Vector3.one * Mathf.Lerp(0.45f, 0.7f, t);
                Face(s.transform, roll);
            }
            if (t >= 1f) Destroy(gameObject);
        }
    }
}
