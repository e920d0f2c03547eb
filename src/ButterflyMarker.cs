/*
 * Keeps up to ten butterfly sprites orbiting above a character body: white ones for its Living
 * stacks and black ones for its Departed stacks. The sprites are created under one child object
 * the first time either buff is present, hidden as a group when both counts are zero, and laid out
 * each frame evenly on one shared ring sized from the body's radius.
 */
using RoR2;
using UnityEngine;

namespace SolemnLamentMod
{
    // Living/Departed 버프 수에 따라 대상 위를 도는 흰/검은 나비 표식 (각 최대 5마리, 버프 2개당 1마리)
    public class ButterflyMarker : MonoBehaviour
    {
        CharacterBody body;
        float t, phase;
        Transform root;
        readonly SpriteRenderer[] w = new SpriteRenderer[5], b = new SpriteRenderer[5];
        void Awake() { body = GetComponent<CharacterBody>(); phase = UnityEngine.Random.Range(0f, 6.28f); }
        void LateUpdate()
        {
            // Does nothing until the Living buff definition exists.
            if (!body || !Buffs.Living) return;
            int nw = body.GetBuffCount(Buffs.Living), nb = body.GetBuffCount(Buffs.Departed);
            if (nw + nb <= 0) { if (root && root.gameObject.activeSelf) root.gameObject.SetActive(false); return; }
            if (!root)
            {
                root = new GameObject("SL_Marker").transform; root.SetParent(transform, false);
                for (int i = 0; i < 5; i++) { w[i] = Make(Effects.FlyWhite); b[i] = Make(Effects.FlyBlack); }
            }
            if (!root.gameObject.activeSelf) root.gameObject.SetActive(true);
            t += Time.deltaTime;
            // Rounds up: 1 or 2 stacks show one butterfly, 3 show two, and 9 or more show five.
            int lw = Mathf.Min(5, (nw + 1) / 2), lb = Mathf.Min(5, (nb + 1) / 2);
            int total = lw + lb;
            // 몸 반경에 맞춰 궤도 반지름·나비 크기·높이 결정
            float r = Mathf.Clamp(body.radius, 0.5f, 5f);
            // For radius 1 this gives a 1.3 m ring, size 0.37, and a centre 1.5 m above the core.
            float ring = r * 0.9f + 0.4f;
            float size = Mathf.Clamp(0.25f + r * 0.12f, 0.3f, 0.9f);
            Vector3 c = body.corePosition + Vector3.up * (r + 0.5f);
            // k counts the visible white butterflies and then the black ones, so both colours
            // share one ring, spaced 2π/total apart.
            int k = 0;
            for (int i = 0; i < 5; i++) { Place(w[i], i < lw, k, total, c, ring, size); if (i < lw) k++; }
            for (int i = 0; i < 5; i++) { Place(b[i], i < lb, k, total, c, ring, size); if (i < lb) k++; }
        }

        SpriteRenderer Make(Sprite s)
        {
            var go = new GameObject("bf"); go.transform.SetParent(root, false);
            var sr = go.AddComponent<SpriteRenderer>(); sr.sprite = s; sr.sortingOrder = 6;
            return sr;
        }

        void Place(SpriteRenderer sr, bool on, int k, int total, Vector3 c, float ring, float size)
        {
            if (!sr) return;
            if (sr.enabled != on) sr.enabled = on;
            if (!on) return;
            // The random phase from Awake offsets each body's ring, and the ring turns at 0.6
            // rad/s.
            float a = phase + t * 0.6f + k * 6.2832f / Mathf.Max(1, total);
            float y = Mathf.Sin(t * 2.2f + k) * 0.12f;
            sr.transform.position = c + new Vector3(Mathf.Cos(a) * ring, y, Mathf.Sin(a) * ring);
            FXBase.Face(sr.transform, Mathf.Sin(t * 1.7f + k) * 15f);
            float f = 0.35f + 0.65f * Mathf.Abs(Mathf.Sin(t * 5f + k * 1.3f));
            sr.transform.localScale = new Vector3(size * f, size, 1);
        }
    }
}
