// Plain stand-in for the Unity engine, which can't be had here: only the members that SolneTix and
// the other stand-ins call, doing what Unity does with them. No physics, no drawing, no scale.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => this == other as Object;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Copies the object with its children and components. A script's public fields are copied
        /// and its private ones are not; an engine component copies all of its state. Awake runs on
        /// the copies once the whole copy is built.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            var made = new List<MonoBehaviour>();
            GameObject copy = Copy(original, null, made);
            // Awake runs here even on copies that are inactive, where Unity waits until the object
            // is first activated; OnEnable never runs.
            foreach (MonoBehaviour b in made) b.Awaken();
            return copy;
        }

        static GameObject Copy(GameObject src, Transform parent, List<MonoBehaviour> made)
        {
            // The copy keeps the source's name, where Unity appends "(Clone)".
            var go = new GameObject(src.name) { active = src.active };
            go.transform.parent = parent;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            foreach (Component c in src.components.Where(c => !(c is Transform)))
            {
                var d = (Component)Activator.CreateInstance(c.GetType());
                d.gameObject = go;
                go.components.Add(d);
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        if (f.IsPublic || !(c is MonoBehaviour)) f.SetValue(d, f.GetValue(c));
                if (d is MonoBehaviour b) made.Add(b);
            }
            foreach (Transform child in src.transform.children) Copy(child.gameObject, go.transform, made);
            return go;
        }

        /// <summary>
        /// Destroys at once, with the children and components of a GameObject; OnDestroy runs.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Unity defers the actual removal until after the current frame's update loop; here
            // the object and its children are gone when this returns.
            if (obj == null) return;
            if (obj is GameObject go)
            {
                if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.components.ToArray()) Destroy(c);
            }
            if (obj is MonoBehaviour b && MonoBehaviour.live.Remove(b)) b.Send("OnDestroy");
            if (obj is Component component) component.gameObject.components.Remove(component);
            obj.destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        // Loaded from an asset bundle: gets no messages until copied.
        internal bool asset;
        internal bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag flips: no Awake, OnEnable or OnDisable runs, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            // Awake runs even on an inactive object, where Unity waits for activation.
            if (!asset && c is MonoBehaviour b) b.Awaken();
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !active) return new T[0];
            return components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here, so switching it runs no OnEnable or OnDisable, unlike Unity's
        /// property.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        bool started;

        internal void Awaken()
        {
            live.Add(this);
            Send("Awake");
        }

        // Messages are private methods found by name, declared here or on a base class.
        internal void Send(string message)
        {
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null); return; }
            }
        }

        // Start runs once, before the first Update; both only while enabled and active.
        internal static void SendAll(string message)
        {
            foreach (MonoBehaviour b in live.ToArray())
            {
                if (b.destroyed || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                if (!b.started)
                {
                    if (message != "Update") continue;
                    b.started = true;
                    b.Send("Start");
                }
                b.Send(message);
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        // Keeps the world position and rotation, as Unity's parent setter does.
        public Transform parent
        {
            get => parentTransform;
            set
            {
                Vector3 p = position;
                Quaternion r = rotation;
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
                position = p;
                rotation = r;
            }
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (t == p) return true;
            return false;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        // Degrees; z first, then x, then y, as Unity applies them.
        public static Quaternion Euler(float x, float y, float z) => Axis(y, new Vector3(0, 1, 0)) * Axis(x, new Vector3(1, 0, 0)) * Axis(z, new Vector3(0, 0, 1));

        static Quaternion Axis(float degrees, Vector3 a)
        {
            float s = MathF.Sin(degrees * MathF.PI / 360f);
            return new Quaternion(a.x * s, a.y * s, a.z * s, MathF.Cos(degrees * MathF.PI / 360f));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Cross(u, v) * 2f;
            return v + t * q.w + Cross(u, t);
        }

        static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F3}, {1:F3}, {2:F3}, {3:F3})", x, y, z, w);
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public enum HumanBodyBones { Hips, Spine, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, LeftToes, RightToes, LeftUpperArm, RightUpperArm }

    // Names the model's bone that plays each humanoid part.
    public class Avatar : Object
    {
        internal readonly Dictionary<HumanBodyBones, string> bones = new Dictionary<HumanBodyBones, string>();
        public bool isHuman { get; internal set; }
    }

    public class Animator : Behaviour
    {
        public Avatar avatar;

        public Transform GetBoneTransform(HumanBodyBones part)
        {
            if (avatar == null || !avatar.isHuman || !avatar.bones.TryGetValue(part, out string bone)) return null;
            return GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == bone);
        }
    }

    public class Shader : Object { }

    public class Material : Object
    {
        public Shader shader { get; internal set; }
    }

    public class Mesh : Object
    {
        public int blendShapeCount { get; internal set; }
        public void ClearBlendShapes() => blendShapeCount = 0;
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        // The getter hands back a copy, so edits take effect only when assigned back.
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones;
        public Mesh sharedMesh;
        public bool skinnedMotionVectors = true;
    }

    /// <summary>
    /// The stand-in reads a plain text form in place of Unity's binary one; README.md describes it.
    /// </summary>
    public class AssetBundle : Object
    {
        readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        public T LoadAsset<T>(string name) where T : Object => prefabs.TryGetValue(name, out GameObject g) ? g as T : null;

        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                var bundle = new AssetBundle();
                var open = new List<(int indent, GameObject go)>();
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (w.Length == 0 || w[0].StartsWith("#")) continue;
                    int indent = line.Length - line.TrimStart().Length;
                    while (open.Count > 0 && open[^1].indent >= indent) open.RemoveAt(open.Count - 1);
                    if (w[0].StartsWith("+"))
                    {
                        AddComponent(open[^1].go, w);
                        continue;
                    }
                    var go = new GameObject(w[0]) { asset = true };
                    if (open.Count == 0) bundle.prefabs[w[0]] = go;
                    else go.transform.parent = open[^1].go.transform;
                    float[] n = w.Skip(1).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).Concat(new float[6]).ToArray();
                    go.transform.localPosition = new Vector3(n[0], n[1], n[2]);
                    go.transform.localRotation = Quaternion.Euler(n[3], n[4], n[5]);
                    open.Add((indent, go));
                }
                return bundle;
            }
            catch (Exception)
            {
                return null;
            }
        }

        static void AddComponent(GameObject go, string[] w)
        {
            Component c = go.AddComponent(typeof(AssetBundle).Assembly.GetTypes().First(t => t.Name == w[0].Substring(1)));
            foreach (string arg in w.Skip(1))
            {
                string[] kv = arg.Split('=');
                if (c is Animator a)
                {
                    a.avatar ??= new Avatar();
                    if (kv.Length == 2) a.avatar.bones[Enum.Parse<HumanBodyBones>(kv[0])] = kv[1];
                    a.avatar.isHuman = a.avatar.bones.Count > 0;
                }
                else if (c is Renderer r && int.TryParse(arg, out int blendShapes))
                    ((SkinnedMeshRenderer)r).sharedMesh = new Mesh { blendShapeCount = blendShapes };
                else if (c is Renderer slots)
                {
                    string[] m = arg.Split(':');
                    slots.sharedMaterials = slots.sharedMaterials.Append(arg == "-" ? null : new Material { name = m[0], shader = new Shader { name = m[1] } }).ToArray();
                }
                else
                {
                    FieldInfo f = c.GetType().GetField(kv[0]);
                    f.SetValue(c, Convert.ChangeType(kv[1], f.FieldType, CultureInfo.InvariantCulture));
                }
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.PlayerLoop
{
    public struct Update { }
    public struct PreLateUpdate { }
    public struct PostLateUpdate { }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static class PlayerLoop
    {
        /// <summary>
        /// Only three phases, where Unity's default loop holds many more, each with nested
        /// subsystems.
        /// </summary>
        static PlayerLoopSystem current = new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                new PlayerLoopSystem { type = typeof(global::UnityEngine.PlayerLoop.Update), updateDelegate = () => MonoBehaviour.SendAll("Update") },
                new PlayerLoopSystem { type = typeof(global::UnityEngine.PlayerLoop.PreLateUpdate), updateDelegate = () => MonoBehaviour.SendAll("LateUpdate") },
                new PlayerLoopSystem { type = typeof(global::UnityEngine.PlayerLoop.PostLateUpdate), subSystemList = new PlayerLoopSystem[0] },
            },
        };

        public static PlayerLoopSystem GetCurrentPlayerLoop() => current;
        public static void SetPlayerLoop(PlayerLoopSystem loop) => current = loop;

        /// <summary>
        /// The host's call: one frame advances Time.time by a fixed step and runs the current loop.
        /// </summary>
        public static void RunFrame()
        {
            Time.time += 0.02f;
            Run(current);
        }

        static void Run(PlayerLoopSystem system)
        {
            system.updateDelegate?.Invoke();
            foreach (PlayerLoopSystem sub in system.subSystemList ?? new PlayerLoopSystem[0]) Run(sub);
        }
    }
}
