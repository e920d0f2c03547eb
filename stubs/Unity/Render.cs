/*
 * Stand-in for Unity's rendering, animation, physics and asset surface (UnityEngine): renderers,
 * materials and shaders, textures read from PNG headers, sprites, a perspective camera, Animator
 * parameters, box colliders with ray casts, layer masks and text asset bundles. Nothing is drawn;
 * what would be drawn is kept in fields so that it can be read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// Format and mipChain are ignored and no pixels are stored; Unity allocates the pixel
        /// data.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes the PNG's size from its IHDR header; anything that is not a PNG is refused.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Reads only the PNG header's width and height and refuses JPEG, while Unity decodes
            // PNG and JPEG pixels into the texture.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(Signature)
                || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// rect, pivot and pixelsPerUnit are ignored here; Unity keeps them on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, name = texture.name };
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> builtIn = new Dictionary<string, Shader>();
        internal readonly HashSet<string> properties;

        internal Shader(string name, params string[] properties) { this.name = name; this.properties = new HashSet<string>(properties); }

        public static Shader Find(string name)
        {
            // Knows only these three shader names, each with just _MainTex and _Color, where Unity
            // finds any shader in the build.
            if (!builtIn.Any()) foreach (var n in new[] { "Sprites/Default", "UI/Default", "Standard" }) builtIn[n] = new Shader(n, "_MainTex", "_Color");
            return builtIn.TryGetValue(name, out var s) ? s : null;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }

        /// <summary>
        /// Also true for any name set on this material, while Unity's HasProperty answers from the
        /// shader alone.
        /// </summary>
        public bool HasProperty(string name) => values.ContainsKey(name) || (shader && shader.properties.Contains(name));
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Renderer : Component
    {
        bool isEnabled = true;
        public bool enabled { get => isEnabled; set => isEnabled = value; }
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public int sortingOrder { get; set; }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace { get; set; }
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public int numCapVertices { get; set; }
        public AnimationCurve widthCurve { get; set; }
        public float widthMultiplier { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    /// <summary>A perspective camera: vertical field of view in degrees, the screen's aspect.</summary>
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float aspect => (float)Screen.width / Screen.height;
        /// <summary>
        /// Any active, enabled camera qualifies here; Unity's Camera.main needs the MainCamera tag.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled);

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * local.z;
            if (Mathf.Abs(h) < 1e-6f) h = 1e-6f;
            return new Vector3(0.5f + local.x / (h * aspect) * 0.5f, 0.5f + local.y / h * 0.5f, local.z);
        }
    }

    public class RuntimeAnimatorController : Object { }

    public class AnimatorControllerParameter
    {
        public string name;
    }

    /// <summary>Keeps its controller's parameters by hash; playing animations shows nothing.</summary>
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        [NonSerialized] readonly Dictionary<int, float> values = new Dictionary<int, float>();

        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return h;
            }
        }

        public bool GetBool(int id) => GetFloat(id) != 0f;
        public float GetFloat(int id) => values.TryGetValue(id, out var v) ? v : 0f;
        /// <summary>
        /// Stores a value under any name, listed in parameters or not, while Unity warns and keeps
        /// nothing for a parameter the controller lacks.
        /// </summary>
        public void SetBool(string name, bool value) => values[StringToHash(name)] = value ? 1f : 0f;
        public void SetFloat(string name, float value) => values[StringToHash(name)] = value;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
    }

    /// <summary>An axis-aligned box around the object's position, scaled by its scale.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero, size = Vector3.one;

        internal bool Cast(Ray ray, float max, out float distance)
        {
            // The box ignores the object's rotation, while Unity's BoxCollider turns with it.
            Vector3 c = transform.position + center, half = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            float near = 0f, far = max;
            distance = 0f;
            for (int i = 0; i < 3; i++)
            {
                float o = Axis(ray.origin, i), d = Axis(ray.direction, i), lo = Axis(c, i) - Mathf.Abs(Axis(half, i)), hi = Axis(c, i) + Mathf.Abs(Axis(half, i));
                if (Mathf.Abs(d) < 1e-8f) { if (o < lo || o > hi) return false; continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                near = Mathf.Max(near, Mathf.Min(t1, t2));
                far = Mathf.Min(far, Mathf.Max(t1, t2));
                if (near > far) return false;
            }
            distance = near;
            return true;
        }

        static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        /// <summary>The nearest box on the mask's layers that the ray meets within maxDistance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            hitInfo = default;
            var ray = new Ray(origin, direction);
            bool any = false;
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (box.isTrigger && triggers == QueryTriggerInteraction.Ignore) || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                // A ray that starts inside a box hits it at distance 0 here, while Unity's Raycast
                // does not report a collider containing the origin; only BoxColliders are tested,
                // and the hit holds only point and distance.
                if (box.Cast(ray, maxDistance, out float d) && (!any || d < hitInfo.distance))
                {
                    any = true;
                    hitInfo = new RaycastHit { distance = d, point = ray.GetPoint(d) };
                }
            }
            return any;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction triggers) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, triggers);
    }

    /// <summary>
    /// The stand-in engine's bundle: a text file, one object a line: its path from the prefab's
    /// root, then its components (Animator, MeshRenderer or SkinnedMeshRenderer with mat=NAME and
    /// the material's texture properties as _Prop=TEXTURE). Lines starting with # are notes.
    /// </summary>
    public class AssetBundle : Object
    {
        readonly List<string[]> lines = new List<string[]>();
        readonly Dictionary<string, GameObject> built = new Dictionary<string, GameObject>();
        readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        static readonly string[] Kinds = { "Animator", "MeshRenderer", "SkinnedMeshRenderer" };

        public static AssetBundle LoadFromFile(string path)
        {
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words[0].Any(char.IsControl) || words.Skip(1).Any(w => !Kinds.Contains(w) && !w.Contains("="))) return null;
                bundle.lines.Add(words);
            }
            return bundle.lines.Count > 0 ? bundle : null;
        }

        /// <summary>
        /// Gives the first path segment of each line, where Unity lists full lowercase asset paths
        /// with extensions.
        /// </summary>
        public string[] GetAllAssetNames() => lines.Select(l => l[0].Split('/')[0]).Distinct().ToArray();

        public T LoadAsset<T>(string name) where T : Object
        {
            // Only GameObjects load here; Unity's LoadAsset loads any asset type by name.
            if (typeof(T) != typeof(GameObject) || !GetAllAssetNames().Contains(name)) return null;
            if (!built.TryGetValue(name, out var root)) built[name] = root = Build(name);
            return root as T;
        }

        GameObject Build(string name)
        {
            var root = GameObject.Prefab(name);
            foreach (var words in lines.Where(l => l[0].Split('/')[0] == name))
            {
                var t = root.transform;
                foreach (var part in words[0].Split('/').Skip(1))
                {
                    var next = t.children.FirstOrDefault(c => c.name == part);
                    if (next == null) { next = new GameObject(part).transform; next.SetParent(t, false); }
                    t = next;
                }
                var go = t.gameObject;
                var props = words.Where(w => w.Contains("=")).Select(w => w.Split('=')).ToDictionary(p => p[0], p => p[1]);
                foreach (var kind in words.Skip(1).Where(Kinds.Contains))
                {
                    if (kind == "Animator") { go.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { name = name }; continue; }
                    var r = (Renderer)go.AddComponent(kind == "MeshRenderer" ? typeof(MeshRenderer) : typeof(SkinnedMeshRenderer));
                    if (props.TryGetValue("mat", out var mat)) r.sharedMaterial = SharedMaterial(mat, props);
                }
            }
            return root;
        }

        Material SharedMaterial(string name, Dictionary<string, string> props)
        {
            if (materials.TryGetValue(name, out var m)) return m;
            m = materials[name] = new Material(Shader.Find("Standard")) { name = name };
            foreach (var p in props.Where(p => p.Key.StartsWith("_")))
                m.SetTexture(p.Key, new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = p.Value });
            return m;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
