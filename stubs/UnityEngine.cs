// Stand-in for Unity's engine (namespace UnityEngine): a plain object model with a real transform
// hierarchy and real vector maths, and a frame loop that the host runs. It renders nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        // Every live object, assets included, in the order made.
        internal static readonly List<Object> live = new List<Object>();
        private static readonly Dictionary<Object, float> dueToDestroy = new Dictionary<Object, float>();
        internal bool destroyed;

        public Object() { live.Add(this); }

        public virtual string name { get; set; }

        // Like Unity's, a destroyed object tests false.
        public static implicit operator bool(Object o) { return o != null && !o.destroyed; }

        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, (Transform)null); }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            var copy = original is GameObject go ? CopyTree(go, map) : Shallow(original, map);
            foreach (var c in map.Values) Relink(c, map);
            copy.name = original.name + "(Clone)";
            if (copy is GameObject root)
            {
                root.transform.SetParent(parent, false);
                Engine.Wake(root);
            }
            return (T)copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Instantiate(original);
            if (copy is GameObject go)
            {
                go.transform.position = position;
                go.transform.rotation = rotation;
            }
            return copy;
        }

        private static Object Shallow(Object original, Dictionary<Object, Object> map)
        {
            var copy = (Object)original.MemberwiseClone();
            live.Add(copy);
            map[original] = copy;
            if (copy is MonoBehaviour b) b.awoken = false;
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = (GameObject)Shallow(original, map);
            copy.components = original.components.ConvertAll(c => (Component)Shallow(c, map));
            var t = (Transform)map[original.transform];
            t.children = original.transform.children.ConvertAll(child =>
            {
                CopyTree(child.gameObject, map);
                return (Transform)map[child];
            });
            return copy;
        }

        // As Unity's Instantiate does, references into the copied hierarchy point at the copies,
        // and arrays are copied rather than shared.
        private static void Relink(Object copy, Dictionary<Object, Object> map)
        {
            for (var type = copy.GetType(); type != typeof(Object); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                 BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = f.GetValue(copy);
                    if (value is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(copy, mapped);
                    else if (value is Array array)
                    {
                        var a = (Array)array.Clone();
                        for (int i = 0; i < a.Length; i++)
                            if (a.GetValue(i) is Object e && map.TryGetValue(e, out var m)) a.SetValue(m, i);
                        f.SetValue(copy, a);
                    }
                }
        }

        // The object goes at the end of the frame that reaches the delay.
        public static void Destroy(Object obj, float t = 0f) { if (obj) dueToDestroy[obj] = Time.time + t; }

        /// <summary>
        /// A Component target is ignored here, whereas Unity keeps that component's GameObject. A
        /// kept child still goes with its root in UnloadScene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { if (target is GameObject go) go.keep = true; }

        // The live objects in the scene: not under an inactive parent.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Results come in creation order, which Unity does not promise.
            return live.OfType<T>().Where(o => !(o is GameObject g && !g.activeInHierarchy) &&
                                               !(o is Component c && !c.gameObject.activeInHierarchy)).ToArray();
        }

        internal static void DestroyDue()
        {
            foreach (var due in dueToDestroy.Where(d => d.Value <= Time.time).ToList())
            {
                dueToDestroy.Remove(due.Key);
                DestroyNow(due.Key);
            }
        }

        /// <summary>
        /// Unity would call OnDisable and OnDestroy on the behaviours removed; none are called
        /// here.
        /// </summary>
        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, true);
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToList()) DestroyNow(c);
            }
            else if (obj is Component component) component.gameObject.components.Remove(component);
            obj.destroyed = true;
            live.Remove(obj);
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal bool keep;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy { get { return activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value)
        {
            activeSelf = value;
            Engine.Wake(this);
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.gameObject = this;
            components.Add(c);
            Engine.Wake(this);
            return c;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken;
    }

    public class ScriptableObject : Object { }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    // Scale is kept but not applied to child positions: nothing here reads a scaled child's position.
    public class Transform : Component
    {
        internal Transform parent;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        public Vector3 position
        {
            get { return parent ? parent.position + parent.rotation * localPosition : localPosition; }
            set { localPosition = parent ? Quaternion.Inverse(parent.rotation) * (value - parent.position) : value; }
        }

        public Quaternion rotation
        {
            get { return parent ? parent.rotation * localRotation : localRotation; }
            set { localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value; }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var pos = position;
            var rot = rotation;
            if (parent) parent.children.Remove(this);
            parent = newParent;
            if (parent) parent.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 right { get { return new Vector3(1f, 0f, 0f); } }
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this * (1f / m) : zero; } }
        public void Normalize() { this = normalized; }

        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        // As Unity's: the direction turns from a to b and the length goes linearly between theirs.
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            float la = a.magnitude, lb = b.magnitude;
            if (la < 1e-6f || lb < 1e-6f) return a + (b - a) * t;
            Vector3 ua = a * (1f / la), ub = b * (1f / lb);
            float angle = (float)Math.Acos(Math.Max(-1f, Math.Min(1f, Dot(ua, ub))));
            Vector3 axis = Cross(ua, ub);
            // Opposite directions have no single axis between them; any perpendicular serves.
            if (axis.sqrMagnitude < 1e-10f) axis = Cross(ua, Math.Abs(ua.x) < 0.9f ? right : up);
            Vector3 dir = angle < 1e-5f ? ua : Quaternion.AngleAxis(angle * t * Mathf.Rad2Deg, axis) * ua;
            return dir * (la + (lb - la) * t);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }

        public override string ToString() { return string.Format("({0:F2}, {1:F2}, {2:F2})", x, y, z); }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            axis.Normalize();
            if (axis.sqrMagnitude < 0.5f) return identity;
            float half = angle * Mathf.Deg2Rad * 0.5f, s = Mathf.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, Mathf.Cos(half));
        }

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 a = fromDirection.normalized, b = toDirection.normalized;
            float d = Vector3.Dot(a, b);
            if (d < -0.999999f)
                return AngleAxis(180f, Vector3.Cross(a, Math.Abs(a.x) < 0.9f ? Vector3.right : Vector3.up));
            Vector3 c = Vector3.Cross(a, b);
            return Normalize(new Quaternion(c.x, c.y, c.z, 1f + d));
        }

        // z turns to forward and y toward upwards, as in Unity.
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 fz = forward.normalized;
            if (fz.sqrMagnitude < 0.5f) return identity;
            Vector3 fx = Vector3.Cross(upwards, fz).normalized;
            Vector3 fy = Vector3.Cross(fz, fx);
            // The rotation matrix has the axes as its columns.
            float m00 = fx.x, m01 = fy.x, m02 = fz.x, m10 = fx.y, m11 = fy.y, m12 = fz.y, m20 = fx.z, m21 = fy.z, m22 = fz.z;
            float trace = m00 + m11 + m22, s;
            if (trace > 0f)
            {
                s = (float)Math.Sqrt(trace + 1f) * 2f;
                return new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            if (m00 > m11 && m00 > m22)
            {
                s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
                return new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            if (m11 > m22)
            {
                s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
                return new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
            return new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float d = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            // The shorter way round.
            if (d < 0f) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); d = -d; }
            float wa = 1f - t, wb = t;
            if (d < 0.9995f)
            {
                double theta = Math.Acos(d), sin = Math.Sin(theta);
                wa = (float)(Math.Sin((1f - t) * theta) / sin);
                wb = (float)(Math.Sin(t * theta) / sin);
            }
            return Normalize(new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb));
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        private static Quaternion Normalize(Quaternion q)
        {
            float n = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static int RoundToInt(float f) { return (int)Math.Round(f); }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Clamp01(float value) { return value < 0f ? 0f : value > 1f ? 1f : value; }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float Sign(float f) { return f >= 0f ? 1f : -1f; }
        public static float Cos(float f) { return (float)Math.Cos(f); }
        public static float Sin(float f) { return (float)Math.Sin(f); }

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public static class Debug
    {
        public static void LogWarning(object message) { Console.WriteLine("[Warning: Unity Log] " + message); }
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime = 1f / 60f;
        public static float fixedDeltaTime = 1f / 60f;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.live.OfType<T>().ToArray(); }
    }

    public class Shader : Object
    {
        // The colour properties that materials on this shader have.
        internal readonly string[] properties;

        public Shader(string name, bool isSupported, params string[] properties)
        {
            this.name = name;
            this.isSupported = isSupported;
            this.properties = properties;
        }

        public bool isSupported { get; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            colors = new Dictionary<string, Color>(source.colors);
        }

        public Shader shader { get; set; }
        /// <summary>
        /// Only names in the shader's list count, and that list holds colours, so other property
        /// types read as absent. Unity finds any property the shader declares.
        /// </summary>
        public bool HasProperty(string name) { return Array.IndexOf(shader.properties, name) >= 0; }
        public void SetColor(string name, Color value) { colors[name] = value; }
        /// <summary>
        /// An unset colour reads as all-zero here, where Unity gives the shader's default.
        /// </summary>
        public Color GetColor(string name) { return colors.TryGetValue(name, out var c) ? c : default(Color); }
    }

    public enum ParticleSystemScalingMode { Hierarchy, Local }

    public class ParticleSystem : Component
    {
        private ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;

        public MainModule main { get { return new MainModule(this); } }

        // Like Unity's, the module is a handle that writes through to its system.
        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public ParticleSystemScalingMode scalingMode { get { return system.scalingMode; } set { system.scalingMode = value; } }
        }
    }

    public enum LineAlignment { View, TransformZ }

    public class TrailRenderer : Component
    {
        public Material sharedMaterial;
        public float time;
        public float minVertexDistance;
        public LineAlignment alignment;
        public AnimationCurve widthCurve;
        public Gradient colorGradient;
        public bool emitting;
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get; }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; }
        public GradientAlphaKey[] alphaKeys { get; private set; }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public class Animator : Component
    {
        // Stand-in for the controller's layers: each has a name, a weight and the state it plays.
        public struct Layer
        {
            public string name, state;
            public float weight;
        }

        public Layer[] layers = new Layer[0];
        private Dictionary<Transform, Quaternion> restPose;

        public int GetLayerIndex(string layerName) { return Array.FindIndex(layers, l => l.name == layerName); }
        public void SetLayerWeight(int layerIndex, float weight) { layers[layerIndex].weight = weight; }
        /// <summary>
        /// A layer of -1, which is also what GetLayerIndex gives for an unknown name, plays nothing
        /// here. Unity instead plays the state on the first layer that has it.
        /// </summary>
        public void Play(string stateName, int layer) { if (layer >= 0) layers[layer].state = stateName; }

        // No blending is drawn, so the state is taken at once.
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer) { Play(stateName, layer); }

        // Like Unity's, it writes the animated pose to the bones each frame; with no clips that is
        // the pose the model had when it first ran.
        internal void WritePose()
        {
            if (restPose == null)
                restPose = gameObject.GetComponentsInChildren<Transform>(true).ToDictionary(b => b, b => b.localRotation);
            foreach (var bone in restPose) bone.Key.localRotation = bone.Value;
        }
    }

    // The host's part: Unity's player loop, which the host runs frame by frame.
    public static class Engine
    {
        public static void RunFrame()
        {
            // Time advances before any callback, so the first frame already sees one deltaTime.
            Time.time += Time.deltaTime;
            // FixedUpdate runs exactly once per frame, with fixedDeltaTime equal to deltaTime.
            // Unity runs it zero or more times per frame on its own step, 0.02 s by default.
            Call("FixedUpdate");
            Call("Update");
            foreach (var animator in Object.FindObjectsOfType<Animator>()) animator.WritePose();
            Call("LateUpdate");
            Object.DestroyDue();
        }

        // Runs frames until done() holds after one, or the time runs out; says whether it held.
        public static bool RunUntil(Func<bool> done, float maxSeconds = 10f)
        {
            for (float end = Time.time + maxSeconds; Time.time < end;)
            {
                RunFrame();
                if (done()) return true;
            }
            return false;
        }

        public static void RunFor(float seconds) { RunUntil(() => false, seconds); }

        // Like loading a new scene: every root object not kept by DontDestroyOnLoad goes.
        public static void UnloadScene()
        {
            foreach (var go in Object.live.OfType<GameObject>().Where(g => !g.transform.parent && !g.keep).ToList())
                Object.DestroyNow(go);
        }

        // Awake runs once, when the behaviour is first active in the scene.
        internal static void Wake(GameObject root)
        {
            foreach (var b in root.GetComponentsInChildren<MonoBehaviour>(false))
            {
                if (b.awoken) continue;
                b.awoken = true;
                // Only Awake, FixedUpdate, Update and LateUpdate are ever called. Start, OnEnable
                // and OnDisable never run, though Unity calls Start before a behaviour's first
                // Update.
                Invoke(b, "Awake");
            }
        }

        private static void Call(string method)
        {
            var behaviours = Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.awoken)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
            foreach (var b in behaviours)
                if (b && b.gameObject.activeInHierarchy) Invoke(b, method);
        }

        private static void Invoke(MonoBehaviour b, string method)
        {
            var m = b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                                          null, Type.EmptyTypes, null);
            // An exception from a callback is rethrown and ends the frame loop, whereas Unity logs
            // it and goes on with the other behaviours.
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }
}
