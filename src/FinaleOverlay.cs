/*
 * Draws the ultimate's finale as pooled ink stamps on a screen-space canvas, over a global
 * post-process volume that drains the color. Show loads the embedded PNG sprites once, then builds
 * the canvas, a fixed pool of stamps and the volume, and returns the component. The caller then
 * calls Pulse once per shot and Hide at the end. Pulse claims an idle stamp, or else the oldest,
 * and rerolls its layout through Randomize and PickSpot. Update ages and fades the stamps, fades
 * the canvas and volume weight together through one shared value, and destroys everything once a
 * hide has finished.
 */
using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.PostProcessing;

namespace SolemnLamentMod
{
    // Ult finale overlay: short-lived black or white ink stamps on a screen-space canvas,
    // over a global post-process volume that drains the world of color. SetProgress is
    // kept as a no-op entry point.
    public class FinaleOverlay : MonoBehaviour
    {
        public const float Life = 0.43f;      // seconds a stamp stays on screen
        public const float EndAlpha = 0.2f;   // alpha a stamp fades to by the end of its life
        public const float HoleAlpha = 1f;    // freshly stamped colors are fully opaque

        // ---- Art: burst holes and fly sprites embedded as PNG resources, in black and white.
        const int BurstVariants = 4;
        /// <summary>
        /// Build creates exactly this many stamps and Pulse never adds more. With a 0.43 s life and
        /// at least 0.15 s between pulses, at most three stamps are alive at once (0.43 / 0.15 ≈
        /// 2.9).
        /// </summary>
        const int Pool = 8;                          // stamps reused once idle, else the oldest
        const int MaxCluster = 0;
        const int MaxInk = 26;   // small ink flies scattered mostly near the screen border
        static Sprite[] holeWhite, holeBlack;
        static Sprite flyWhite, flyBlack, flyInk;
        /// <summary>
        /// Set true only when the three fly sprites and variant 0 of both bursts load. While it
        /// stays false, each Show loads again and every Pulse returns false.
        /// </summary>
        static bool loaded;

        RectTransform rect;
        CanvasGroup group;
        PostProcessVolume volume;

        class Stamp
        {
            public RectTransform root;
            public CanvasGroup group;
            public Image hole;                       // the one burst of the shot's color
            public Image[] cluster, ink;          // color flies around the hole; small ink flies
            public Vector2 at;                    // hole center
            /// <summary>
            /// Pulse sets this to 0, Update advances it by unscaled delta time, and Update puts it
            /// back to -1 once it reaches Life.
            /// </summary>
            public float age = -1f;               // <0 idle
        }
        readonly List<Stamp> stamps = new List<Stamp>();
        /// <summary>
        /// Randomize keeps only the last four holes. PickSpot keeps each new hole at least 0.3
        /// screen heights from all of them.
        /// </summary>
        readonly List<Vector2> recent = new List<Vector2>();  // holes on screen; spread new ones
        /// <summary>
        /// fade runs from 0 to 1 and drives both the canvas alpha and the volume weight. A
        /// lastPulse of -1 means no pulse yet, so the first Pulse always passes the throttle.
        /// </summary>
        float fade, lastPulse = -1f;
        bool hiding;
        public const float MinPulseInterval = 0.15f;

        public static FinaleOverlay Show()
        {
            LoadSprites();
            var go = new GameObject("SolemnLamentFinaleOverlay");
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = -50;        // backdrop and always behind the damage nums
            var scaler = go.AddComponent<CanvasScaler>();
            // With matchWidthOrHeight at 1 the canvas is always 1080 units tall whatever the
            // resolution, and its width follows the aspect ratio: 1920 at 16:9, 2520 at 21:9.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;

            var o = go.AddComponent<FinaleOverlay>();
            o.rect = (RectTransform)go.transform;
            o.group = go.AddComponent<CanvasGroup>();
            o.group.blocksRaycasts = false;
            o.group.interactable = false;
            // The overlay starts invisible, and Update fades it in at 4 per second, so it is fully
            // shown after 0.25 s.
            o.group.alpha = 0f;
            // Build has to run before any Pulse, because with an empty stamp list Pulse always
            // returns false.
            o.Build();
            o.MakeVolume();
            return o;
        }

