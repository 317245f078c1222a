// Stand-in for the Unity engine's object model: objects and Unity's null rule, game objects,
// components and behaviours with their messages, Instantiate (cloning a whole hierarchy as Unity
// does), Destroy, coroutines, and the frame loop that the game stand-in's start drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class Object
    {
        internal static readonly List<Object> all = new List<Object>();
        static int lastId;
        readonly int id = ++lastId;
        string objectName = "";
        internal bool destroyed;

        public Object() { all.Add(this); }

        public virtual string name { get { return objectName; } set { objectName = value; } }
        public int GetInstanceID() { return id; }

        /// <summary>Unity's null rule: a destroyed object equals null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Clone(original, null, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Clone(original, parent, false, Vector3.zero, Quaternion.identity);
        }

        /// <summary>Destroyed at the end of the frame, or once t seconds have passed.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj != null) PlayerLoop.destroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.Root.gameObject.keepOnLoad = true;
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            all.Remove(this);
        }

        // ---- cloning: the hierarchy, then the serialized fields, then Awake

        static T Clone<T>(T original, Transform parent, bool place, Vector3 position, Quaternion rotation) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(source, map);
            foreach (var pair in map.Where(p => p.Key is Component).ToList())
            {
                CopyFields(pair.Key, pair.Value, typeof(Component), map);
            }
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            if (place)
            {
                copy.transform.position = position;
                copy.transform.rotation = rotation;
            }
            foreach (var go in map.Values.OfType<GameObject>()) go.asset = false;
            copy.Awaken();
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            // Kept out of the world (as an asset) until the whole clone is ready for Awake.
            var go = new GameObject(source.name, true) { layer = source.layer, asset = true };
            go.activeSelf = source.activeSelf;
            map[source] = go;
            foreach (var c in source.components)
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(cc);
                map[c] = cc;
            }
            foreach (var child in source.transform.children)
            {
                CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
            }
            return go;
        }

        /// <summary>Copies the public and [SerializeField] fields of serializable types, as Unity does.</summary>
        static void CopyFields(object from, object to, Type stop, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != stop && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !f.IsNotSerialized && Serializable(f.FieldType))
                    {
                        f.SetValue(to, CloneValue(f.GetValue(from), map));
                    }
                }
            }
        }

        static bool Serializable(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]);
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
                || (t.IsValueType && t.Namespace == "UnityEngine")
                || (t.IsClass && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && t.Namespace?.StartsWith("System") != true);
        }

        /// <summary>References into the cloned hierarchy point at the clones; [Serializable] classes are copied.</summary>
        static object CloneValue(object v, Dictionary<Object, Object> map)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (v is Array a)
            {
                var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) arr.SetValue(CloneValue(a.GetValue(i), map), i);
                return arr;
            }
            if (v is IList list)
            {
                var l = (IList)Activator.CreateInstance(v.GetType());
                foreach (var e in list) l.Add(CloneValue(e, map));
                return l;
            }
            var copy = Activator.CreateInstance(v.GetType(), true);
            CopyFields(v, copy, typeof(object), map);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad, asset;
        public int layer;
        public bool activeSelf { get; internal set; } = true;
        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var t in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(t);
        }

        internal GameObject(string name, bool bare) { this.name = name; }

        public bool activeInHierarchy
        {
            get { return !asset && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>A prefab asset is in no scene; anything in the world is.</summary>
        public Scene scene { get { return new Scene(!transform.Root.gameObject.asset); } }

        public void SetActive(bool value)
        {
            activeSelf = value;
            Awaken();
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is Transform t) transform = t;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            Awaken();
            return c;
        }

        /// <summary>Awake for every behaviour in this hierarchy that is now active and hasn't had it.</summary>
        internal void Awaken()
        {
            if (!activeInHierarchy) return;
            // Only Awake is sent in this stub; Unity follows Awake with OnEnable and sends
            // OnEnable or OnDisable on SetActive and enabled changes, which this stub never sends.
            foreach (var b in components.OfType<MonoBehaviour>().Where(b => !b.awoken).ToList())
            {
                b.awoken = true;
                PlayerLoop.Send(b, "Awake");
            }
            foreach (var child in transform.children.ToList()) child.gameObject.Awaken();
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>
        /// Inactive objects are searched too here; Unity's GetComponentInParent without
        /// includeInactive skips inactive game objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyNow();
            foreach (var c in components.ToList()) c.DestroyNow();
            transform.parent?.children.Remove(transform);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            gameObject.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        /// <summary>
        /// No check is made for an inactive game object here; Unity refuses to start a coroutine on
        /// one and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            if (c.Step()) PlayerLoop.coroutines.Add(c);
            return c;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (awoken) PlayerLoop.Send(this, "OnDestroy");
            base.DestroyNow();
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float wakeAt;
        internal int steppedFrame;

        /// <summary>Runs to the next yield; a nested IEnumerator runs first. False once finished.</summary>
        internal bool Step()
        {
            steppedFrame = Time.frameCount;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                try
                {
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                }
                catch (Exception e) { Debug.LogException(e); return false; }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                // Any other yielded value, a Coroutine included, waits only until the next frame
                // here, while Unity waits for a yielded Coroutine to finish.
                wakeAt = top.Current is WaitForSeconds w ? Time.time + w.seconds : 0f;
                return true;
            }
            return false;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class Transform : Component
    {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        Transform parentField;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get { return parentField; } }
        internal Transform Root { get { return parentField == null ? this : parentField.Root; } }

        public Vector3 position
        {
            get { return parentField == null ? localPosition : parentField.TransformPoint(localPosition); }
            set { localPosition = parentField == null ? value : parentField.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentField == null ? localRotation : parentField.rotation * localRotation; }
            set { localRotation = parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value; }
        }

        public Vector3 lossyScale { get { return parentField == null ? localScale : Vector3.Scale(parentField.lossyScale, localScale); } }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public Vector3 TransformPoint(Vector3 p) { return position + rotation * Vector3.Scale(lossyScale, p); }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(l.x / s.x, l.y / s.y, l.z / s.z);
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentField?.children.Remove(this);
            parentField = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            gameObject.Awaken();
        }

        public bool IsChildOf(Transform t)
        {
            for (var x = this; x != null; x = x.parentField)
            {
                if (x == t) return true;
            }
            return false;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.all.OfType<T>().ToArray();
        }

        /// <summary>Stand-in only: makes a new object a prefab asset, outside the world (the real
        /// engine loads these from the game's build). Build it before adding its components.</summary>
        public static void AddAsset(GameObject prefab) { prefab.asset = true; }
    }

    /// <summary>Drives the engine: the game stand-in's start calls RunFrame once a frame.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<KeyValuePair<Object, float>> destroyQueue = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> messages = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            GUI.labels.Clear();

            var behaviours = Object.all.OfType<MonoBehaviour>().ToList();
            foreach (var b in behaviours.Where(b => !b.started && Running(b)))
            {
                b.started = true;
                Send(b, "Start");
            }
            SendAll(behaviours, "Update");
            foreach (var c in coroutines.ToList())
            {
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy) coroutines.Remove(c);
                else if (c.steppedFrame != Time.frameCount && Time.time >= c.wakeAt && !c.Step()) coroutines.Remove(c);
            }
            SendAll(behaviours, "LateUpdate");
            SendAll(behaviours, "OnGUI");

            KeyValuePair<Object, float> due;
            while ((due = destroyQueue.FirstOrDefault(d => d.Value <= Time.time)).Key is Object)
            {
                destroyQueue.Remove(due);
                due.Key.DestroyNow();
            }
        }

        static bool Running(MonoBehaviour b) { return !b.destroyed && b.awoken && b.enabled && b.gameObject.activeInHierarchy; }

        static void SendAll(List<MonoBehaviour> behaviours, string message)
        {
            foreach (var b in behaviours.Where(Running).ToList()) Send(b, message);
        }

        /// <summary>Calls a message method, private ones too; an exception is logged, as Unity does.</summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            var key = new KeyValuePair<Type, string>(b.GetType(), message);
            if (!messages.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[key] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly bool valid;
        internal Scene(bool valid) { this.valid = valid; }
        public bool IsValid() { return valid; }
    }

    public static class SceneManager
    {
        /// <summary>Unloads the world, but for objects kept with DontDestroyOnLoad; the game
        /// stand-in's start then builds the scene again.</summary>
        public static void LoadScene(string sceneName)
        {
            // The old world is destroyed at once, during this call; Unity performs the load in the
            // next frame, so these objects live until then there.
            foreach (var go in Object.all.OfType<GameObject>().Where(g => g.transform.parent == null && !g.keepOnLoad && !g.asset).ToList())
            {
                go.DestroyNow();
            }
        }
    }
}
