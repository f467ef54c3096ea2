// Stand-in for UnityEngine's rendering, audio, animation, particle and physics parts: they hold
// what is set on them and do nothing else (no renderer, no sound card, no physics engine). Audio
// clips and textures keep their samples and pixels; ray and line casts hit nothing.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new();
        private readonly HashSet<string> _keywords = new();
        public Shader shader;
        public int renderQueue = 2000;
        public Material(Shader s) { shader = s; name = s?.name ?? ""; StandIn.Frames.Assets.Add(this); }
        public Material(Material m) { shader = m.shader; name = m.name; foreach (var kv in m._props) _props[kv.Key] = kv.Value; StandIn.Frames.Assets.Add(this); }
        public Color color { get => GetColor("_Color"); set { SetColor("_Color", value); SetColor("_BaseColor", value); } }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>The stand-in's materials carry every property a lit shader has.</summary>
        public bool HasProperty(string n) => true;
        public bool HasProperty(int id) => true;
        public void SetColor(string n, Color c) => _props[n] = c;
        public Color GetColor(string n) => _props.TryGetValue(n, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string n, float f) => _props[n] = f;
        public float GetFloat(string n) => _props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetInt(string n, int i) => _props[n] = (float)i;
        public void SetTexture(string n, Texture t) => _props[n] = t;
        public Texture GetTexture(string n) => _props.TryGetValue(n, out var v) ? v as Texture : null;
        public void SetVector(string n, Vector4 v) => _props[n] = v;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
        public void SetOverrideTag(string tag, string value) { }
        public void SetShaderPassEnabled(string pass, bool on) { }
        public void CopyPropertiesFromMaterial(Material m) { foreach (var kv in m._props) _props[kv.Key] = kv.Value; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = Array.Empty<Vector3>();
        public Vector3[] normals = Array.Empty<Vector3>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public Color[] colors = Array.Empty<Color>();
        public int[] triangles = Array.Empty<int>();
        public Bounds bounds;
        public BoneWeight[] boneWeights = Array.Empty<BoneWeight>();
        public Matrix4x4[] bindposes = Array.Empty<Matrix4x4>();
        public IndexFormat indexFormat;
        public bool isReadable = true;
        public int subMeshCount { get => 1; set { } }
        public int[] GetTriangles(int submesh) => triangles;
        public Mesh() { StandIn.Frames.Assets.Add(this); }
        public int vertexCount => vertices.Length;
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        public void SetUVs(int channel, List<Vector2> u) => uv = u.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void Clear() { vertices = Array.Empty<Vector3>(); triangles = Array.Empty<int>(); uv = Array.Empty<Vector2>(); normals = Array.Empty<Vector3>(); }
        public void RecalculateNormals() { if (normals.Length != vertices.Length) normals = new Vector3[vertices.Length]; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateTangents() { }
        public void Optimize() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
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
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = Array.Empty<Material>();
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public int renderingLayerMask = 1;
        public int sortingOrder;
        public bool forceRenderingOff;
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
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                var b = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one * .1f);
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
        public Bounds localBounds;
    }
    public class LineRenderer : Renderer
    {
        public int positionCount;
        public float startWidth, endWidth, widthMultiplier = 1f;
        public Color startColor, endColor;
        public bool useWorldSpace = true;
        private Vector3[] _pts = new Vector3[0];
        public void SetPosition(int i, Vector3 p) { if (_pts.Length < positionCount) Array.Resize(ref _pts, positionCount); _pts[i] = p; }
        public Vector3 GetPosition(int i) => _pts[i];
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
        public int anisoLevel = 1;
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
        public Color GetPixel(int x, int y) => _px[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] c) => Array.Copy(c, _px, Math.Min(c.Length, _px.Length));
        public void SetPixels32(Color32[] c) { for (int i = 0; i < c.Length && i < _px.Length; i++) _px[i] = c[i]; }
        public Color[] GetPixels() => (Color[])_px.Clone();
        public Color32[] GetPixels32() { var r = new Color32[_px.Length]; for (int i = 0; i < r.Length; i++) r[i] = _px[i]; return r; }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int w, int h) { width = w; height = h; _px = new Color[w * h]; return true; }
    }

    public enum SpriteMeshType { FullRect, Tight }
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot) => Create(t, r, pivot, 100f);
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float ppu) => new Sprite { texture = t, rect = r, pivot = pivot, pixelsPerUnit = ppu, name = t?.name ?? "" };
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float ppu, uint extrude, SpriteMeshType mt) => Create(t, r, pivot, ppu);
    }

    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f, spotAngle = 30f, innerSpotAngle = 21f, bounceIntensity = 1f, shadowStrength = 1f;
        public LightShadows shadows;
        public int cullingMask = -1;
        public float colorTemperature = 6570f;
        public bool useColorTemperature;
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = .3f, farClipPlane = 1000f;
        public int cullingMask = -1;
        public static Camera main => Object.FindObjectsOfType<Camera>() is { Length: > 0 } c ? c[0] : null;
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var local = transform.InverseTransformPoint(p);
            float f = Screen.height / 2f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            if (Mathf.Abs(local.z) < 1e-5f) local.z = 1e-5f;
            return new Vector3(Screen.width / 2f + local.x / local.z * f, Screen.height / 2f + local.y / local.z * f, local.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 p) { var s = WorldToScreenPoint(p); return new Vector3(s.x / Screen.width, s.y / Screen.height, s.z); }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioType { UNKNOWN = 0, WAV = 20, OGGVORBIS = 14, MPEG = 13 }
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
        public bool LoadAudioData() => true;
    }

    /// <summary>Plays nothing: it keeps its settings and remembers the last clips it was asked to play.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, dopplerLevel = 1f, spread, minDistance = 1f, maxDistance = 500f, panStereo, reverbZoneMix = 1f, time;
        public int priority = 128, timeSamples;
        public bool loop, playOnAwake = true, mute, bypassEffects, ignoreListenerPause;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        public readonly List<AudioClip> Played = new();
        public void Play() { isPlaying = clip != null; if (clip != null) Played.Add(clip); }
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float d) => Play();
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        public void PlayOneShot(AudioClip c, float scale) { if (c != null) Played.Add(c); }
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
        public void UnPause() => isPlaying = clip != null;
        public void SetCustomCurve(AudioSourceCurveType t, AnimationCurve c) { }
        public static void PlayClipAtPoint(AudioClip c, Vector3 p, float v = 1f) { }
    }
    public class AudioListener : Behaviour { }
    public class AudioReverbFilter : Behaviour { }
    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency = 5000f, lowpassResonanceQ = 1f; }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float t, float v) { time = t; value = v; inTangent = outTangent = 0f; }
        public Keyframe(float t, float v, float i, float o) { time = t; value = v; inTangent = i; outTangent = o; }
    }
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] k) { keys = k; }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => Linear(t0, v0, t1, v1);
        public static AnimationCurve Constant(float t0, float t1, float v) => Linear(t0, v, t1, v);
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t));
            return keys[^1].value;
        }
        public int AddKey(float t, float v) { var l = new List<Keyframe>(keys) { new Keyframe(t, v) }; l.Sort((a, b) => a.time.CompareTo(b.time)); keys = l.ToArray(); return l.Count - 1; }
    }

    public class RuntimeAnimatorController : Object { }
    public class Avatar : Object { public bool isValid = true, isHuman = true; }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> _p = new();
        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f;
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;
        public Avatar avatar;
        public bool isInitialized => true;
        public bool hasBoundPlayables => runtimeAnimatorController != null;
        public void SetBool(string n, bool v) => _p[n] = v;
        public bool GetBool(string n) => _p.TryGetValue(n, out var v) && v is bool b && b;
        public void SetFloat(string n, float v) => _p[n] = v;
        public float GetFloat(string n) => _p.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetInteger(string n, int v) => _p[n] = v;
        public int GetInteger(string n) => _p.TryGetValue(n, out var v) && v is int i ? i : 0;
        public void SetTrigger(string n) => _p[n] = true;
        public void ResetTrigger(string n) => _p.Remove(n);
        public void Play(string state, int layer = -1, float t = 0f) => _p["state"] = state;
        public void CrossFade(string state, float d) => _p["state"] = state;
        public void Rebind() { }
        public void Update(float dt) { }
        public Transform GetBoneTransform(HumanBodyBones b) => null;
    }
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public class PhysicMaterial : Object { }
    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public PhysicMaterial sharedMaterial;
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }
    public class BoxCollider : Collider { public Vector3 center, size = Vector3.one; }
    public class SphereCollider : Collider { public Vector3 center; public float radius = .5f; }
    public class CapsuleCollider : Collider { public Vector3 center; public float radius = .5f, height = 2f; public int direction = 1; }
    public class MeshCollider : Collider { public Mesh sharedMesh; public bool convex; }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum ForceMode { Force, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true, detectCollisions = true;
        public float mass = 1f, drag, angularDrag = .05f;
        public Vector3 velocity, angularVelocity;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public void AddForce(Vector3 f, ForceMode m = ForceMode.Force) { }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
    }
    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
    }
    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 o, Vector3 d) { origin = o; direction = d.normalized; }
        public Vector3 GetPoint(float d) => origin + direction * d;
    }
    /// <summary>No colliders collide here: every cast hits nothing, so sight is always clear.</summary>
    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float max, int mask, QueryTriggerInteraction q) { hit = default; return false; }
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float max, int mask) { hit = default; return false; }
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float max) { hit = default; return false; }
        public static bool Raycast(Vector3 o, Vector3 d, float max, int mask) => false;
        public static bool Raycast(Ray r, out RaycastHit hit, float max, int mask) { hit = default; return false; }
        public static int RaycastNonAlloc(Vector3 o, Vector3 d, RaycastHit[] hits, float max, int mask, QueryTriggerInteraction q) => 0;
        public static RaycastHit[] RaycastAll(Vector3 o, Vector3 d, float max, int mask) => Array.Empty<RaycastHit>();
        public static bool Linecast(Vector3 a, Vector3 b, int mask, QueryTriggerInteraction q) => false;
        public static bool Linecast(Vector3 a, Vector3 b, int mask) => false;
        public static bool Linecast(Vector3 a, Vector3 b, out RaycastHit hit, int mask, QueryTriggerInteraction q) { hit = default; return false; }
        public static bool SphereCast(Vector3 o, float r, Vector3 d, out RaycastHit hit, float max, int mask, QueryTriggerInteraction q) { hit = default; return false; }
        public static Collider[] OverlapSphere(Vector3 p, float r, int mask, QueryTriggerInteraction q) => Array.Empty<Collider>();
        public static Collider[] OverlapSphere(Vector3 p, float r, int mask) => Array.Empty<Collider>();
        public static int OverlapSphereNonAlloc(Vector3 p, float r, Collider[] into, int mask, QueryTriggerInteraction q) => 0;
        public static bool CheckSphere(Vector3 p, float r, int mask, QueryTriggerInteraction q) => false;
        public static void SyncTransforms() { }
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }
    }

    /// <summary>No asset bundle can be had here: loading one always fails, as with a missing file.</summary>
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => null;
        public static AssetBundle LoadFromMemory(byte[] b) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
        public Object LoadAsset(string name, Type t) => null;
        public string[] GetAllAssetNames() => Array.Empty<string>();
        public void Unload(bool all) { }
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
    public class AudioMixer : Object { }
}