        // Fades the overlay out, then destroys it.
        public void Hide() { hiding = true; }

        public void SetProgress(float t) { }

        // One stamp of the shot's black or white. Returns false when the art is missing,
        // there is no pool, or the last pulse was too recent; a busy pool recycles a stamp.
        public bool Pulse(bool white)
        {
            if (!loaded || stamps.Count == 0) return false;
            // The throttle uses unscaled time, so a paused or slowed game neither blocks pulses
            // nor lets them pile up.
            if (lastPulse >= 0f
                && Time.unscaledTime - lastPulse < MinPulseInterval) return false;
            lastPulse = Time.unscaledTime;
            Stamp slot = null;
            foreach (var s in stamps) if (s.age < 0f) { slot = s; break; }
            if (slot == null)
            {
                // All busy: reuse the oldest.
                slot = stamps[0];
                // Here every stamp is busy, so every age is 0 or more and the largest age is the
                // oldest stamp.
                foreach (var s in stamps) if (s.age > slot.age) slot = s;
            }
            Randomize(slot, white);
            slot.age = 0f;
            slot.group.alpha = 1f;
            slot.root.gameObject.SetActive(true);
            slot.root.SetAsLastSibling();      // youngest stamp on top
            return true;
        }

        // --------------------------------------------------------- construction

        static void LoadSprites()
        {
            // The sprites are static and shared by every overlay, so a successful load is done
            // only once per process.
            if (loaded) return;
            holeWhite = new Sprite[BurstVariants];
            holeBlack = new Sprite[BurstVariants];
            for (var v = 0; v < BurstVariants; v++)
            {
                holeWhite[v] = Load("burst_white_" + v);
                holeBlack[v] = Load("burst_black_" + v);
            }
            flyWhite = Load("bfly_white");
            flyBlack = Load("bfly_black");
            flyInk = Load("bfly_ink");
            // Only variant 0 of each burst is checked, so the remaining variants can still be null
            // when this is true.
            loaded = flyWhite != null && flyBlack != null && flyInk != null
                && holeWhite[0] != null && holeBlack[0] != null;
            if (!loaded) SolemnLamentPlugin.Log?.LogWarning("Finale overlay textures missing");
        }

