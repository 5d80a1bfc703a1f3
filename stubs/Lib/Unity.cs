// Stand-in for Unity's engine (UnityEngine): objects, components and transforms, the frame loop
// with Awake, Start, Update, OnGUI, OnDestroy and coroutines, real time, a little vector maths,
// raycasts against the scene's colliders and GUI text; with the Input System's keyboard and
// Unity.Collections' Allocator. Written from the plugin's calls, not from Unity's source.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61,
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        public HideFlags hideFlags;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            var aNull = a is null || a.destroyed;
            var bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public static T FindObjectOfType<T>() where T : Object
            => PlayerLoop.Live().SelectMany(go => go.components).OfType<T>().FirstOrDefault();

        public static void DontDestroyOnLoad(Object target)
        {
            // There is only one scene, so nothing is ever unloaded.
        }

        /// <summary>
        /// Here Destroy acts at once and, even when given a component, destroys its whole game
        /// object with every child. Unity waits until the end of the frame and, for a component,
        /// removes only that component.
        /// </summary>
        public static void Destroy(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null)
            {
                return;
            }
            foreach (Transform child in go.transform.children.ToList())
            {
                Destroy(child.gameObject);
            }
            foreach (var component in go.components.ToList())
            {
                PlayerLoop.Call(component, "OnDestroy");
                component.destroyed = true;
            }
            go.destroyed = true;
            go.transform.SetParent(null);
            PlayerLoop.objects.Remove(go);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            PlayerLoop.objects.Add(this);
        }

        public GameObject gameObject => this;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            PlayerLoop.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>()
        {
            var own = GetComponent<T>();
            return own != null ? own : transform.children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
        }

        public bool CompareTag(string other) => tag == other;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public string tag => gameObject.tag;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public bool CompareTag(string other) => gameObject.CompareTag(other);
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position;
        public Vector3 eulerAngles;
        public Vector3 forward = Vector3.forward;
        /// <summary>
        /// up is always world up and forward is a plain field, so neither follows eulerAngles; in
        /// Unity both turn with the object's rotation.
        /// </summary>
        public Vector3 up => Vector3.up;
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Collider : Component
    {
    }

    public class Camera : Behaviour
    {
    }

    public class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>
        /// Each yield waits exactly one frame, whatever it yields, because Current is never read.
        /// Unity honours yielded instructions such as WaitForSeconds.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            // It runs at once up to its first yield, and then once a frame.
            if (routine.MoveNext())
            {
                PlayerLoop.coroutines.Add(coroutine);
            }
            return coroutine;
        }
    }

    /// <summary>
    /// The engine's frame: the stand-in game calls Step about fifty times a second.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs before the scripts each frame: the network's received data.</summary>
        public static event Action BeforeUpdate;

        internal static IEnumerable<GameObject> Live() => objects.Where(o => !o.destroyed).ToList();

        internal static void Call(Component component, string message)
        {
            var type = component.GetType();
            if (!_messages.TryGetValue((type, message), out var method))
            {
                method = _messages[(type, message)] = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            }
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine($"[Error  : Unity] {type.Name}.{message}: {e.InnerException}");
            }
        }

        public static void Step()
        {
            BeforeUpdate?.Invoke();
            var behaviours = Live().SelectMany(o => o.components).OfType<MonoBehaviour>().Where(b => b.enabled).ToList();
            foreach (var b in behaviours.Where(b => !b.started))
            {
                b.started = true;
                Call(b, "Start");
            }
            foreach (var b in behaviours.Where(b => !b.destroyed))
            {
                Call(b, "Update");
            }
            foreach (var c in coroutines.ToList())
            {
                bool more;
                try
                {
                    more = !c.owner.destroyed && c.routine.MoveNext();
                }
                catch (Exception e)
                {
                    Console.WriteLine($"[Error  : Unity] coroutine: {e}");
                    more = false;
                }
                if (!more)
                {
                    coroutines.Remove(c);
                }
            }
            GUI.texts.Clear();
            foreach (var b in behaviours.Where(b => !b.destroyed))
            {
                Call(b, "OnGUI");
            }
            InputSystem.Keyboard.current.EndFrame();
        }
    }

    public static class Time
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static double _skipped;

        public static float realtimeSinceStartup => (float)(_clock.Elapsed.TotalSeconds + _skipped);

        /// <summary>The stand-in game's wait: lets that much time pass at once.</summary>
        public static void Skip(float seconds) => _skipped += seconds;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);

        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        /// <summary>
        /// A zero vector gives NaN components in this stub; Unity's normalized returns a zero
        /// vector instead.
        /// </summary>
        public Vector3 normalized => this * (1f / magnitude);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        /// <summary>
        /// A collider is hit when its position lies within half a unit of the ray, on a layer in
        /// the mask; the nearest one wins.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            // queryTriggerInteraction is never read here. In Unity it decides whether trigger
            // colliders can be hit.
            hitInfo = default;
            var dir = direction.normalized;
            var best = float.MaxValue;
            foreach (var collider in PlayerLoop.Live().SelectMany(o => o.components).OfType<Collider>())
            {
                var offset = collider.transform.position - origin;
                var along = Vector3.Dot(offset, dir);
                if ((layerMask & (1 << collider.gameObject.layer)) == 0 || along < 0 || along > maxDistance || along >= best
                    || (offset - dir * along).magnitude > 0.5f)
                {
                    continue;
                }
                best = along;
                hitInfo = new RaycastHit { collider = collider, distance = along };
            }
            return hitInfo.collider != null;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed, writable values here; Unity's Screen.width and height are read-only and report
        /// the real window size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    /// <summary>No renderer: each frame's boxes and labels are kept as text for the game's look.</summary>
    public static class GUI
    {
        internal static readonly List<string> texts = new List<string>();

        public static IReadOnlyList<string> Drawn => texts;

        public static void Box(Rect position, string text) => texts.Add(text);

        public static void Label(Rect position, string text) => texts.Add(text);
    }
}

