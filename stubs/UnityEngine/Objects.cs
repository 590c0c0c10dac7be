// Stand-in for the Unity engine's object model (UnityEngine.CoreModule): objects with Unity's null
// rules, game objects with components and transforms, Instantiate and Destroy, and the MonoBehaviour
// life cycle. Engine is this stand-in's own frame loop, which the host part drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;

        public virtual string name { get; set; }

        // A destroyed object compares equal to null and is false, as in Unity.
        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Engine.Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Engine.Clone(original, null, position, rotation);

        /// <summary>Destroyed at the end of the frame.</summary>
        public static void Destroy(Object obj) { if (obj) Engine.s_toDestroy.Add(obj); }
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            if (go) go.transform.root.gameObject.m_dontDestroy = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_dontDestroy;
        internal bool m_active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            Engine.s_objects.Add(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components)
            {
                if (type == typeof(RectTransform)) { m_components[0] = new RectTransform { m_gameObject = this }; continue; }
                AddComponent(type);
            }
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Here deactivating calls no callbacks, and activating runs only Awake for scripts
            // that have not had it yet. Unity also calls OnDisable and OnEnable on enabled
            // scripts.
            if (m_active == value) return;
            m_active = value;
            if (value) Engine.Awaken(this);
        }

        internal void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy && Engine.s_building == 0) Engine.Awaken(component);
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.m_components.OfType<T>());
            foreach (Transform child in go.transform.m_children.ToList()) Collect(child.gameObject, found, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            // This walk looks at inactive parents as well. Unity's GetComponentInParent, by
            // default, returns only components on active game objects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// In this stub, setting this is a plain store. Unity calls OnEnable or OnDisable when it
        /// changes.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => this && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;
        internal readonly List<Invocation> m_invokes = new List<Invocation>();

        internal class Invocation
        {
            public string Method;
            public float Next;
            public float Repeat;
        }

        /// <summary>Calls the named method (private ones too) after <paramref name="time"/> seconds,
        /// then every <paramref name="repeatRate"/> seconds.</summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            m_invokes.Add(new Invocation { Method = methodName, Next = Time.time + time, Repeat = repeatRate });
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root => m_parent == null ? this : m_parent.root;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 position = this.position, scale = lossyScale;
            Quaternion rotation = this.rotation;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                Vector3 parentScale = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            }
            if (Engine.s_building == 0) Engine.Awaken(gameObject);
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix =>
            (m_parent == null ? Matrix4x4.identity : m_parent.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        /// <summary>A child by name, or by a path of names such as "a/b".</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.m_children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>This stand-in's frame loop: the host steps it, and it runs the life cycle.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<Object> s_toDestroy = new List<Object>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        internal static int s_building;

        /// <summary>Every live game object, prefabs and inactive ones included.</summary>
        public static IReadOnlyList<GameObject> Objects => s_objects.ToList();

        /// <summary>One frame: Start for new scripts, Update, due invokes, then deferred destroys.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            // Each frame here runs only Start, Update and due invokes. LateUpdate, FixedUpdate and
            // coroutines are never called, unlike Unity.
            List<MonoBehaviour> running = s_behaviours.ToList();
            foreach (MonoBehaviour b in running)
                if (b.isActiveAndEnabled && !b.m_started) { b.m_started = true; Call(b, "Start"); }
            foreach (MonoBehaviour b in running)
                if (b.isActiveAndEnabled && b.m_started) Call(b, "Update");
            foreach (MonoBehaviour b in running)
                foreach (MonoBehaviour.Invocation invoke in b.m_invokes.ToList())
                    if (b && b.gameObject.activeInHierarchy && Time.time >= invoke.Next)
                    {
                        invoke.Next += invoke.Repeat;
                        Call(b, invoke.Method);
                    }
            FlushDestroyed();
        }

        internal static void FlushDestroyed()
        {
            List<Object> due = s_toDestroy.ToList();
            s_toDestroy.Clear();
            foreach (Object o in due) DestroyNow(o);
        }

        /// <summary>A scene load: everything but the DontDestroyOnLoad objects goes.</summary>
        public static void LoadScene()
        {
            foreach (GameObject go in s_objects.Where(g => g.transform.parent == null && !g.m_dontDestroy).ToList()) DestroyNow(go);
        }

        /// <summary>Quitting: every object is destroyed.</summary>
        public static void Quit()
        {
            // Here the objects are destroyed without OnApplicationQuit being called first, as
            // Unity does.
            foreach (GameObject go in s_objects.Where(g => g.transform.parent == null).ToList()) DestroyNow(go);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToList()) DestroyNow(child.gameObject);
                foreach (Component c in go.m_components.ToList()) DestroyNow(c);
                go.transform.m_parent?.m_children.Remove(go.transform);
                go.m_destroyed = true;
                go.transform.m_destroyed = true;
                s_objects.Remove(go);
                return;
            }
            // Passing a Transform alone does nothing here. Unity logs an error instead, saying the
            // transform of a game object cannot be destroyed.
            if (obj is Transform) return;
            var component = (Component)obj;
            if (component is MonoBehaviour b && b.m_awoken)
            {
                Call(b, "OnDestroy");
                s_behaviours.Remove(b);
            }
            component.gameObject.m_components.Remove(component);
            component.m_destroyed = true;
        }

        internal static void Awaken(GameObject go)
        {
            if (!go || !go.activeInHierarchy) return;
            foreach (Component c in go.m_components.ToList()) Awaken(c);
            foreach (Transform child in go.transform.m_children.ToList()) Awaken(child.gameObject);
        }

        internal static void Awaken(Component component)
        {
            if (!(component is MonoBehaviour b) || b.m_awoken || !b) return;
            b.m_awoken = true;
            s_behaviours.Add(b);
            Call(b, "Awake");
        }

        /// <summary>Runs a method by name, private or inherited; an exception is logged, as Unity does.</summary>
        private static void Call(MonoBehaviour target, string method)
        {
            Type type = target.GetType();
            if (!s_methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                s_methods[(type, method)] = info;
            }
            if (info == null) return;
            try { info.Invoke(target, null); }
            catch (TargetInvocationException e) { System.Console.WriteLine($"[Error  : Unity] {type.Name}.{method}: {e.InnerException}"); }
        }

        // ----- Instantiate

        internal static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            // Here anything other than a game object or component throws. Unity can instantiate
            // any engine object, such as a ScriptableObject.
            GameObject source = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new ArgumentException("Only game objects and components can be instantiated here");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            s_building++;
            GameObject copy;
            try
            {
                copy = CopyTree(source, map);
                foreach (KeyValuePair<object, object> pair in map.ToList())
                    if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, c.GetType(), map);
                copy.name = source.name + "(Clone)";
                if (parent != null) copy.transform.SetParent(parent, false);
                if (position.HasValue) copy.transform.position = position.Value;
                if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            }
            finally { s_building--; }
            Awaken(copy);
            return original is GameObject ? (T)(object)copy : (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name);
            copy.m_active = source.activeSelf;
            map[source] = copy;
            Transform from = source.transform, to;
            if (from is RectTransform rect)
            {
                to = new RectTransform { m_gameObject = copy, anchorMin = rect.anchorMin, anchorMax = rect.anchorMax,
                    pivot = rect.pivot, anchoredPosition = rect.anchoredPosition, sizeDelta = rect.sizeDelta };
                copy.m_components[0] = to;
            }
            else to = copy.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            map[from] = to;
            foreach (Component c in source.m_components.Skip(1))
            {
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(made);
                map[c] = made;
            }
            foreach (Transform child in from.m_children.ToList())
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.m_parent = to;
                to.m_children.Add(childCopy.transform);
            }
            return copy;
        }

        // Every field the type declares, down to (not into) the engine's own base classes.
        private static void CopyFields(object from, object to, Type type, Dictionary<object, object> map)
        {
            // Every declared field is copied here, private and non-serialized ones included.
            // Unity's Instantiate copies only serialized fields: public ones and those marked
            // SerializeField. Unity leaves the rest at the values the new object's own
            // initializers give.
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                 && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (TryCopy(field.GetValue(from), field.FieldType, map, out object value)) field.SetValue(to, value);
        }

        /// <summary>Object references inside the copied hierarchy point to the copies, plain data and
        /// [Serializable] classes are copied deeply, anything else keeps the new object's own value.</summary>
        private static bool TryCopy(object value, Type declared, Dictionary<object, object> map, out object copy)
        {
            copy = value;
            if (value == null) return !typeof(Delegate).IsAssignableFrom(declared);
            if (value is Object o) { copy = map.TryGetValue(o, out object mapped) ? mapped : o; return true; }
            Type type = value.GetType();
            if (type.IsValueType || value is string) return true;
            if (value is Delegate) return false;
            if (map.TryGetValue(value, out object done)) { copy = done; return true; }
            if (value is Array array)
            {
                var made = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = made;
                for (int i = 0; i < array.Length; i++)
                    if (TryCopy(array.GetValue(i), type.GetElementType(), map, out object item)) made.SetValue(item, i);
                copy = made;
                return true;
            }
            if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(List<>) || type.GetGenericTypeDefinition() == typeof(Dictionary<,>)))
            {
                object made = Activator.CreateInstance(type);
                map[value] = made;
                // Here a dictionary is copied with its keys and values as they are, with no
                // remapping to the copies. Unity's serializer does not serialize dictionaries, so
                // a Unity clone keeps its own.
                if (value is IDictionary dictionary)
                    foreach (DictionaryEntry entry in dictionary) ((IDictionary)made)[entry.Key] = entry.Value;
                else
                    foreach (object item in (IList)value)
                        ((IList)made).Add(TryCopy(item, type.GetGenericArguments()[0], map, out object element) ? element : null);
                copy = made;
                return true;
            }
            if (!type.IsDefined(typeof(SerializableAttribute), false) || type.Assembly == typeof(object).Assembly) return false;
            object data = Activator.CreateInstance(type, true);
            map[value] = data;
            CopyFields(value, data, type, map);
            copy = data;
            return true;
        }
    }
}