namespace UnityEngine
{
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public class ParticleSystemRenderer : Renderer { public ParticleSystemRenderMode renderMode; public Mesh mesh; }

    /// <summary>Emits nothing visible: it counts the particles it was asked to emit.</summary>
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float c) { constantMin = constantMax = c; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
        }
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color c) { colorMin = colorMax = c; }
            public MinMaxGradient(Color a, Color b) { colorMin = a; colorMax = b; }
            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
        }
        public struct Burst
        {
            public float time; public short count;
            public Burst(float t, short c) { time = t; count = c; }
        }
        public class MainModule
        {
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier, startRotation;
            public MinMaxGradient startColor = Color.white;
            public float duration = 5f, simulationSpeed = 1f;
            public bool loop = true, playOnAwake = true;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
        }
        public class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance;
            internal Burst[] bursts = Array.Empty<Burst>();
            public void SetBursts(Burst[] b) => bursts = b;
        }
        public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType;
            public float radius = 1f, angle = 25f, radiusThickness = 1f, arc = 360f;
            public Vector3 scale = Vector3.one, position, rotation;
        }
        public readonly MainModule main = new();
        public readonly EmissionModule emission = new();
        public readonly ShapeModule shape = new();
        public bool isPlaying { get; private set; }
        public int Emitted { get; private set; }
        public int particleCount => Emitted;
        public void Play() { isPlaying = true; foreach (var b in emission.bursts) Emitted += b.count; }
        public void Play(bool withChildren) => Play();
        public void Stop() => isPlaying = false;
        public void Stop(bool withChildren) => Stop();
        public void Clear() => Emitted = 0;
        public void Emit(int n) => Emitted += n;
        internal override void Attached() { if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>(); }
    }
}
