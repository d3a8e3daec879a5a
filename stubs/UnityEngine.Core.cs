// Stand-in for the Unity engine's object model (UnityEngine): objects that compare equal to null
// once destroyed, game objects with components and parented transforms, behaviours whose
// message methods the frame loop calls, the clock, and the frame loop itself (EngineLoop), which
// does what the engine's player loop would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Object
    {
        private static int s_nextId;
        private readonly int _instanceId = ++s_nextId;
        internal bool _destroyed;

        public string name { get; set; } = string.Empty;

        public int GetInstanceID() => _instanceId;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && _destroyed;
        public override int GetHashCode() => _instanceId;
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Destroys now, or after the given delay in seconds of game time.</summary>
        public static void Destroy(Object obj, float delay = 0f)
        {
            if (obj is null)
            {
                return;
            }
            if (delay > 0f)
            {
                EngineLoop.DestroyLater(obj, Time.time + delay);
                return;
            }
            // Destroys at once, as Unity's DestroyImmediate would; Unity's Destroy with no delay
            // waits until the end of the current frame, so in this stub the object compares equal
            // to null straight after the call.
            obj.DestroyNow();
        }

        /// <summary>
        /// Does nothing in this stub; Unity keeps the object through scene loads, while
        /// EngineLoop.Reset here destroys every root object all the same.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)original.CloneObject(parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)original.CloneObject(null);
            GameObject go = copy as GameObject ?? (copy as Component)?.gameObject;
            if (go != null)
            {
                go.transform.SetPositionAndRotation(position, rotation);
            }
            return copy;
        }

        internal virtual void DestroyNow() { _destroyed = true; }

        internal virtual Object CloneObject(Transform parent) => (Object)MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            s_all.Add(this);
            _transform = AddComponent<Transform>();
        }

        private readonly Transform _transform;

        public Transform transform => _transform;
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            // A box collider is always added, a flat one for Quad; Unity gives Sphere a
            // SphereCollider, Capsule and Cylinder a CapsuleCollider, Plane and Quad a
            // MeshCollider, and adds a MeshFilter too.
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f) : Vector3.one;
            return go;
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }
            _activeSelf = value;
            foreach (Behaviour behaviour in GetComponentsInChildren<Behaviour>(true))
            {
                behaviour.RefreshEnabledState();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            _components.Add(component);
            if (component is ParticleSystem)
            {
                AddComponent<ParticleSystemRenderer>();
            }
            component.OnAdded();
            return component;
        }

        public T GetComponent<T>() => (T)(object)_components.FirstOrDefault(c => c is T && !c._destroyed);
        public Component GetComponent(Type type) => _components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c._destroyed);
        public T[] GetComponents<T>() => _components.Where(c => c is T && !c._destroyed).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            List<Component> found = new List<Component>();
            CollectInChildren(type, includeInactive, found);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T component = t.gameObject.GetComponent<T>();
                if (component != null)
                {
                    return component;
                }
            }
            return default(T);
        }

        private void CollectInChildren(Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            found.AddRange(_components.Where(c => type.IsInstanceOfType(c) && !c._destroyed));
            foreach (Transform child in transform._children.ToArray())
            {
                child.gameObject.CollectInChildren(type, includeInactive, found);
            }
        }

        internal override void DestroyNow()
        {
            if (_destroyed)
            {
                return;
            }
            foreach (Transform child in transform._children.ToArray())
            {
                child.gameObject.DestroyNow();
            }
            transform.SetParent(null, true);
            foreach (Component component in _components.ToArray().Reverse())
            {
                component.DestroyNow();
            }
            _destroyed = true;
            s_all.Remove(this);
        }

        internal override Object CloneObject(Transform parent)
        {
            // The copy keeps the original's name, unlike Unity, which appends (Clone) to it.
            GameObject copy = new GameObject(name);
            copy.layer = layer;
            copy._activeSelf = _activeSelf;
            Transform t = copy.transform;
            t.SetParent(parent, false);
            t.localPosition = transform.localPosition;
            t.localRotation = transform.localRotation;
            t.localScale = transform.localScale;
            foreach (Component component in _components.Skip(1).Where(c => !c._destroyed))
            {
                // Each component is a shallow copy, so its fields that point into the original's
                // hierarchy still point there; Unity repoints such references to the matching
                // objects of the copy.
                Component clone = component.CloneComponent();
                clone.Attach(copy);
                copy._components.Add(clone);
                clone.OnAdded();
            }
            foreach (Transform child in transform._children.ToArray())
            {
                child.gameObject.CloneObject(t);
            }
            return copy;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        private GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public new string name { get => _gameObject.name; set => _gameObject.name = value; }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void Attach(GameObject go) { _gameObject = go; }

        internal virtual void OnAdded() { }

        internal virtual Component CloneComponent() => (Component)MemberwiseClone();

        internal override void DestroyNow()
        {
            if (_destroyed)
            {
                return;
            }
            _destroyed = true;
            _gameObject?._components.Remove(this);
        }

        internal override Object CloneObject(Transform parent) => ((GameObject)gameObject.CloneObject(parent)).GetComponent(GetType());
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool _wasActive;

        public bool enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                RefreshEnabledState();
            }
        }

        public bool isActiveAndEnabled => _enabled && !_destroyed && gameObject.activeInHierarchy;

        internal virtual void RefreshEnabledState() { }
    }

    /// <summary>
    /// A script: the frame loop calls its Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate,
    /// OnGUI, OnDisable and OnDestroy methods, found by name whatever their access, as the engine
    /// does.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool _started;

        internal override void OnAdded()
        {
            _wasActive = false;
            _started = false;
            EngineLoop.s_behaviours.Add(this);
            // A behaviour added to an inactive object gets no Awake here, not even when the object
            // is later activated, whereas Unity calls Awake when it first becomes active.
            if (gameObject.activeInHierarchy)
            {
                SendMessageToSelf("Awake");
                RefreshEnabledState();
            }
        }

        internal override void RefreshEnabledState()
        {
            bool active = isActiveAndEnabled;
            if (active == _wasActive)
            {
                return;
            }
            _wasActive = active;
            SendMessageToSelf(active ? "OnEnable" : "OnDisable");
        }

        internal override void DestroyNow()
        {
            if (_destroyed)
            {
                return;
            }
            if (_wasActive)
            {
                _wasActive = false;
                SendMessageToSelf("OnDisable");
            }
            SendMessageToSelf("OnDestroy");
            EngineLoop.s_behaviours.Remove(this);
            base.DestroyNow();
        }

        internal bool SendMessageToSelf(string message)
        {
            MethodInfo method = FindMessage(GetType(), message);
            if (method == null)
            {
                return false;
            }
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine("Exception in " + GetType().Name + "." + message + ": " + ex.InnerException);
            }
            return true;
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (s_messages.TryGetValue((type, message), out MethodInfo cached))
            {
                return cached;
            }
            MethodInfo found = null;
            for (Type t = type; t != null && found == null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            s_messages[(type, message)] = found;
            return found;
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => _parent; set => SetParent(value, true); }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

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

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 local) => position + rotation * Vector3.Scale(lossyScale, local);

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (world - position);
            Vector3 scale = lossyScale;
            return new Vector3(Divide(local.x, scale.x), Divide(local.y, scale.y), Divide(local.z, scale.z));
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            _parent?._children.Remove(this);
            _parent = newParent;
            _parent?._children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
            foreach (Behaviour behaviour in gameObject.GetComponentsInChildren<Behaviour>(true))
            {
                behaviour.RefreshEnabledState();
            }
        }

        private static float Divide(float value, float scale) => Math.Abs(scale) < 1e-9f ? 0f : value / scale;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// The engine's player loop, run by the host: each Step advances the clock and calls the live
    /// behaviours as the engine does each frame (FixedUpdate, Update, LateUpdate, the camera
    /// callbacks, OnGUI with a Repaint event), then runs the built-in simulation of particles and
    /// sound and the delayed destroys.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object Target, float At)> s_pendingDestroys = new List<(Object, float)>();

        internal static void DestroyLater(Object target, float at) => s_pendingDestroys.Add((target, at));

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            // FixedUpdate runs once per step with the frame's own delta; Unity keeps
            // fixedDeltaTime at a set step (0.02 by default) and runs FixedUpdate zero or more
            // times a frame to keep up.
            Time.fixedDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.frameCount++;

            MonoBehaviour[] live = s_behaviours.ToArray();
            foreach (MonoBehaviour behaviour in live)
            {
                if (behaviour.isActiveAndEnabled && !behaviour._started)
                {
                    behaviour._started = true;
                    behaviour.SendMessageToSelf("Start");
                }
            }
            Send(live, "FixedUpdate");
            Send(live, "Update");
            Send(live, "LateUpdate");
            Camera.RenderAll();
            GUI.s_drawn.Clear();
            // Only one Repaint event is sent per step; Unity calls OnGUI at least twice a frame,
            // Layout before Repaint, and once more for each input event.
            Event.current = new Event { type = EventType.Repaint };
            Send(live, "OnGUI");
            Event.current = null;

            foreach (ParticleSystem particles in Resources.FindObjectsOfTypeAll<ParticleSystem>())
            {
                particles.Simulate(deltaTime);
            }
            for (int i = s_pendingDestroys.Count - 1; i >= 0; i--)
            {
                if (Time.time >= s_pendingDestroys[i].At)
                {
                    Object target = s_pendingDestroys[i].Target;
                    s_pendingDestroys.RemoveAt(i);
                    Object.Destroy(target);
                }
            }
        }

        /// <summary>Destroys every object, as when the host quits; the next world starts empty.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go != null && go.transform.parent == null)
                {
                    Object.Destroy(go);
                }
            }
            s_pendingDestroys.Clear();
            Camera.onPreCull = null;
            Camera.onPostRender = null;
        }

        private static void Send(MonoBehaviour[] live, string message)
        {
            foreach (MonoBehaviour behaviour in live)
            {
                if (behaviour.isActiveAndEnabled)
                {
                    behaviour.SendMessageToSelf(message);
                }
            }
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and prefabs included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            if (typeof(T) == typeof(GameObject))
            {
                return GameObject.s_all.Where(g => !g._destroyed).Cast<T>().ToArray();
            }
            return GameObject.s_all.ToArray().SelectMany(g => g._components).OfType<T>().Where(c => !c._destroyed).ToArray();
        }
    }
}
