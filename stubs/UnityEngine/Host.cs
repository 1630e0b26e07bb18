// Stand-in host: NOT Unity API. This is the part of the stand-in that plays the Unity player: it loads a scene built in
// code, steps frames, sends the messages and resumes coroutines, sets serialized fields as the scene loader would, and
// lets the host feed input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static partial class Host
    {
        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();
        private static int suspended;
        private static float fixedAccumulator;

        // Raised at the start of each frame, before any message: the input stand-in applies queued input here.
        public static event Action BeforeFrame;
        public static event Action OnReset;

        // Builds a scene: objects made inside build get Awake and OnEnable only once it returns,
        // all of them in execution order, as when Unity loads a scene.
        public static void LoadScene(Action build)
        {
            suspended++;
            try { build(); }
            finally { suspended--; }
            if (suspended == 0) AwakenAll();
        }

        public static void Step(float deltaTime)
        {
            float dt = Mathf.Min(deltaTime, Time.maximumDeltaTime);
            Time.unscaledTime += deltaTime;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.frameCount++;

            BeforeFrame?.Invoke();

            fixedAccumulator += Time.deltaTime;
            float frameDelta = Time.deltaTime;
            while (Time.fixedDeltaTime > 0f && fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                foreach (Behaviour b in Behaviours()) if (b.started && b.isActiveAndEnabled) SendMessage(b, "FixedUpdate");
            }
            Time.deltaTime = frameDelta;

            // Start runs after this frame's fixed steps, and only started behaviours get
            // FixedUpdate, so a new behaviour gets no FixedUpdate until the frame after its Start,
            // unlike Unity, which calls Start before a frame's first FixedUpdate.
            RunStarts();
            foreach (Behaviour b in Behaviours()) if (b.started && b.isActiveAndEnabled) SendMessage(b, "Update");
            ResumeCoroutines(CoroutineWait.Frame);
            foreach (Behaviour b in Behaviours()) if (b.started && b.isActiveAndEnabled) SendMessage(b, "LateUpdate");
            ProcessDestroyQueue();
        }

        public static void Run(int frames, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < frames; i++) Step(deltaTime);
        }

        // Sets a field (serialized or not, of any visibility) the way the scene loader fills serialized fields.
        public static void Set(object target, string field, object value)
        {
            FieldInfo f = FindField(target.GetType(), field) ?? throw new MissingFieldException(target.GetType().Name, field);
            f.SetValue(target, value);
        }

        public static T Get<T>(object target, string field)
        {
            FieldInfo f = FindField(target.GetType(), field) ?? throw new MissingFieldException(target.GetType().Name, field);
            return (T)f.GetValue(target);
        }

        public static void SetPersistentDataPath(string path) => Application.persistentDataPath = path;

        // Destroys everything at once and resets the clock, the shader globals and the input devices.
        public static void Reset()
        {
            foreach (GameObject g in gameObjects.ToArray()) if (g.transform.parent == null) DestroyNow(g);
            gameObjects.Clear();
            pendingDestroy.Clear();
            fixedAccumulator = 0f;
            suspended = 0;
            Time.Reset();
            Application.quitRequested = false;
            OnReset?.Invoke();
        }

        private static FieldInfo FindField(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            return null;
        }

        internal static void Register(GameObject g) => gameObjects.Add(g);

        internal static IEnumerable<GameObject> AllGameObjects(bool includeInactive)
            => gameObjects.Where(g => !g.destroyed && (includeInactive || g.activeInHierarchy)).ToArray();

        internal static IEnumerable<Component> AllComponents(bool includeInactive)
            => AllGameObjects(includeInactive).SelectMany(g => g.components.Where(c => !c.destroyed)).ToArray();

        private static int ExecutionOrder(Type t)
            => t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;

        private static Behaviour[] Behaviours()
            => AllComponents(false).OfType<Behaviour>().OrderBy(b => ExecutionOrder(b.GetType())).ToArray();

        // Calls a parameterless method by name on the most derived type that declares it, of any visibility.
        // An exception is logged, as the engine does, and the frame goes on.
        internal static object SendMessage(object target, string message)
        {
            MethodInfo m = FindMessage(target.GetType(), message);
            if (m == null) return null;
            try
            {
                object result = m.Invoke(target, null);
                if (result is IEnumerator routine && target is MonoBehaviour mb && message == "Start") mb.StartCoroutine(routine);
                return result;
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (messageCache.TryGetValue((type, message), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            messageCache[(type, message)] = found;
            return found;
        }

        private static void AwakenAll()
        {
            var list = AllComponents(false).OfType<Behaviour>().OrderBy(b => ExecutionOrder(b.GetType())).ToArray();
            foreach (Behaviour b in list) Wake(b);
        }

        private static void Wake(Behaviour b)
        {
            if (b.destroyed || b.gameObject == null || !b.gameObject.activeInHierarchy) return;
            if (!b.awoken)
            {
                b.awoken = true;
                SendMessage(b, "Awake");
            }
            if (b.enabled && !b.enableSent && b.gameObject.activeInHierarchy && !b.destroyed)
            {
                b.enableSent = true;
                SendMessage(b, "OnEnable");
            }
        }

        private static void Sleep(Behaviour b)
        {
            if (!b.enableSent) return;
            b.enableSent = false;
            SendMessage(b, "OnDisable");
        }

        internal static void OnComponentAdded(Component c)
        {
            if (suspended > 0 || !(c is Behaviour b)) return;
            Wake(b);
        }

        internal static void OnEnabledChanged(Behaviour b)
        {
            if (suspended > 0 || !b.awoken && !b.gameObject.activeInHierarchy) return;
            if (b.enabled) Wake(b);
            else Sleep(b);
        }

        internal static void OnActiveChanged(GameObject g, bool wasActive) => OnParentChanged(g, wasActive);

        internal static void OnParentChanged(GameObject g, bool wasActive)
        {
            if (suspended > 0) return;
            bool isActive = g.activeInHierarchy;
            if (wasActive == isActive) return;
            var behaviours = g.SelfAndDescendants().SelectMany(x => x.components).OfType<Behaviour>().ToArray();
            foreach (Behaviour b in behaviours)
            {
                if (isActive) Wake(b);
                else if (!b.gameObject.activeInHierarchy)
                {
                    Sleep(b);
                    if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
        }

        private static void RunStarts()
        {
            foreach (Behaviour b in Behaviours())
            {
                if (b.started || !b.isActiveAndEnabled) continue;
                b.started = true;
                SendMessage(b, "Start");
            }
        }

        internal static void SendApplicationQuit()
        {
            foreach (Behaviour b in Behaviours()) SendMessage(b, "OnApplicationQuit");
        }

        private static void ResumeCoroutines(CoroutineWait phase)
        {
            var all = AllComponents(false).OfType<MonoBehaviour>().SelectMany(m => m.coroutines).ToArray();
            foreach (Coroutine c in all)
            {
                if (c.done || c.owner.destroyed) continue;
                RunCoroutine(c, phase);
            }
        }

        internal static void RunCoroutine(Coroutine c, CoroutineWait phase)
        {
            if (phase != CoroutineWait.Start && !Ready(c, phase)) return;
            c.waitingOn = null;
            while (!c.done && c.stack.Count > 0)
            {
                IEnumerator top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(c);
                    return;
                }
                if (c.done) return;
                if (!moved)
                {
                    c.stack.Pop();
                    continue;
                }
                object y = top.Current;
                switch (y)
                {
                    case null:
                        c.waitingOn = null;
                        c.resumeAt = -1f;
                        return;
                    case WaitForSeconds w:
                        c.waitingOn = w;
                        c.resumeAt = Time.time + w.seconds;
                        return;
                    case Coroutine other:
                        if (other.done) continue;
                        c.waitingOn = other;
                        return;
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        continue;
                    default:
                        // Any other yielded value resumes on the next frame's pass after Update,
                        // so a value Unity times specially, such as WaitForEndOfFrame or
                        // WaitForFixedUpdate, resumes at another point of the frame here.
                        c.waitingOn = y;
                        return;
                }
            }
            Finish(c);
        }

        private static void Finish(Coroutine c)
        {
            c.done = true;
            c.owner.coroutines.Remove(c);
        }

        private static bool Ready(Coroutine c, CoroutineWait phase)
        {
            switch (c.waitingOn)
            {
                case WaitForSeconds _: return phase == CoroutineWait.Frame && Time.time >= c.resumeAt;
                // A coroutine waiting on another resumes on a later frame's pass once that one is
                // done, or later in the same pass if it comes after it in the list, unlike Unity,
                // which resumes it as soon as the other finishes.
                case Coroutine other: return phase == CoroutineWait.Frame && other.done;
                default: return phase == CoroutineWait.Frame;
            }
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (obj is null) return;
            pendingDestroy.Add((obj, Time.time + delay));
        }

        private static void ProcessDestroyQueue()
        {
            var due = pendingDestroy.Where(p => p.at <= Time.time).ToArray();
            pendingDestroy.RemoveAll(p => p.at <= Time.time);
            foreach (var p in due) DestroyNow(p.obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            switch (obj)
            {
                case GameObject g:
                    var all = g.SelfAndDescendants().ToArray();
                    foreach (GameObject x in all)
                        foreach (Behaviour b in x.components.OfType<Behaviour>().ToArray()) Sleep(b);
                    foreach (GameObject x in all)
                        foreach (Component c in x.components.ToArray()) DestroyComponent(c);
                    foreach (GameObject x in all) { x.destroyed = true; gameObjects.Remove(x); }
                    g.transform.parent?.childList.Remove(g.transform);
                    break;
                // Destroying a Transform destroys its whole GameObject in this stub, unlike Unity,
                // which refuses to destroy a Transform component and logs an error instead.
                case Transform _:
                    DestroyNow(((Component)obj).gameObject);
                    break;
                case Component c:
                    if (c is Behaviour b2) Sleep(b2);
                    DestroyComponent(c);
                    c.gameObject.components.Remove(c);
                    break;
                default:
                    SendMessage(obj, "OnDisable");
                    SendMessage(obj, "OnDestroy");
                    obj.destroyed = true;
                    break;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            if (c is Behaviour b && b.awoken) SendMessage(b, "OnDestroy");
            c.destroyed = true;
        }

        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldPositionStays)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                CopyFields(so, copy, new Dictionary<Object, Object>());
                copy.name = so.name + "(Clone)";
                SendMessage(copy, "Awake");
                SendMessage(copy, "OnEnable");
                return copy;
            }

            GameObject source = original is GameObject go ? go : ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            suspended++;
            GameObject clone;
            try
            {
                clone = CloneHierarchy(source, map);
                clone.name = source.name + "(Clone)";
                foreach (var pair in map)
                    if (pair.Key is Component src && (!(src is Transform) || src is RectTransform))
                        CopyFields(src, (Component)pair.Value, map);
                if (parent != null) clone.transform.SetParent(parent, worldPositionStays);
                if (position.HasValue) clone.transform.position = position.Value;
                if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            }
            finally { suspended--; }
            if (suspended == 0)
                foreach (Behaviour b in clone.SelfAndDescendants().SelectMany(g => g.components).OfType<Behaviour>().OrderBy(b => ExecutionOrder(b.GetType())).ToArray())
                    Wake(b);
            return original is GameObject ? clone : map[original];
        }

        private static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var g = new GameObject(source.name, source.transform.GetType() == typeof(Transform) ? null : new[] { source.transform.GetType() });
            g.activeSelfFlag = source.activeSelfFlag;
            g.layer = source.layer;
            g.tag = source.tag;
            map[source] = g;
            map[source.transform] = g.transform;
            g.transform.localPosition = source.transform.localPosition;
            g.transform.localRotation = source.transform.localRotation;
            g.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.ownerObject = g;
                g.components.Add(copy);
                if (c is Behaviour b) ((Behaviour)copy).enabled = b.enabled;
                map[c] = copy;
            }
            foreach (Transform child in source.transform.childList)
            {
                GameObject childClone = CloneHierarchy(child.gameObject, map);
                childClone.transform.SetParent(g.transform, false);
            }
            return g;
        }

        private static bool IsSerialized(FieldInfo f)
            => !f.IsStatic && !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null);

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerialized(f)) f.SetValue(target, CopyValue(f.GetValue(source), map));
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                // A null field stays null in the clone, unlike Unity, whose serializer turns a
                // null array or list into an empty one and a null serializable class into a new
                // instance.
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return value;
                case Array a:
                {
                    var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
                    return copy;
                }
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(CopyValue(item, map));
                    return copy;
                }
            }
            Type type = value.GetType();
            // A value of a class not marked Serializable, or a delegate, is shared with the clone
            // as it is; Unity does not serialize such fields, so its clone keeps whatever its own
            // initialisers set.
            if (type.IsPrimitive || type.IsEnum || !type.IsSerializable || typeof(Delegate).IsAssignableFrom(type)) return value;
            object clone = type.IsValueType ? value : Activator.CreateInstance(type, true);
            if (type.IsValueType)
            {
                object boxed = value;
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.IsNotSerialized) f.SetValue(boxed, CopyValue(f.GetValue(value), map));
                return boxed;
            }
            CopyFields(value, clone, map);
            return clone;
        }
    }
}