namespace UnityEngine.Events
{
    /// <summary>Persistent calls, as set in the editor: a target and a method name, invoked by reflection.</summary>
    public abstract class UnityEventBase
    {
        private readonly List<(Object target, string method)> _calls = new List<(Object, string)>();

        public int GetPersistentEventCount() => _calls.Count;

        public Object GetPersistentTarget(int index) => _calls[index].target;

        public string GetPersistentMethodName(int index) => _calls[index].method;

        public void AddPersistentListener(Object target, string method) => _calls.Add((target, method));

        protected void InvokeCalls(object[] args)
        {
            foreach (var (target, method) in _calls.ToList())
            {
                var info = target.GetType().GetMethods().First(m => m.Name == method);
                info.Invoke(target, info.GetParameters().Length == 0 ? null : args);
            }
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void Invoke(T0 arg0) => InvokeCalls(new object[] { arg0 });
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public struct CallbackContext
        {
            public bool performed { get; set; }
        }
    }

    public class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    /// <summary>The stand-in game's press sets a key for one frame.</summary>
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        /// <summary>
        /// Only F1 and F2 exist on this keyboard; Unity's keyboard has a control for every key.
        /// </summary>
        public KeyControl f1Key { get; } = new KeyControl();
        public KeyControl f2Key { get; } = new KeyControl();

        /// <summary>Returns false for a key the game doesn't have.</summary>
        public bool Press(string key)
        {
            var control = key.ToUpperInvariant() switch { "F1" => f1Key, "F2" => f2Key, _ => null };
            if (control == null)
            {
                return false;
            }
            control.wasPressedThisFrame = true;
            return true;
        }

        internal void EndFrame()
        {
            f1Key.wasPressedThisFrame = false;
            f2Key.wasPressedThisFrame = false;
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid,
        None,
        Temp,
        TempJob,
        Persistent,
    }
}
