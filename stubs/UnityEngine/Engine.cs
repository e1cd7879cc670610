// Stand-in for UnityEngine: the frame runner (stand-in only) that sends the MonoBehaviour messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // Drives the stand-in engine: Step runs one frame (Start, FixedUpdate with one physics step,
    // Update, LateUpdate, coroutines, end-of-frame destroys) and advances Time.
    public static class Engine
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<Component> s_components = new List<Component>();
        private static readonly List<Collider> s_colliders = new List<Collider>();
        private static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();
        private static readonly List<ScriptableObject> s_scriptables = new List<ScriptableObject>();
        private static readonly List<KeyValuePair<Object, double>> s_pendingDestroy = new List<KeyValuePair<Object, double>>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        private static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();

        // Exceptions thrown by messages and coroutines (also written to the console), cleared by Reset.
        public static readonly List<Exception> Errors = new List<Exception>();

        // When set, an exception in a message is rethrown instead of only logged.
        public static bool RethrowExceptions { get; set; }

        // Raised at the end of Reset, so that stand-ins can set up their registries again.
        public static event Action AfterReset;

        public static bool InFrame { get; private set; }

        public static void Step(float deltaTime = 1f / 60f)
        {
            InFrame = true;
            try
            {
                Time.BeginFrame(deltaTime);
                RunStarts();
                Time.inFixedTimeStep = true;
                // FixedUpdate and the physics step run exactly once per Step, whatever deltaTime
                // is. Unity runs them as many times as fixed steps fit into the elapsed time,
                // which can be zero or several per frame.
                Broadcast("FixedUpdate");
                Physics.AutoSimulate(Time.fixedDeltaTime);
                Time.inFixedTimeStep = false;
                RunStarts();
                Broadcast("Update");
                Broadcast("LateUpdate");
                // Coroutines resume after LateUpdate here. In Unity, a coroutine waiting on null
                // or WaitForSeconds resumes after Update and before LateUpdate.
                RunCoroutines();
                RunDestroys();
            }
            finally { InFrame = false; }
        }

        public static void Run(int frames, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < frames; i++) Step(deltaTime);
        }

        // Runs whole frames until at least the given game time has passed.
        public static void RunFor(float seconds, float deltaTime = 1f / 60f)
        {
            var end = Time.timeAsDouble + seconds - 1e-6;
            while (Time.timeAsDouble < end) Step(deltaTime);
        }

        // Destroys every object at once (OnDisable/OnDestroy are sent), clears the engine's
        // registries and resets Time, Random, Physics settings, Resources, the scene and the quit event.
        public static void Reset()
        {
            foreach (var go in s_objects.ToArray())
                if (!go.m_destroyed && go.m_transform.m_parent == null) DestroyNow(go);
            foreach (var go in s_objects.ToArray())
                if (!go.m_destroyed) DestroyNow(go);
            foreach (var so in s_scriptables.ToArray()) DestroyNow(so);
            s_objects.Clear();
            s_components.Clear();
            s_colliders.Clear();
            s_bodies.Clear();
            s_scriptables.Clear();
            s_pendingDestroy.Clear();
            s_coroutines.Clear();
            Time.ResetClock();
            Random.InitState(0);
            Physics.ResetSettings();
            Resources.Clear();
            Application.ResetEvents();
            SceneManagement.SceneManager.ResetScene();
            Errors.Clear();
            AfterReset?.Invoke();
        }

        // Raises Application.quitting, then sends OnApplicationQuit.
        public static void Quit()
        {
            Application.RaiseQuitting();
            foreach (var c in s_components.ToArray())
                if (!c.m_destroyed && c.m_awoken) SendMessage(c, "OnApplicationQuit");
        }

        // Makes a prefab: a GameObject that is not in the scene (no messages, not found), to be copied
        // with Object.Instantiate. Components added to it later do not wake either.
        public static GameObject NewPrefab(string name)
        {
            var go = new GameObject(name);
            go.m_isAsset = true;
            return go;
        }

        public static void MakePrefab(GameObject go)
        {
            if (go == null || go.m_isAsset) return;
            bool before = go.activeInHierarchy;
            go.m_isAsset = true;
            if (before) ActivationChanged(go, false);
        }

        // ---- registries ----

        internal static void RegisterGameObject(GameObject go) => s_objects.Add(go);
        internal static void RegisterComponent(Component c)
        {
            s_components.Add(c);
            if (c is Collider col) s_colliders.Add(col);
            else if (c is Rigidbody rb) s_bodies.Add(rb);
        }

        internal static void ReplaceComponent(Component old, Component now)
        {
            var i = s_components.IndexOf(old);
            if (i >= 0) s_components[i] = now;
            else s_components.Add(now);
            now.m_awoken = old.m_awoken;
            now.m_started = old.m_started;
        }

        private static void Unregister(Component c)
        {
            s_components.Remove(c);
            if (c is Collider col) s_colliders.Remove(col);
            else if (c is Rigidbody rb) s_bodies.Remove(rb);
        }

        internal static List<Collider> LiveColliders()
        {
            var list = new List<Collider>(s_colliders.Count);
            foreach (var c in s_colliders)
                if (!c.m_destroyed && c.m_enabled && c.m_gameObject.activeInHierarchy) list.Add(c);
            return list;
        }

        internal static List<Rigidbody> LiveBodies()
        {
            var list = new List<Rigidbody>(s_bodies.Count);
            foreach (var b in s_bodies)
                if (!b.m_destroyed && b.m_gameObject.activeInHierarchy) list.Add(b);
            return list;
        }
        internal static void RegisterScriptable(ScriptableObject so) => s_scriptables.Add(so);
        internal static List<GameObject> SceneObjectsSnapshot() => s_objects.Where(IsSceneObject).ToList();

        private static bool IsSceneObject(GameObject go)
        {
            if (go.m_destroyed) return false;
            for (var t = go.m_transform; t != null; t = t.m_parent)
                if (t.m_gameObject.m_isAsset || t.m_gameObject.m_building) return false;
            return true;
        }

        internal static List<Object> FindAll(Type type, bool includeInactive)
        {
            var result = new List<Object>();
            if (typeof(GameObject).IsAssignableFrom(type))
            {
                foreach (var go in s_objects.ToArray())
                    if (IsSceneObject(go) && (includeInactive || go.activeInHierarchy)) result.Add(go);
            }
            if (typeof(Component).IsAssignableFrom(type) || type.IsInterface || type == typeof(Object))
            {
                foreach (var c in s_components.ToArray())
                    if (type.IsInstanceOfType(c) && !c.m_destroyed && c.m_gameObject != null && IsSceneObject(c.m_gameObject)
                        && (includeInactive || c.m_gameObject.activeInHierarchy))
                        result.Add(c);
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type) || type == typeof(Object))
            {
                foreach (var so in s_scriptables.ToArray())
                    if (type.IsInstanceOfType(so) && !so.m_destroyed) result.Add(so);
            }
            return result;
        }

        // ---- messages ----

        // A message sent with an argument may take it or not; one sent without takes no parameters.
        internal static MethodInfo FindMessage(Type type, string name, bool withArgument = false)
        {
            lock (s_messages)
            {
                if (!s_messages.TryGetValue(type, out var byName))
                    s_messages[type] = byName = new Dictionary<string, MethodInfo>();
                var key = withArgument ? name + "(arg)" : name;
                if (byName.TryGetValue(key, out var cached)) return cached;
                MethodInfo found = null;
                for (var t = type; t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                {
                    foreach (var m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (m.Name != name || m.IsGenericMethodDefinition) continue;
                        var n = m.GetParameters().Length;
                        if (n > 1 || (n == 1 && !withArgument)) continue;
                        if (found == null || n == 1) found = m;
                    }
                    if (found != null) break;
                }
                byName[key] = found;
                return found;
            }
        }

        private static int OrderOf(Type type)
        {
            lock (s_order)
            {
                if (!s_order.TryGetValue(type, out var order))
                {
                    var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
                    s_order[type] = order = attr?.order ?? 0;
                }
                return order;
            }
        }

        // Sends a message to one object if it has the method; returns what the method returned.
        internal static object SendMessage(Object target, string name, object arg = null, bool withArgument = false)
        {
            var m = FindMessage(target.GetType(), name, withArgument || arg != null);
            if (m == null) return null;
            var ps = m.GetParameters();
            object[] args = null;
            if (ps.Length == 1)
            {
                if (arg != null && !ps[0].ParameterType.IsInstanceOfType(arg)) return null;
                args = new[] { arg };
            }
            object result;
            try { result = m.Invoke(target, args); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e, target, name); return null; }
            catch (ArgumentException e) { Report(e, target, name); return null; }
            // Any message whose method returns an IEnumerator is run as a coroutine, Awake and
            // Update included. Unity lets only some messages, such as Start, be coroutines.
            if (result is IEnumerator routine && target is MonoBehaviour mb && mb.m_gameObject != null && mb.m_gameObject.activeInHierarchy)
                StartCoroutine(mb, routine);
            return result;
        }

        // Sends a message (with one argument) to the components of a GameObject that are awake and enabled.
        internal static void SendToActive(GameObject go, string name, object arg)
        {
            if (go == null || !go.activeInHierarchy) return;
            foreach (var c in go.m_components.ToArray())
                if (!c.m_destroyed && c.m_awoken && c.EnabledForMessages) SendMessage(c, name, arg, true);
        }

        internal static void InvokeByName(MonoBehaviour mb, string name)
        {
            var m = mb.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e, mb, name); }
        }

        internal static void Report(Exception e, object target, string where)
        {
            Errors.Add(e);
            Console.WriteLine("[Engine] " + e.GetType().Name + " in " + where + " of " + target + ": " + e);
            if (RethrowExceptions) throw new Exception("Exception in " + where + " of " + target, e);
        }

        private static bool Live(Component c)
            => !c.m_destroyed && c.m_gameObject != null && c.m_awoken && c.EnabledForMessages && c.m_gameObject.activeInHierarchy;

        private static void RunStarts()
        {
            for (int pass = 0; pass < 16; pass++)
            {
                var pending = s_components.Where(c => !c.m_started && Live(c)).OrderBy(c => OrderOf(c.GetType())).ToList();
                if (pending.Count == 0) return;
                foreach (var c in pending)
                {
                    if (c.m_started || !Live(c)) continue;
                    c.m_started = true;
                    SendMessage(c, "Start");
                }
            }
        }

        private static void Broadcast(string name)
        {
            var list = s_components.Where(c => c.m_started && Live(c) && FindMessage(c.GetType(), name) != null)
                .OrderBy(c => OrderOf(c.GetType())).ToList();
            foreach (var c in list)
                if (c.m_started && Live(c)) SendMessage(c, name);
        }

        internal static void Wake(Component c)
        {
            if (c.m_destroyed) return;
            if (!c.m_awoken)
            {
                c.m_awoken = true;
                SendMessage(c, "Awake");
            }
            if (!c.m_destroyed && !c.m_enableSent && c.EnabledForMessages && c.m_gameObject != null && c.m_gameObject.activeInHierarchy)
            {
                c.m_enableSent = true;
                SendMessage(c, "OnEnable");
            }
        }

        private static void Disable(Component c)
        {
            if (!c.m_enableSent) return;
            c.m_enableSent = false;
            SendMessage(c, "OnDisable");
        }

        private static List<GameObject> Subtree(GameObject root)
        {
            var list = new List<GameObject>();
            void Walk(Transform t)
            {
                list.Add(t.m_gameObject);
                foreach (var ch in t.m_children.ToArray()) Walk(ch);
            }
            Walk(root.m_transform);
            return list;
        }

        internal static void ActivationChanged(GameObject root, bool nowActive)
        {
            foreach (var go in Subtree(root))
            {
                if (go.m_destroyed) continue;
                if (nowActive)
                {
                    foreach (var c in go.m_components.ToArray())
                        if (go.activeInHierarchy) Wake(c);
                }
                else if (!go.activeInHierarchy)
                {
                    foreach (var c in go.m_components.ToArray())
                    {
                        Disable(c);
                        if (c is MonoBehaviour mb) StopAllCoroutines(mb);
                    }
                }
            }
        }

        internal static void EnabledChanged(Component c)
        {
            if (c.m_destroyed || !c.m_awoken || c.m_gameObject == null || !c.m_gameObject.activeInHierarchy) return;
            if (c.EnabledForMessages && !c.m_enableSent)
            {
                c.m_enableSent = true;
                SendMessage(c, "OnEnable");
            }
            else if (!c.EnabledForMessages) Disable(c);
        }

        // ---- destroy ----

        internal static void ScheduleDestroy(Object obj, float t)
        {
            foreach (var p in s_pendingDestroy)
                if (ReferenceEquals(p.Key, obj) && t <= 0f) return;
            s_pendingDestroy.Add(new KeyValuePair<Object, double>(obj, t > 0f ? Time.timeAsDouble + t : double.NegativeInfinity));
        }

        private static void RunDestroys()
        {
            for (int pass = 0; pass < 64; pass++)
            {
                var due = s_pendingDestroy.Where(p => p.Value <= Time.timeAsDouble + 1e-9).ToList();
                if (due.Count == 0) return;
                s_pendingDestroy.RemoveAll(p => p.Value <= Time.timeAsDouble + 1e-9);
                foreach (var p in due) DestroyNow(p.Key);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    // The engine refuses to destroy a Transform; the GameObject has to go instead.
                    Console.WriteLine("[Engine] Destroying the transform component is not permitted (" + t.name + ").");
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                case ScriptableObject so:
                    obj.m_destroyed = true;
                    SendMessage(so, "OnDisable");
                    SendMessage(so, "OnDestroy");
                    s_scriptables.Remove(so);
                    break;
                default:
                    obj.m_destroyed = true;
                    break;
            }
        }

        private static readonly HashSet<GameObject> s_destroying = new HashSet<GameObject>();

        private static void DestroyGameObject(GameObject root)
        {
            if (!s_destroying.Add(root)) return;
            try
            {
                var all = Subtree(root);
                foreach (var go in all)
                    foreach (var c in go.m_components.ToArray())
                    {
                        Disable(c);
                        if (c is MonoBehaviour mb) StopAllCoroutines(mb);
                    }
                foreach (var go in all)
                    foreach (var c in go.m_components.ToArray())
                        if (c.m_awoken && !c.m_destroyed) SendMessage(c, "OnDestroy");
                root.m_transform.m_parent?.m_children.Remove(root.m_transform);
                root.m_transform.m_parent = null;
                foreach (var go in all)
                {
                    go.m_destroyed = true;
                    s_objects.Remove(go);
                    foreach (var c in go.m_components)
                    {
                        c.m_destroyed = true;
                        Unregister(c);
                    }
                }
            }
            finally { s_destroying.Remove(root); }
        }

        private static void DestroyComponent(Component c)
        {
            Disable(c);
            if (c is MonoBehaviour mb) StopAllCoroutines(mb);
            if (c.m_awoken) SendMessage(c, "OnDestroy");
            c.m_destroyed = true;
            c.m_gameObject?.m_components.Remove(c);
            Unregister(c);
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner, m_root = routine };
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var c in s_coroutines.ToArray())
                if (ReferenceEquals(c.m_owner, owner)) Finish(c);
        }

        private static void Finish(Coroutine co)
        {
            co.m_done = true;
            co.m_stack.Clear();
            s_coroutines.Remove(co);
        }

        private static void RunCoroutines()
        {
            foreach (var co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                var owner = co.m_owner;
                if (owner.m_destroyed || owner.m_gameObject == null || !owner.m_gameObject.activeInHierarchy) { Finish(co); continue; }
                if (co.m_waitFor is Coroutine other) { if (!other.m_done) continue; }
                else if (co.m_yieldFrame >= Time.frameCount || (co.m_resumeAt > 0f && Time.time < co.m_resumeAt)) continue;
                Advance(co);
            }
        }

        private static void Advance(Coroutine co)
        {
            co.m_waitFor = null;
            co.m_resumeAt = 0f;
            while (!co.m_done)
            {
                if (co.m_stack.Count == 0) { Finish(co); return; }
                var top = co.m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Finish(co); Report(e, co.m_owner, "coroutine"); return; }
                if (co.m_done) return;
                if (!moved) { co.m_stack.Pop(); continue; }
                var current = top.Current;
                co.m_yieldFrame = Time.frameCount;
                switch (current)
                {
                    case null:
                        return;
                    case WaitForSeconds w:
                        co.m_resumeAt = Time.time + w.m_Seconds;
                        if (co.m_resumeAt <= 0f) co.m_resumeAt = float.Epsilon;
                        return;
                    case Coroutine other:
                        if (other.m_done) continue;
                        co.m_waitFor = other;
                        return;
                    case IEnumerator nested:
                        co.m_stack.Push(nested);
                        continue;
                    default:
                        return;
                }
            }
        }
    }
}
