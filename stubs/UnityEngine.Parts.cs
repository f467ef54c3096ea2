// Stand-in for UnityEngine's rendering, audio, animation, particle and physics parts: they hold
// what is set on them and do nothing else (no renderer, no sound card, no physics engine). Audio
// clips and textures keep their samples and pixels; ray and line casts hit nothing.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Find always returns a new shader with the requested name in this stub, unlike Unity, which
    /// returns null when no shader of that name exists.
    /// </summary>
    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new();
        private readonly HashSet<string> _keywords = new();
        public Shader shader;
        public int renderQueue = 2000;
        public Material(Shader s) { shader = s; name = s?.name ?? ""; StandIn.Frames.Assets.Add(this); }
        /// <summary>
        /// The copy takes only the shader, the name and the set properties, so enabled keywords and
        /// renderQueue are lost. Unity's copy constructor also carries over keywords and the render
        /// queue.
        /// </summary>
        public Material(Material m) { shader = m.shader; name = m.name; foreach (var kv in m._props) _props[kv.Key] = kv.Value; StandIn.Frames.Assets.Add(this); }
        /// <summary>The stand-in's materials carry every property a lit shader has.</summary>
        public bool HasProperty(string n) => true;
        public void SetColor(string n, Color c) => _props[n] = c;
        public Color GetColor(string n) => _props.TryGetValue(n, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string n, float f) => _props[n] = f;
        public float GetFloat(string n) => _props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetTexture(string n, Texture t) => _props[n] = t;
        public Texture GetTexture(string n) => _props.TryGetValue(n, out var v) ? v as Texture : null;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = Array.Empty<Vector3>();
        public Vector3[] normals = Array.Empty<Vector3>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public int[] triangles = Array.Empty<int>();
        public Bounds bounds;
        public BoneWeight[] boneWeights = Array.Empty<BoneWeight>();
        public Matrix4x4[] bindposes = Array.Empty<Matrix4x4>();
        public IndexFormat indexFormat;
        public bool isReadable = true;
        /// <summary>
        /// Any mesh here has exactly one submesh, and assigned counts are dropped. GetTriangles
        /// therefore returns every triangle whatever submesh is asked for, while Unity keeps
        /// separate submeshes.
        /// </summary>
        public int subMeshCount { get => 1; set { } }
        public int[] GetTriangles(int submesh) => triangles;
        public Mesh() { StandIn.Frames.Assets.Add(this); }
        public int vertexCount => vertices.Length;
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetUVs(int channel, List<Vector2> u) => uv = u.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// Normals here are never computed from the triangles. A fresh array of zero vectors
        /// replaces them only when the counts differ; otherwise the existing normals are left as
        /// they are.
        /// </summary>
        public void RecalculateNormals() { if (normals.Length != vertices.Length) normals = new Vector3[vertices.Length]; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Every PrimitiveType yields the same unit cube centred on the origin, with only the name
        /// differing. Unity builds a distinct shape for each type.
        /// </summary>
        internal static Mesh Primitive(PrimitiveType t)
        {
            var m = new Mesh { name = t.ToString() };
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - .5f, ((i >> 1) & 1) - .5f, ((i >> 2) & 1) - .5f));
            m.vertices = v.ToArray();
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }

    public struct BoneWeight { public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; public float weight0, weight1, weight2, weight3; }
    public class LODGroup : Component { public bool enabled = true; }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = Array.Empty<Material>();
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        /// <summary>
        /// Visibility here only mirrors enabled. In Unity it is true only while some camera renders
        /// the object.
        /// </summary>
        public bool isVisible => enabled;
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set { if (sharedMaterials.Length == 0) sharedMaterials = new Material[1]; sharedMaterials[0] = value; }
        }
        /// <summary>As in the engine, reading material gives this renderer its own copy.</summary>
        public Material material
        {
            get
            {
                if (sharedMaterial == null) return null;
                if (!_own) { sharedMaterial = new Material(sharedMaterial); _own = true; }
                return sharedMaterial;
            }
            set { sharedMaterial = value; _own = true; }
        }
        private bool _own;
        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                var b = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one * .1f);
                // The mesh centre is moved into world space, but the size is only scaled by
                // lossyScale and rotation is ignored. Unity gives the world-space box around the
                // rotated mesh. With no mesh, a 0.1 box at the transform's position is used.
                return new Bounds(transform.TransformPoint(b.center), Vector3.Scale(b.size, transform.lossyScale));
            }
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = Array.Empty<Transform>();
        public Transform rootBone;
        public bool updateWhenOffscreen;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBA = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        private Color[] _px;
        public TextureFormat format;
        public Texture2D(int w, int h) : this(w, h, TextureFormat.RGBA32, true) { }
        public Texture2D(int w, int h, TextureFormat f, bool mipChain) : this(w, h, f, mipChain, false) { }
        public Texture2D(int w, int h, TextureFormat f, bool mipChain, bool linear)
        {
            width = w; height = h; format = f; _px = new Color[w * h];
            StandIn.Frames.Assets.Add(this);
        }
        private static Texture2D _white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null) { _white = new Texture2D(4, 4) { name = "white" }; var c = new Color[16]; Array.Fill(c, Color.white); _white.SetPixels(c); }
                return _white;
            }
        }
        public void SetPixel(int x, int y, Color c) => _px[y * width + x] = c;
        public void SetPixels(Color[] c) => Array.Copy(c, _px, Math.Min(c.Length, _px.Length));
        public void SetPixels32(Color32[] c) { for (int i = 0; i < c.Length && i < _px.Length; i++) _px[i] = c[i]; }
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float ppu) => new Sprite { texture = t, rect = r, pivot = pivot, pixelsPerUnit = ppu, name = t?.name ?? "" };
    }

    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightShadows shadows;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// The first camera found is returned, whatever its tag or state. Unity returns the first
        /// enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>() is { Length: > 0 } c ? c[0] : null;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        /// <summary>
        /// The cursor starts Locked here, while Unity starts with CursorLockMode.None.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            var c = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
            StandIn.Frames.Assets.Add(c);
            return c;
        }
        public bool SetData(float[] data, int offset) { Array.Copy(data, 0, _data, offset * channels, Math.Min(data.Length, _data.Length - offset * channels)); return true; }
        public bool GetData(float[] data, int offset) { Array.Copy(_data, offset * channels, data, 0, Math.Min(data.Length, _data.Length - offset * channels)); return true; }
    }

    /// <summary>Plays nothing: it keeps its settings and remembers the last clips it was asked to play.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, dopplerLevel = 1f, spread, minDistance = 1f, maxDistance = 500f, time;
        public int priority = 128, timeSamples;
        public bool loop, playOnAwake = true, mute;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        public readonly List<AudioClip> Played = new();
        public void Play() { isPlaying = clip != null; if (clip != null) Played.Add(clip); }
        public void PlayOneShot(AudioClip c, float scale) { if (c != null) Played.Add(c); }
        public void Stop() => isPlaying = false;
        public void SetCustomCurve(AudioSourceCurveType t, AnimationCurve c) { }
        /// <summary>
        /// Nothing is created or recorded, so such clips never show up in any source's Played list.
        /// Unity spawns a temporary object with an AudioSource to play the clip.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip c, Vector3 p, float v = 1f) { }
    }
    public class AudioLowPassFilter : Behaviour { }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float t, float v) { time = t; value = v; inTangent = outTangent = 0f; }
    }
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] k) { keys = k; }
    }

    public class RuntimeAnimatorController : Object { }
    public class Avatar : Object { public bool isValid = true; }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> _p = new();
        public RuntimeAnimatorController runtimeAnimatorController;
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;
        public Avatar avatar;
        public bool isInitialized => true;
        public bool hasBoundPlayables => runtimeAnimatorController != null;
        public void SetBool(string n, bool v) => _p[n] = v;
        public void SetFloat(string n, float v) => _p[n] = v;
        public void SetTrigger(string n) => _p[n] = true;
        public void Rebind() { }
        public void Update(float dt) { }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }
    public class BoxCollider : Collider { public Vector3 center, size = Vector3.one; }
    public class SphereCollider : Collider { public Vector3 center; public float radius = .5f; }
    public class CapsuleCollider : Collider { public Vector3 center; public float radius = .5f, height = 2f; public int direction = 1; }
    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }
    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }
    /// <summary>No colliders collide here: every cast hits nothing, so sight is always clear.</summary>
    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float max, int mask, QueryTriggerInteraction q) { hit = default; return false; }
        public static int RaycastNonAlloc(Vector3 o, Vector3 d, RaycastHit[] hits, float max, int mask, QueryTriggerInteraction q) => 0;
        public static bool Linecast(Vector3 a, Vector3 b, int mask, QueryTriggerInteraction q) => false;
        public static void SyncTransforms() { }
    }

    /// <summary>No asset bundle can be had here: loading one always fails, as with a missing file.</summary>
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
        public string[] GetAllAssetNames() => Array.Empty<string>();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public class ParticleSystemRenderer : Renderer { public Mesh mesh; }

    /// <summary>Emits nothing visible: it counts the particles it was asked to emit.</summary>
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float c) { constantMin = constantMax = c; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
        }
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color c) { colorMin = colorMax = c; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
        }
        public struct Burst
        {
            public float time; public short count;
            public Burst(float t, short c) { time = t; count = c; }
        }
        public class MainModule
        {
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier;
            public MinMaxGradient startColor = Color.white;
            public float duration = 5f;
            public bool loop = true, playOnAwake = true;
            public int maxParticles = 1000;
        }
        public class EmissionModule
        {
            public MinMaxCurve rateOverTime = 10f;
            internal Burst[] bursts = Array.Empty<Burst>();
            public void SetBursts(Burst[] b) => bursts = b;
        }
        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType;
            public float radius = 1f, angle = 25f;
        }
        public readonly MainModule main = new();
        public readonly EmissionModule emission = new();
        public readonly ShapeModule shape = new();
        public bool isPlaying { get; private set; }
        public int Emitted { get; private set; }
        public void Play() { isPlaying = true; foreach (var b in emission.bursts) Emitted += b.count; }
        public void Stop() => isPlaying = false;
        public void Emit(int n) => Emitted += n;
        internal override void Attached() { if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>(); }
    }
}
