// Stand-in for Unity: Object, GameObject, Component, Behaviour, MonoBehaviour and ScriptableObject.
// The messages (Awake, OnEnable, Start, Update, ...) are sent by StandIn.Host, as the engine sends them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int nextInstanceId = 1;
        private readonly int instanceId = nextInstanceId++;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => instanceId;
        public override string ToString() => $"{name} ({GetType().Name})";

        private static bool IsNull(Object o) => o is null || o.destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => instanceId;

        public static T Instantiate<T>(T original) where T : Object => (T)Host.Clone(original, null, null, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Host.Clone(original, parent, null, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Host.Clone(original, parent, null, null, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Host.Clone(original, parent, position, rotation, true);

        public static void Destroy(Object obj) => Host.QueueDestroy(obj, 0f);
        public static void Destroy(Object obj, float t) => Host.QueueDestroy(obj, t);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            IEnumerable<T> found = Host.AllComponents(findObjectsInactive == FindObjectsInactive.Include).OfType<T>();
            if (typeof(T) == typeof(GameObject) || typeof(T).IsAssignableFrom(typeof(GameObject)))
                found = found.Concat(Host.AllGameObjects(findObjectsInactive == FindObjectsInactive.Include).OfType<T>());
            if (sortMode == FindObjectsSortMode.InstanceID) found = found.OrderBy(o => o.GetInstanceID());
            return found.ToArray();
        }
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.InstanceID).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindObjectsByType<T>(inactive, FindObjectsSortMode.InstanceID).FirstOrDefault();
    }

    public class Component : Object
    {
        internal GameObject ownerObject;
        public GameObject gameObject => ownerObject;
        public Transform transform => ownerObject?.transform;
        public override string name { get => ownerObject?.name; set { if (ownerObject != null) ownerObject.name = value; } }
        public bool CompareTag(string t) => ownerObject.CompareTag(t);
        public T GetComponent<T>() => ownerObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => ownerObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => ownerObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => ownerObject.GetComponentsInChildren(false, results);
        public T GetComponentInParent<T>(bool includeInactive = false) => ownerObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool enabledFlag = true;
        internal bool awoken, enableSent, started;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                Host.OnEnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => enabledFlag && ownerObject != null && ownerObject.activeInHierarchy && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!isActiveAndEnabled && !(ownerObject != null && ownerObject.activeInHierarchy))
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            Host.RunCoroutine(c, CoroutineWait.Start);
            return c;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; coroutines.Remove(routine); } }
        public void StopAllCoroutines() { foreach (Coroutine c in coroutines.ToArray()) StopCoroutine(c); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Host.SendMessage(so, "Awake");
            Host.SendMessage(so, "OnEnable");
            return so;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;
        internal readonly Transform transformComponent;

        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = components?.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transformComponent = (Transform)Activator.CreateInstance(transformType, true);
            transformComponent.ownerObject = this;
            this.components.Add(transformComponent);
            Host.Register(this);
            if (components != null)
                foreach (Type t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => transformComponent;
        public int layer { get; set; }
        /// <summary>
        /// Tags here are plain strings with no list of defined tags, so any value can be set and
        /// CompareTag simply compares text. Unity only accepts tags from the project's tag list,
        /// and its tag setter throws for an undefined tag.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => !destroyed && activeSelfFlag && (transformComponent.parent == null || transformComponent.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            bool wasActive = activeInHierarchy;
            activeSelfFlag = value;
            Host.OnActiveChanged(this, wasActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // Only the first type named by each RequireComponent is added here. Unity also adds
            // the second and third types that the attribute can carry.
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true).Cast<RequireComponent>())
                if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.ownerObject = this;
            components.Add(c);
            Host.OnComponentAdded(c);
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in components) if (!c.destroyed && c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (Transform child in transformComponent.childList.ToArray())
                foreach (GameObject g in child.gameObject.SelfAndDescendants())
                    yield return g;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => SelfAndDescendants().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = transformComponent; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();

        /// <summary>
        /// Find compares each active object's whole name with the string, so a path such as
        /// "Parent/Child" matches nothing here. Unity's GameObject.Find treats a name containing
        /// '/' as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Host.AllGameObjects(false).FirstOrDefault(g => g.name == name);
    }
}
