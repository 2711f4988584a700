// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): objects, components,
// transforms, maths, materials, sphere colliders and plain asset bundles, as far as the plug-in, the
// example and the tests call them. Nothing is rendered; FrameDriver is this stand-in's own player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool _destroyed;
        internal bool _keepOnLoad;

        protected Object()
        {
            Live.Add(this);
        }

        public virtual string name { get; set; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj) FrameDriver.PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj) obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            _destroyed = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // The flag goes on the object passed, so for a component it is not set on its
            // GameObject, which SceneManager.LoadScene then still destroys; Unity keeps the
            // component's whole GameObject.
            target._keepOnLoad = true;
        }

        /// <summary>Copies a GameObject with its children and components, named "Name(Clone)".</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // Only a GameObject can be copied here, and passing a component throws
            // InvalidCastException; Unity also accepts a component, copies its whole GameObject
            // and returns the copied component.
            var copy = CloneTree((GameObject)(Object)original, null);
            copy.name = original.name + "(Clone)";
            return (T)(Object)copy;
        }

        private static GameObject CloneTree(GameObject source, Transform parent)
        {
            var copy = new GameObject(source.name) { layer = source.layer };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var component in source.components.Skip(1).Where(c => !c._destroyed))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                // The walk up the types stops at Component, so Behaviour's enabled and
                // MonoBehaviour's started flag are copied as well: a copy of a behaviour whose
                // Start has run never gets Start here, while Unity calls Start on each new copy.
                for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    // Every instance field is copied, private and unserialized ones too, and
                    // references to objects inside the copied tree keep pointing at the originals;
                    // Unity copies only serialized fields, leaving the rest at their initial
                    // values, and points references within the hierarchy at the new copies.
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object value = field.GetValue(component);
                        // Lists and arrays are copied, so each copy keeps its own state.
                        if (value is Array array) value = array.Clone();
                        else if (value is IList && value.GetType().IsGenericType) value = Activator.CreateInstance(value.GetType(), value);
                        field.SetValue(clone, value);
                    }
                }
                copy.Attach(clone);
                // Awake runs as soon as each component is copied, before the later components and
                // the children exist; Unity calls the copies' Awake only once the whole copy is
                // built.
                FrameDriver.Send(clone, "Awake");
            }
            foreach (var child in source.transform.children.ToList())
            {
                CloneTree(child.gameObject, copy.transform);
            }
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds the component and runs its Awake at once.</summary>
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            FrameDriver.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c._destroyed).OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>(GetComponents<T>());
            foreach (var child in transform.children)
            {
                found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            }
            return found.ToArray();
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            foreach (var child in transform.children.ToList())
            {
                child.gameObject.DestroyNow();
            }
            foreach (var component in components.ToList())
            {
                component.DestroyNow();
            }
            transform.SetParent(null, false);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (this is MonoBehaviour) FrameDriver.Send(this, "OnDestroy");
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing enabled sends no OnEnable or OnDisable here, and neither message is ever sent;
        /// Unity sends them when a behaviour is turned on or off.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = this, routine = routine };
            FrameDriver.Coroutines.Add(coroutine);
            FrameDriver.Advance(coroutine);
            return coroutine;
        }

        /// <summary>The context this behaviour's code runs in; Netcode's behaviours run as their own peer.</summary>
        internal virtual IDisposable EnterOwnContext() => null;
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal int resumeFrame;
        internal float resumeTime;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    /// <summary>
    /// The stand-in's own player loop, not part of the engine: each step advances Time, runs Start once
    /// before a behaviour's first Update, then Update, coroutines, LateUpdate and the end-of-frame destroys.
    /// </summary>
    public static class FrameDriver
    {
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> ExecutionOrders = new Dictionary<Type, int>();

        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;

            var behaviours = Object.Live.OfType<MonoBehaviour>()
                .OrderBy(b => ExecutionOrder(b.GetType()))
                .ToList();
            foreach (var b in behaviours.Where(b => b && b.enabled && !b._started))
            {
                b._started = true;
                Send(b, "Start");
            }
            foreach (var b in behaviours.Where(b => b && b.enabled && b._started))
            {
                Send(b, "Update");
            }
            foreach (var c in Coroutines.ToList().Where(c => Time.frameCount >= c.resumeFrame && Time.time >= c.resumeTime))
            {
                Advance(c);
            }
            foreach (var b in behaviours.Where(b => b && b.enabled && b._started))
            {
                Send(b, "LateUpdate");
            }
            foreach (var obj in PendingDestroy.ToList())
            {
                Object.DestroyImmediate(obj);
            }
            PendingDestroy.Clear();
        }

        /// <summary>Runs frames of <paramref name="deltaTime"/> until <paramref name="seconds"/> have passed.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0f; t < seconds - deltaTime * 0.5f; t += deltaTime)
            {
                Step(deltaTime);
            }
        }

        private static int ExecutionOrder(Type type)
        {
            if (!ExecutionOrders.TryGetValue(type, out int order))
            {
                ExecutionOrders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            }
            return order;
        }

        internal static void Advance(Coroutine c)
        {
            bool more;
            using (c.owner.EnterOwnContext())
            {
                more = c.owner && c.routine.MoveNext();
            }
            if (!more)
            {
                Coroutines.Remove(c);
                return;
            }
            c.resumeFrame = Time.frameCount + 1;
            // Any yielded value other than WaitForSeconds, a nested IEnumerator or Coroutine
            // included, waits just one frame here; Unity waits until a nested routine has
            // finished.
            c.resumeTime = c.routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
        }

        /// <summary>Calls a message method such as Awake or Update, as the engine does, if the type has one.</summary>
        internal static void Send(Component target, string message)
        {
            var type = target.GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[(type, message)] = method;
            }
            if (method == null) return;
            using ((target as MonoBehaviour)?.EnterOwnContext())
            {
                try
                {
                    method.Invoke(target, null);
                }
                catch (TargetInvocationException e)
                {
                    // Reported as an error here; Unity reports an exception thrown from a message
                    // with LogType.Exception.
                    Debug.LogError(e.InnerException);
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum LogType
    {
        Error,
        /// <summary>
        /// Log is 1 here; in Unity it is 3, after Assert and Warning, which this stub lacks.
        /// </summary>
        Log
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void Raise(object message, LogType type)
        {
            Console.WriteLine(message);
            // The stack trace passed on is always empty here; Unity passes the message's stack
            // trace.
            logMessageReceived?.Invoke(message?.ToString(), string.Empty, type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Raise(message, LogType.Log);
        public static void LogError(object message) => Application.Raise(message, LogType.Error);
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and assets too.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        /// <summary>
        /// NextDouble stays below 1, so maxInclusive is never returned here; Unity's float Range
        /// can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)Source.NextDouble() * (maxInclusive - minInclusive);
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            _parent?.children.Remove(this);
            _parent = parent;
            _parent?.children.Add(this);
            // Only position and rotation are kept; localScale stays as it was, where Unity also
            // adjusts it to keep the world scale.
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        /// <summary>Finds a descendant by a path of child names such as "a/b/c".</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public void Normalize() => this = normalized;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        /// <summary>
        /// Exact per component here; Unity's operator treats vectors within about 1e-5 of each
        /// other as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => FormattableString.Invariant($"({x:F3}, {y:F3}, {z:F3})");

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        /// <summary>The unsigned angle in degrees between two directions.</summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            if (from.sqrMagnitude < 1e-10f || to.sqrMagnitude < 1e-10f) return 0f;
            return (float)Math.Acos(Mathf.Clamp(Dot(from.normalized, to.normalized), -1f, 1f)) * Mathf.Rad2Deg;
        }

        /// <summary>Turns current toward target by at most maxRadiansDelta, its length by at most maxMagnitudeDelta.</summary>
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta)
        {
            float currentLength = current.magnitude;
            float targetLength = target.magnitude;
            float angle = Angle(current, target) * Mathf.Deg2Rad;
            float step = Math.Min(angle, maxRadiansDelta);
            Vector3 axis = Cross(current, target);
            if (axis.sqrMagnitude < 1e-10f) axis = Cross(current, Math.Abs(current.normalized.y) < 0.9f ? up : right);
            Vector3 direction = Quaternion.AngleAxis(step * Mathf.Rad2Deg, axis) * current.normalized;
            float length = currentLength + Mathf.Clamp(targetLength - currentLength, -maxMagnitudeDelta, maxMagnitudeDelta);
            return direction * length;
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            float half = angle * Mathf.Deg2Rad * 0.5f;
            float s = (float)Math.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
        }

        /// <summary>Rotates z degrees about Z, then x about X, then y about Y, in the engine's order.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        /// <summary>Spherical interpolation along the shorter arc, t clamped to 0..1.</summary>
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (dot < 0f)
            {
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
                dot = -dot;
            }
            float wa = 1f - t, wb = t;
            if (dot < 0.9995f)
            {
                double theta = Math.Acos(dot);
                double sin = Math.Sin(theta);
                wa = (float)(Math.Sin((1 - t) * theta) / sin);
                wb = (float)(Math.Sin(t * theta) / sin);
            }
            var r = new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
            float len = (float)Math.Sqrt(r.x * r.x + r.y * r.y + r.z * r.z + r.w * r.w);
            return new Quaternion(r.x / len, r.y / len, r.z / len, r.w / len);
        }

        /// <summary>The rotation that turns direction from into direction to.</summary>
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 axis = Vector3.Cross(fromDirection, toDirection);
            if (axis.sqrMagnitude < 1e-10f)
            {
                if (Vector3.Dot(fromDirection, toDirection) >= 0f) return identity;
                axis = Vector3.Cross(fromDirection, Math.Abs(fromDirection.normalized.y) < 0.9f ? Vector3.up : Vector3.right);
            }
            return AngleAxis(Vector3.Angle(fromDirection, toDirection), axis);
        }
    }

    public static class Mathf
    {
        public const float Rad2Deg = 57.29578f;
        public const float Deg2Rad = 0.01745329f;

        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black => new Color(0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        /// <summary>Converts hue, saturation and value (each 0..1) to an opaque colour.</summary>
        public static Color HSVToRGB(float H, float S, float V)
        {
            float h = (H - (float)Math.Floor(H)) * 6f;
            int sector = (int)h;
            float f = h - sector;
            float p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            switch (sector)
            {
                case 0: return new Color(V, t, p);
                case 1: return new Color(q, V, p);
                case 2: return new Color(p, V, t);
                case 3: return new Color(p, q, V);
                case 4: return new Color(t, p, V);
                default: return new Color(V, p, q);
            }
        }
    }

    public class Camera : Behaviour
    {
    }

    public class Mesh : Object
    {
        private readonly List<string> _blendShapes = new List<string>();

        public int blendShapeCount => _blendShapes.Count;

        public string GetBlendShapeName(int shapeIndex) => _blendShapes[shapeIndex];

        /// <summary>Adds a blend shape of that name; the stand-in keeps no vertex deltas.</summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (!_blendShapes.Contains(shapeName)) _blendShapes.Add(shapeName);
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material()
        {
        }

        public Material(Material source)
        {
            name = source.name;
            _colors = new Dictionary<string, Color>(source._colors);
            _keywords = new HashSet<string>(source._keywords);
        }

        /// <summary>A colour property exists once it has been set.</summary>
        public bool HasProperty(string propertyName) => _colors.ContainsKey(propertyName);
        public Color GetColor(string propertyName) => _colors.TryGetValue(propertyName, out var c) ? c : Color.black;
        public void SetColor(string propertyName, Color value) => _colors[propertyName] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private bool _instanced;

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set
            {
                _materials = (Material[])value.Clone();
                _instanced = false;
            }
        }

        /// <summary>On first read the shared materials are copied for this renderer, named "X (Instance)".</summary>
        public Material[] materials
        {
            get
            {
                if (!_instanced)
                {
                    _materials = _materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    _instanced = true;
                }
                return (Material[])_materials.Clone();
            }
            set
            {
                _materials = (Material[])value.Clone();
                _instanced = true;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> _weights = new Dictionary<int, float>();

        public Mesh sharedMesh { get; set; }

        public void SetBlendShapeWeight(int index, float value)
        {
            if (sharedMesh == null || index < 0 || index >= sharedMesh.blendShapeCount) throw new ArgumentOutOfRangeException(nameof(index));
            _weights[index] = value;
        }

        public float GetBlendShapeWeight(int index) => _weights.TryGetValue(index, out var w) ? w : 0f;
    }

    public struct LayerMask
    {
        /// <summary>
        /// Layer names and numbers are fixed by this list; in Unity they come from the project's
        /// tag and layer settings.
        /// </summary>
        private static readonly string[] LayerNames =
        {
            "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "InteractableObject", "Enemies", "MapHazards", "Room"
        };

        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;

        public static int NameToLayer(string layerName) => Array.IndexOf(LayerNames, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }

        public static implicit operator LayerMask(int mask) => new LayerMask { value = mask };
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    /// <summary>A sphere of <see cref="radius"/> around its transform's position.</summary>
    public class Collider : Component
    {
        public float radius = 0.5f;
        public bool isTrigger;
    }

    public static class Physics
    {
        /// <summary>Colliders on the masked layers whose sphere touches the given sphere.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Every collider is a sphere whose radius is used as set, without its transform's
            // scale; Unity's SphereCollider scales its radius by the transform's largest scale.
            return Object.Live.OfType<Collider>()
                .Where(c => (layerMask & (1 << c.gameObject.layer)) != 0)
                .Where(c => !c.isTrigger || queryTriggerInteraction != QueryTriggerInteraction.Ignore)
                .Where(c => Vector3.Distance(c.transform.position, position) <= radius + c.radius)
                .ToArray();
        }
    }

    /// <summary>
    /// Reads the plain bundle form: the names of the models it holds, one a line. Each listed model is
    /// an empty GameObject of that name; the bundle holds no rig, mesh or material.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, GameObject> _assets = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length > 0) bundle._assets[line.Trim()] = null;
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!_assets.TryGetValue(name, out var asset)) return null;
            if (asset == null)
            {
                asset = new GameObject(_assets.Keys.First(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)));
                DontDestroyOnLoad(asset);
                _assets[name] = asset;
            }
            return asset as T;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Unloads the current scene at once: every object not kept with DontDestroyOnLoad goes.</summary>
        public static void LoadScene(string sceneName)
        {
            // Objects go at once, and no scene is loaded in their place; Unity completes LoadScene
            // in the following frame, loading the named scene.
            foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g._keepOnLoad).ToList())
            {
                Object.DestroyImmediate(go);
            }
        }
    }
}
