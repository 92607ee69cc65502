// Stand-in for the Unity engine's object model (UnityEngine.CoreModule): objects, game objects,
// components, behaviours and their messages, transforms, scenes, time, input and the frame loop.
// Not the engine: only what the plug-in calls, plus the host-side handles marked HOST.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        internal bool destroyed;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }

        static bool Alive(Object o) => !(o is null) && !o.destroyed;
        // A destroyed object counts as null, as in the engine.
        public static bool operator ==(Object a, Object b) => Alive(a) ? Alive(b) && ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        public static GameObject Instantiate(GameObject original, Transform parent) => Instantiate<GameObject>(original, parent);

        /// <summary>Clones the whole hierarchy of the original; references into it point at the clone.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
            root.name = source.name + "(Clone)";
            root.transform.SetParent(parent, false);
            GameObject.Wake(root);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer };
            copy.active = source.active;
            map[source] = copy;
            Transform st = source.transform, ct = copy.transform;
            map[st] = ct;
            ct.localPosition = st.localPosition;
            ct.localRotation = st.localRotation;
            ct.localScale = st.localScale;
            foreach (Component c in source.components.Skip(1))
                map[c] = copy.Attach(c.GetType());
            foreach (Transform child in st.children)
                CloneTree(child.gameObject, map).transform.SetParent(ct, false);
            return copy;
        }

        // Engine components copy all their data; scripts copy their public and [SerializeField] fields.
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is MonoBehaviour script) ((MonoBehaviour)to).enabled = script.enabled;
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object c) ? c : o;
            if (value is Array a)
            {
                Array copy = (Array)a.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }

        /// <summary>Immediate: OnDisable and OnDestroy run for awoken behaviours, children go too.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction is immediate here. Unity defers Destroy to the end of the current frame,
            // so there the object still answers as alive until then.
            if (!Alive(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c && !(c is Transform)) c.gameObject.Remove(c);
            else obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // A child marks its root as kept here. Unity only keeps root objects this way and logs
            // a warning for a child.
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>Components on active game objects only.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.live.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true, keepOnLoad;

        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
            Attach(typeof(Transform));
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == active) return;
            bool was = activeInHierarchy;
            if (!value) Disable(this);
            active = value;
            if (!was && activeInHierarchy) Wake(this);
        }

        internal Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = Attach(type);
            if (activeInHierarchy && c is MonoBehaviour mb) mb.Wake();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        // Awake (once) and OnEnable for every behaviour that is now active in the hierarchy.
        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToArray()) mb.Wake();
            foreach (Transform child in go.transform.children.ToArray()) Wake(child.gameObject);
        }

        static void Disable(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToArray())
                if (mb.awoken && mb.enabled) mb.Send("OnDisable");
            foreach (Transform child in go.transform.children.ToArray()) Disable(child.gameObject);
        }

        internal void Remove(Component c)
        {
            if (c is MonoBehaviour mb && mb.awoken)
            {
                if (mb.enabled && activeInHierarchy) mb.Send("OnDisable");
                mb.Send("OnDestroy");
            }
            components.Remove(c);
            c.destroyed = true;
        }

        internal void DestroyTree()
        {
            // Disabled once here, children included; inactive from then on, so nothing below disables again.
            Disable(this);
            active = false;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in components.Skip(1).ToArray()) Remove(c);
            transform.SetParent(null, false);
            transform.destroyed = destroyed = true;
            live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (value == isEnabled) return;
                isEnabled = value;
                if (this is MonoBehaviour mb && mb.awoken && gameObject.activeInHierarchy) mb.Send(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Start is never sent here. Unity calls it once before a behaviour's first Update.
        /// </summary>
        internal void Wake()
        {
            if (!awoken) { awoken = true; Send("Awake"); }
            if (enabled && !destroyed) Send("OnEnable");
        }

        /// <summary>Calls a message method by name, private ones too; an exception is logged, as the engine does.</summary>
        internal void Send(string message)
        {
            MethodInfo m = Find(GetType(), message);
            if (m == null || destroyed) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine("[Engine] " + GetType().Name + "." + message + ": " + e.InnerException); }
        }

        static MethodInfo Find(Type type, string message)
        {
            lock (messages)
            {
                if (messages.TryGetValue((type, message), out MethodInfo found)) return found;
                MethodInfo m = null;
                for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return messages[(type, message)] = m;
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            localRotation = newParent == null ? rot : Quaternion.Inverse(newParent.rotation) * rot;
            Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localRotation * Vector3.Scale(p, localScale) + localPosition;
            return parentTransform == null ? v : parentTransform.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(localRotation) * ((parentTransform == null ? p : parentTransform.InverseTransformPoint(p)) - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        /// <summary>
        /// Only direct children are matched, by exact name. Unity's Find also takes a path such as
        /// "a/b".
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Random
    {
        static System.Random rng = new System.Random();
        public static void InitState(int seed) => rng = new System.Random(seed);
        /// <summary>
        /// Always below 1 here, since NextDouble never reaches 1. Unity's Random.value may return
        /// 1.
        /// </summary>
        public static float value => (float)rng.NextDouble();
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
    }

    public enum KeyCode
    {
        /// <summary>
        /// Numbered from 0 in this order, so the values differ from Unity's, where for instance A
        /// is 97. Names still parse the same through Enum.Parse.
        /// </summary>
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    public static class Input
    {
        /// <summary>
        /// Keys are down only in the one frame after PressKey, so GetKey is true in that frame
        /// alone. Unity's GetKey stays true for every frame a key is held.
        /// </summary>
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        /// <summary>Held keys: in this stand-in, the keys pressed this frame.</summary>
        public static bool GetKey(KeyCode key) => down.Contains(key);
    }

    /// <summary>HOST: the engine's player loop, driven by the example and the tests.</summary>
    public static class EngineHost
    {
        /// <summary>HOST: Input.GetKeyDown(key) is true during the next frame.</summary>
        public static void PressKey(KeyCode key) => Input.pressed.Add(key);

        /// <summary>HOST: one frame: time moves on by dt, then FixedUpdate and Update of every live, active, enabled behaviour.</summary>
        public static void Frame(float dt = 0.02f)
        {
            Input.down.Clear();
            Input.down.UnionWith(Input.pressed);
            Input.pressed.Clear();
            Time.time += dt;
            Time.unscaledTime += dt;
            Run("FixedUpdate");
            Run("Update");
            Input.down.Clear();
        }

        static void Run(string message)
        {
            foreach (GameObject go in GameObject.live.ToArray())
                if (!go.destroyed && go.activeInHierarchy)
                    foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToArray())
                        if (mb.awoken && mb.enabled && !mb.destroyed) mb.Send(message);
        }

        /// <summary>HOST: ends the game: every object is destroyed, kept ones too. Time runs on.</summary>
        public static void Quit()
        {
            foreach (GameObject go in GameObject.live.ToArray())
                if (go.transform.parent == null) Object.Destroy(go);
        }
    }

    public static class LayerMask
    {
        /// <summary>HOST may name further layers.</summary>
        public static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene active = new Scene { name = "SampleScene" };
        public static Scene GetActiveScene() => active;

        /// <summary>Destroys the scene's roots that DontDestroyOnLoad does not keep.</summary>
        public static void LoadScene(string sceneName)
        {
            // The switch happens at once here. Unity's LoadScene finishes on the next frame, so
            // old objects there survive the rest of the current one.
            foreach (GameObject go in GameObject.live.ToArray())
                if (go.transform.parent == null && !go.keepOnLoad) Object.Destroy(go);
            active = new Scene { name = sceneName };
        }
    }
}

namespace UnityEngine.Rendering
{
    public class SortingGroup : Behaviour { }
}