        static Sprite Load(string name)
        {
            // Resources are looked up as "SolemnLament.<name>.png" in this assembly. A missing
            // resource or undecodable data gives null.
            using (var s = typeof(FinaleOverlay).Assembly
                       .GetManifestResourceStream("SolemnLament." + name + ".png"))
            {
                if (s == null) return null;
                var ms = new MemoryStream();
                s.CopyTo(ms);
                // The 2x2 size is only a placeholder. LoadImage replaces both the size and the
                // pixels, and the true flag requests a mip chain.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (!tex.LoadImage(ms.ToArray())) return null;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                // A centered pivot makes the rotation and the mirroring in Place turn about the
                // sprite's center.
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f));
            }
        }

        void Build()
        {
            for (var i = 0; i < Pool; i++)
            {
                var s = new Stamp();
                var go = new GameObject("stamp" + i,
                    typeof(RectTransform), typeof(CanvasGroup));
                go.transform.SetParent(transform, false);
                s.root = (RectTransform)go.transform;
                // The root stretches over the whole canvas, so its rect equals the canvas size in
                // reference units. Randomize reads that same size to position children.
                s.root.anchorMin = Vector2.zero;
                s.root.anchorMax = Vector2.one;
                s.root.offsetMin = s.root.offsetMax = Vector2.zero;
                s.group = go.GetComponent<CanvasGroup>();
                s.group.blocksRaycasts = false;
                s.group.interactable = false;
                // The ink flies are added before the hole so they render beneath it.
                s.ink = new Image[MaxInk];
                for (var k = 0; k < MaxInk; k++)
                    s.ink[k] = MakeImage(s.root, "ink" + k);
                s.hole = MakeImage(s.root, "hole");
                s.cluster = new Image[MaxCluster];
                for (var k = 0; k < MaxCluster; k++)
                    s.cluster[k] = MakeImage(s.root, "fly" + k);
                // Stamps start inactive. Pulse activates one and Update deactivates it when its
                // life ends.
                go.SetActive(false);
                stamps.Add(s);
            }
        }

        static Image MakeImage(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.raycastTarget = false;
            img.preserveAspect = true;
            // Anchored to the bottom-left corner, so Place works in root pixel space.
            var tr = (RectTransform)go.transform;
            // With both anchors at the parent's bottom-left corner, anchoredPosition measures from
            // that corner in canvas units. This matches the p * size.x and q * size.y positions
            // Randomize computes.
            tr.anchorMin = tr.anchorMax = Vector2.zero;
            return img;
        }

        // Positions, sizes, rotates and optionally mirrors an image, then shows it.
        static void Place(Image img, Vector2 pos, float size, float rot, bool flip)
        {
            var tr = img.rectTransform;
            tr.anchoredPosition = pos;
            // The box is square, and preserveAspect fits the sprite inside it without stretching.
            tr.sizeDelta = new Vector2(size, size);
            tr.localRotation = Quaternion.Euler(0f, 0f, rot);
            // A negative x scale mirrors the sprite horizontally around its centered pivot.
            tr.localScale = new Vector3(flip ? -1f : 1f, 1f, 1f);
            img.gameObject.SetActive(true);
        }

        // Bursts never sit side by side: a spot near the screen center or too close to
        // one of the recent holes is rejected and rerolled.
        Vector2 PickSpot(Vector2 size)
        {
            // The aspect ratio makes the center test round on screen rather than in uv space.
            // Clamping the height to at least 1 avoids dividing by zero on a collapsed rect.
            var aspect = size.x / Mathf.Max(size.y, 1f);
            Vector2 last = new Vector2(size.x * 0.78f, size.y * 0.12f);
            for (var tries = 0; tries < 32; tries++)
            {
                // The margins keep a hole center at least 10% from the sides and 12% from the top
                // and bottom.
                var uv = new Vector2(Random.Range(0.1f, 0.9f), Random.Range(0.12f, 0.88f));
                last = new Vector2(uv.x * size.x, uv.y * size.y);
                // Example at 16:9 (aspect 1.778): uv (0.6, 0.5) gives (0.178, 0), which is shorter
                // than 0.34, so the spot is rerolled. uv (0.8, 0.5) gives 0.53 and is kept.
                if (new Vector2((uv.x - 0.5f) * aspect, uv.y - 0.5f).magnitude < 0.34f) continue;
                var clash = false;
                foreach (var r in recent)
                {
                    // Both axes are divided by the height, so the 0.3 limit is 0.3 screen heights,
                    // about 324 units on the 1080-tall canvas.
                    if (new Vector2(
                            (last.x - r.x) / size.y,
                            (last.y - r.y) / size.y).magnitude < 0.3f)
                    { clash = true; break; }
                }
                if (!clash) return last;
            }
            // After 32 rejected rolls the last roll is used anyway, so a spot is always returned.
            return last;
        }

        // One stamp: a random shower of ink flies, mostly near the border, and one fully
        // opaque burst hole of the shot's color.
        void Randomize(Stamp s, bool white)
        {
            var size = rect.rect.size;
            // The canvas height is used as the unit for every size below.
            var unit = size.y;
            // The integer overload excludes its maximum, so 15 to 26 flies are shown, and 26 fills
            // all MaxInk slots.
            var target = Random.Range(15, 27);
            for (var k = 0; k < MaxInk; k++)
            {
                Image img = s.ink[k];
                if (k >= target)
                {
                    img.gameObject.SetActive(false);
                    continue;
                }
                Vector2 pos;
                float p, q;
                // Rejection sampling on the distance to the nearest edge. Example: p 0.2, q 0.5 is
                // 0.2 from an edge and is kept when a roll times 0.35 reaches 0.2, about 43% of
                // the time. A point more than 0.35 from every edge is never kept.
                do  // keep to the border band; the middle reserves for the big inkblot
                {
                    p = Random.value;
                    q = Random.value;
                } while (Mathf.Min(Mathf.Min(p, 1f - p), Mathf.Min(q, 1f - q))
                         > Random.value * 0.35f);
                img.sprite = flyInk;
                // The white tint keeps the sprite's own colors, and only the alpha varies, from
                // 0.5 to 0.9.
                img.color = new Color(1f, 1f, 1f, Random.Range(0.5f, 0.9f));
                pos = new Vector2(p * size.x, q * size.y);
                Place(img, pos, unit * Random.Range(0.05f, 0.11f),
                    Random.Range(0f, 360f), Random.value < 0.5f);
            }

            // The hole: 50-65% of the screen height, placed away from the center and the
            // last few holes.
            Vector2 at = PickSpot(size);
            s.at = at;
            recent.Add(at);
            // Dropping the oldest entry keeps the list at four, so a new hole is only pushed away
            // from the last four holes.
            if (recent.Count > 4) recent.RemoveAt(0);
            // The hole is 540 to 702 units wide on the 1080-tall canvas.
            var holeSize = unit * Random.Range(0.5f, 0.65f);
            // The integer overload picks a variant from 0 to 3. A white shot uses the white bursts
            // and a black shot the black ones.
            s.hole.sprite = (white ? holeWhite : holeBlack)[Random.Range(0, BurstVariants)];
            s.hole.color = new Color(1f, 1f, 1f, HoleAlpha);
            Place(s.hole, at, holeSize, Random.Range(0f, 360f), Random.value < 0.5f);

            // Color flies ringed around the hole.
            var count = Random.Range(2, MaxCluster + 1);
            for (var k = 0; k < MaxCluster; k++)
            {
                Image img = s.cluster[k];
                if (k >= count) { img.gameObject.SetActive(false); continue; }
                var ring = Random.Range(0f, Mathf.PI * 2f);
                var dist = holeSize * Random.Range(0.25f, 0.6f);
                img.sprite = white ? flyWhite : flyBlack;
                img.color = Color.white;
                Place(img,
                    at + new Vector2(Mathf.Cos(ring), Mathf.Sin(ring)) * dist,
                    unit * Random.Range(0.14f, 0.22f), Random.Range(-50f, 50f),
                    Random.value < 0.5f);
            }
        }

        void MakeVolume()
        {
            try
            {
                var go = new GameObject("SolemnLamentFinalePP");
                go.transform.SetParent(transform, false);
                // The volume sits on the game's post-process layer, so cameras whose post-process
                // layer mask covers it blend it in.
                go.layer = LayerIndex.postProcess.intVal;
                volume = go.AddComponent<PostProcessVolume>();
                volume.isGlobal = true;
                // The high priority lets this desaturation win where other global volumes set the
                // same color grading values.
                volume.priority = 200f;
                // The weight starts at 0 so the color drains in step with the canvas fade-in
                // driven by Update.
                volume.weight = 0f;
                var profile = ScriptableObject.CreateInstance<PostProcessProfile>();
                var grading = profile.AddSettings<ColorGrading>();
                grading.enabled.Override(true);
                grading.saturation.Override(-100f);   // full desaturation
                grading.contrast.Override(30f);
                grading.postExposure.Override(-0.35f);
                volume.sharedProfile = profile;
            }
            catch (System.Exception e)
            {
                SolemnLamentPlugin.Log?.LogWarning("Finale post-process failed: " + e.Message);
            }
        }

        void Update()
        {
            var dt = Time.unscaledDeltaTime;
            // The fade moves 4 units per second toward its target, so both showing and hiding take
            // 0.25 s.
            fade = Mathf.MoveTowards(fade, hiding ? 0f : 1f, dt * 4f);
            if (group) group.alpha = fade;
            if (volume) volume.weight = fade;
            // The return keeps the loop below from touching stamps on an object that is being
            // destroyed.
            if (hiding && fade <= 0f) { Destroy(gameObject); return; }

            for (var i = 0; i < stamps.Count; i++)
            {
                var s = stamps[i];
                if (s.age < 0f) continue;
                s.age += dt;
                if (s.age >= Life)
                {
                    s.age = -1f;
                    s.root.gameObject.SetActive(false);  // recycled for the next pulse
                }
                else
                {
                    // Each stamp fades from opaque to EndAlpha over its life.
                    s.group.alpha = Mathf.Lerp(1f, EndAlpha, s.age / Life);
                }
            }
        }

        void OnDestroy()
        {
            // The profile was made with CreateInstance and is not destroyed along with the
            // GameObject, so it is destroyed here explicitly.
            if (volume && volume.sharedProfile) Destroy(volume.sharedProfile);
        }
    }
}
