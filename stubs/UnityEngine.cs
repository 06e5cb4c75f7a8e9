// Stand-in for the Unity engine's core (UnityEngine, UnityEngine.Events, UnityEngine.Networking,
// UnityEngine.AddressableAssets): a small working object model with Unity's null semantics, the
// component lifecycle, transforms with rect layout, coroutines and one frame loop. It is not Unity:
// the host drives it by calling Engine.Frame() once per frame (see README).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string objectName;
        public virtual string name { get => objectName; set => objectName = value; }

        // A destroyed object compares equal to null and converts to false, as in Unity.
        public static implicit operator bool(Object value) => value is not null && !value.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool left = a, right = b;
            return !left || !right ? !left && !right : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other) || other is null && !this;
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object value)
        {
            if (value) Engine.pendingDestroy.Add(value);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (GameObject gameObject in Engine.objects.ToArray())
            {
                if (!gameObject || !gameObject.activeInHierarchy) continue;
                foreach (Component component in gameObject.components)
                    if (component is T found && (component is not Behaviour behaviour || behaviour.enabled)) return found;
            }
            return null;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class Sprite : Object
    {
        public Sprite(string name) => this.name = name;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        public int layer;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Engine.objects.Add(this);
            Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            // Every listed component exists before the first of them wakes.
            active = false;
            foreach (Type type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            SetActive(true);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Engine.Refresh(this);
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is Behaviour behaviour) Engine.Refresh(behaviour);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.components.OfType<T>());
            foreach (Transform child in node.children.ToArray()) Collect(child, includeInactive, found);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform node = transform; node is not null; node = node.parent)
                if (node.gameObject.GetComponent<T>() is T found && found != null) return found;
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool enabledSelf = true;
        internal bool awake;
        internal bool live;
        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                Engine.Refresh(this);
            }
        }
        public bool isActiveAndEnabled => live;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            // Runs to the first yield at once, then resumes once a frame after Update.
            if (routine.MoveNext()) Engine.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform value) => SetParent(value, true);
        public void SetParent(Transform value, bool worldPositionStays)
        {
            Vector3 world = position;
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
            // A RectTransform keeps its anchored values and may move, unlike Unity, which adjusts
            // it to keep its world position when worldPositionStays is true.
            if (worldPositionStays && this is not RectTransform) position = world;
            Engine.Refresh(gameObject);
        }

        public void SetAsLastSibling()
        {
            if (parentTransform is null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        // An object is a child of itself.
        public bool IsChildOf(Transform other)
        {
            for (Transform node = this; node is not null; node = node.parentTransform)
                if (ReferenceEquals(node, other)) return true;
            return false;
        }

        internal virtual Vector3 Origin => localPosition;
        public Vector3 position
        {
            get => parentTransform is null ? Origin : parentTransform.TransformPoint(Origin);
            set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Vector3 TransformPoint(Vector3 point)
        {
            // Rotation is not modelled: a point is only scaled and offset, unlike Unity's
            // TransformPoint, which also rotates it.
            Vector3 local = Origin + Vector3.Scale(localScale, point);
            return parentTransform is null ? local : parentTransform.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = (parentTransform is null ? point : parentTransform.InverseTransformPoint(point)) - Origin;
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 max = offsetMax;
                sizeDelta = max - value;
                anchoredPosition = value + Vector2.Scale(sizeDelta, pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 min = offsetMin;
                sizeDelta = value - min;
                anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
            }
        }

        // The anchors span a part of the parent's rect; a root's rect is its sizeDelta.
        private void Layout(out Vector2 size, out Vector2 origin)
        {
            if (parent is not RectTransform parentRect)
            {
                size = sizeDelta;
                origin = anchoredPosition;
                return;
            }
            Rect area = parentRect.rect;
            Vector2 low = area.min + Vector2.Scale(anchorMin, area.size);
            Vector2 high = area.min + Vector2.Scale(anchorMax, area.size);
            size = high - low + sizeDelta;
            origin = low + Vector2.Scale(high - low, pivot) + anchoredPosition;
        }

        public Rect rect
        {
            get
            {
                Layout(out Vector2 size, out _);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        internal override Vector3 Origin
        {
            get
            {
                Layout(out _, out Vector2 origin);
                return origin;
            }
        }
    }

    public sealed class Canvas : Behaviour
    {
        public bool overrideSorting;
        public int sortingOrder;
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform node = transform.parent; node is not null; node = node.parent)
                    if (node.GetComponent<Canvas>() is Canvas canvas) top = canvas;
                return top;
            }
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        /// <summary>
        /// This clock advances by FrameStep per Engine.Frame and not with real time, unlike Unity's
        /// unscaledTime.
        /// </summary>
        public static float unscaledTime { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>
        /// Only the innermost exception is written to the console, unlike Unity, which logs the
        /// exception it is given.
        /// </summary>
        public static void LogException(Exception exception) => Console.WriteLine("[Exception] " + exception.GetBaseException());
    }

    /// <summary>
    /// The host's entry to the engine: one call runs one frame. Reset clears the world between
    /// sessions (tests).
    /// </summary>
    public static class Engine
    {
        public const float FrameStep = 1f / 60f;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static IEnumerable<GameObject> Roots => objects.Where(value => value && value.transform.parent is null);

        public static void Frame()
        {
            Time.frameCount++;
            Time.unscaledTime += FrameStep;
            foreach (GameObject gameObject in objects.ToArray())
                foreach (Component component in gameObject.components.ToArray())
                    if (component is Behaviour { live: true } behaviour && behaviour) Send(behaviour, "Update");
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                bool running;
                if (!coroutine.owner || !coroutine.owner.gameObject.activeInHierarchy) running = false;
                else
                {
                    try { running = coroutine.routine.MoveNext(); }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                        running = false;
                    }
                }
                if (!running) coroutines.Remove(coroutine);
            }
            Rewired.ReInput.EndFrame();
            FlushDestroyed();
        }

        public static void DestroyImmediate(Object value)
        {
            Object.Destroy(value);
            FlushDestroyed();
        }

        /// <summary>
        /// Destroys every object at once, then clears the engine's clock and tables.
        /// </summary>
        public static void Reset()
        {
            pendingDestroy.AddRange(objects.Where(value => value && value.transform.parent is null));
            FlushDestroyed();
            objects.Clear();
            coroutines.Clear();
            Time.frameCount = 0;
            Time.unscaledTime = 0f;
        }

        private static void FlushDestroyed()
        {
            while (pendingDestroy.Count > 0)
            {
                Object value = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                if (!value) continue;
                if (value is GameObject gameObject) DestroyTree(gameObject);
                else if (value is Component component) DestroyComponent(component);
                else value.destroyed = true;
            }
        }

        private static void DestroyTree(GameObject gameObject)
        {
            gameObject.SetActive(false);
            foreach (Transform child in gameObject.transform.children.ToArray()) DestroyTree(child.gameObject);
            foreach (Component component in gameObject.components.ToArray()) DestroyComponent(component);
            gameObject.transform.parent = null;
            gameObject.destroyed = true;
            objects.Remove(gameObject);
        }

        private static void DestroyComponent(Component component)
        {
            if (component is Behaviour behaviour)
            {
                if (behaviour.live)
                {
                    behaviour.live = false;
                    Send(behaviour, "OnDisable");
                }
                if (behaviour.awake) Send(behaviour, "OnDestroy");
            }
            component.destroyed = true;
            if (component is not Transform) component.gameObject.components.Remove(component);
        }

        internal static void Refresh(GameObject gameObject)
        {
            foreach (Component component in gameObject.components.ToArray())
                if (component is Behaviour behaviour) Refresh(behaviour);
            foreach (Transform child in gameObject.transform.children.ToArray()) Refresh(child.gameObject);
        }

        // Awake waits until the object is active in the hierarchy; OnEnable/OnDisable follow the
        // behaviour's effective state.
        internal static void Refresh(Behaviour behaviour)
        {
            if (behaviour.destroyed || !behaviour.gameObject.activeInHierarchy)
            {
                if (!behaviour.live) return;
                behaviour.live = false;
                Send(behaviour, "OnDisable");
                return;
            }
            if (!behaviour.awake)
            {
                behaviour.awake = true;
                Send(behaviour, "Awake");
            }
            bool live = behaviour.enabled && behaviour.gameObject.activeInHierarchy;
            if (live == behaviour.live) return;
            behaviour.live = live;
            Send(behaviour, live ? "OnEnable" : "OnDisable");
        }

        // Messages are found by name, private ones included.
        internal static void Send(Behaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type current = type; current != null && method == null; current = current.BaseType)
                    method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException exception) { Debug.LogException(exception.InnerException); }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 up => new Vector2(0f, 1f);
        public static Vector2 right => new Vector2(1f, 0f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object other) => other is Vector2 vector && this == vector;
        public override int GetHashCode() => (x, y).GetHashCode();
        public static implicit operator Vector3(Vector2 value) => new Vector3(value.x, value.y, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public Vector2 min => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
    }

    public static class Mathf
    {
        public static float Abs(float value) => Math.Abs(value);
        public static float Max(params float[] values) => values.Max();
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(params float[] values) => values.Min();
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static int FloorToInt(float value) => (int)Math.Floor(value);
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1e-5f);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        private readonly List<(Object target, string method)> persistent = new List<(Object, string)>();
        /// <summary>
        /// A listener stored with the event as a prefab sets it: a target object and a method name.
        /// </summary>
        public void AddPersistentListener(Object target, string methodName) => persistent.Add((target, methodName));
        public int GetPersistentEventCount() => persistent.Count;
        public string GetPersistentMethodName(int index) => persistent[index].method;

        protected void InvokePersistent(object[] arguments)
        {
            foreach ((Object target, string method) in persistent.ToArray())
            {
                if (!target) continue;
                MethodInfo handler = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, arguments.Select(argument => argument.GetType()).ToArray(), null);
                handler?.Invoke(target, arguments);
            }
        }
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke()
        {
            InvokePersistent(Array.Empty<object>());
            foreach (UnityAction listener in listeners.ToArray()) listener();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void Invoke(T0 arg0)
        {
            InvokePersistent(new object[] { arg0 });
            foreach (UnityAction<T0> listener in listeners.ToArray()) listener(arg0);
        }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; set; }
    }

    public static class NetworkClient
    {
        public static bool active { get; set; }
    }

    public class NetworkWriter
    {
        private readonly List<byte> bytes = new List<byte>();
        public void Write(byte value) => bytes.Add(value);
        public void Write(int value) => bytes.AddRange(BitConverter.GetBytes(value));
        public byte[] ToArray() => bytes.ToArray();
    }

    public readonly struct NetworkHash128
    {
        private readonly string value;
        public NetworkHash128(string value) => this.value = value;
        public bool IsValid() => !string.IsNullOrEmpty(value);
        public bool Equals(NetworkHash128 other) => value == other.value;
    }

    public sealed class NetworkIdentity : Behaviour
    {
        public NetworkHash128 assetId;
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    internal sealed class AsyncOperation
    {
        internal object key;
        internal int doneFrame;
        internal bool released;
        internal AsyncOperationStatus status;
        internal object result;
    }

    public readonly struct AsyncOperationHandle<T>
    {
        internal readonly AsyncOperation operation;
        internal AsyncOperationHandle(AsyncOperation operation) => this.operation = operation;
        public bool IsValid() => operation != null && !operation.released;
        public bool IsDone => Status != AsyncOperationStatus.None;
        /// <summary>
        /// A load here completes LoadFrames frames after LoadAssetAsync and only when Status is
        /// read, unlike Unity's Addressables, which load in the background.
        /// </summary>
        public T Result => IsDone && operation.result is T result ? result : default;
        // The load completes on a later frame, from the asset table as it is then.
        public AsyncOperationStatus Status
        {
            get
            {
                if (operation.status == AsyncOperationStatus.None && Time.frameCount >= operation.doneFrame)
                {
                    operation.status = AddressableAssets.Addressables.table.TryGetValue(operation.key, out object asset) && asset is T
                        ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
                    operation.result = asset;
                }
                return operation.status;
            }
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        /// <summary>The host's asset table: key to asset.</summary>
        public static readonly Dictionary<object, object> table = new Dictionary<object, object>();
        /// <summary>How many frames a load takes.</summary>
        private const int LoadFrames = 2;

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) =>
            new AsyncOperationHandle<T>(new AsyncOperation { key = key, doneFrame = Time.frameCount + LoadFrames });
        public static void Release<T>(AsyncOperationHandle<T> handle) => handle.operation.released = true;
    }

    public class AssetReference
    {
        public AssetReference(string key) => RuntimeKey = key;
        public object RuntimeKey { get; }
        /// <summary>
        /// Any non-empty string counts as a valid key here, unlike Unity's Addressables, whose
        /// check requires a parsable GUID.
        /// </summary>
        public bool RuntimeKeyIsValid() => RuntimeKey is string key && key.Length > 0;
    }
}
