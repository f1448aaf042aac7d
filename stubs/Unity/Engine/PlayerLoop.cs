// Stand-in for Unity: the player loop. Finds the Unity messages on scripts by reflection and calls them in order
// (Awake/OnEnable/Start, FixedUpdate + physics, Update, coroutines, Invoke, LateUpdate, OnGUI, end of frame, destroy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The Unity messages a script type implements, found once per type.</summary>
    sealed class Messages
    {
        static readonly Dictionary<Type, Messages> cache = new();
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        readonly Type type;
        readonly Dictionary<string, MethodInfo> named = new();

        public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy,
            OnApplicationQuit, OnApplicationFocus, OnCollisionEnter, OnCollisionStay, OnCollisionExit,
            OnTriggerEnter, OnTriggerStay, OnTriggerExit;
        public int Order;

        Messages(Type t)
        {
            type = t;
            Order = t.GetCustomAttribute<DefaultExecutionOrderAttribute>(true)?.order ?? 0;
            foreach (FieldInfo f in typeof(Messages).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (f.FieldType == typeof(MethodInfo)) f.SetValue(this, Find(f.Name));
            }
        }

        public static Messages For(Type t)
        {
            lock (cache)
            {
                if (!cache.TryGetValue(t, out Messages m)) cache[t] = m = new Messages(t);
                return m;
            }
        }

        /// <summary>A method of that name with no parameters or with one, declared on the script or a base above MonoBehaviour/ScriptableObject.</summary>
        MethodInfo Find(string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                && t != typeof(ScriptableObject) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(Flags))
                {
                    if (m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition) return m;
                }
            }
            return null;
        }

        public MethodInfo Named(string name)
        {
            lock (named)
            {
                if (!named.TryGetValue(name, out MethodInfo m)) named[name] = m = Find(name);
                return m;
            }
        }
    }

    /// <summary>The loop's state and steps; the start drives it through <see cref="StandIn"/>.</summary>
    static class PlayerLoop
    {
        static long sequence;
        static readonly List<MonoBehaviour> scripts = new();
        static MonoBehaviour[] ordered = Array.Empty<MonoBehaviour>();
        static bool orderDirty;
        static readonly List<MonoBehaviour> startQueue = new();
        static readonly List<Coroutine> coroutines = new();
        static readonly List<(Object target, double at)> destroyQueue = new();
        static readonly List<Invocation> invocations = new();
        internal static bool quitRequested;
        internal static int exitCode;
        static long allocatedBefore;

        sealed class Invocation
        {
            public MonoBehaviour target; public string method; public double at; public float repeat;
        }

        public static long NextSequence() => ++sequence;

        /// <summary>Calls a message, logging what it throws as Unity does; an IEnumerator result runs as a coroutine.</summary>
        public static object Call(object target, MethodInfo m, object arg = null)
        {
            if (m == null) return null;
            try
            {
                object result = m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
                if (result is IEnumerator e && target is MonoBehaviour mb && Object.Alive(mb)) Start(mb, e);
                return result;
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex, target as Object); }
            catch (Exception ex) { Debug.LogException(ex, target as Object); }
            return null;
        }

        // ---- lifecycle ----

        /// <summary>A component added to an active GameObject: Awake, then OnEnable if enabled.</summary>
        public static void Awaken(Component c)
        {
            if (c is not MonoBehaviour mb || mb.awoken || mb.destroyed) return;
            mb.awoken = true;
            scripts.Add(mb);
            orderDirty = true;
            Messages m = Messages.For(mb.GetType());
            Call(mb, m.Awake);
            if (mb.destroyed || !mb.enabledRaw || !mb.owner.activeInHierarchy) return;
            Enable(mb);
        }

        static void Enable(MonoBehaviour mb)
        {
            if (mb.enableSent) return;
            mb.enableSent = true;
            Call(mb, Messages.For(mb.GetType()).OnEnable);
            if (!mb.started && !mb.startQueued && !mb.destroyed) { mb.startQueued = true; startQueue.Add(mb); }
        }

        static void Disable(MonoBehaviour mb)
        {
            if (!mb.enableSent) return;
            mb.enableSent = false;
            Call(mb, Messages.For(mb.GetType()).OnDisable);
        }

        public static void EnabledChanged(MonoBehaviour mb, bool on)
        {
            if (!mb.awoken) { Awaken(mb); return; }
            if (on) Enable(mb); else Disable(mb);
        }

        /// <summary>A GameObject became active in the hierarchy: wake or enable its scripts and its children's.</summary>
        public static void Activate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is not MonoBehaviour mb || mb.destroyed || !go.activeInHierarchy) continue;
                if (!mb.awoken) Awaken(mb);
                else if (mb.enabledRaw) Enable(mb);
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf) Activate(child.gameObject);
            }
        }

        /// <summary>A GameObject stopped being active: OnDisable on its enabled scripts, their coroutines stopped.</summary>
        public static void Deactivate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is not MonoBehaviour mb || mb.destroyed) continue;
                Disable(mb);
                StopCoroutines(mb, null);
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf) Deactivate(child.gameObject);
            }
        }

        public static void DestroyLater(Object o, float t)
        {
            double at = t > 0 ? Time.timeAsDouble + t : double.NegativeInfinity;
            destroyQueue.Add((o, at));
        }

        public static void DestroyNow(Object o)
        {
            if (!Object.Alive(o)) return;
            switch (o)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t: Debug.LogError("Can't destroy Transform component of '" + t.name + "'."); break;
                case Component c: DestroyComponent(c, true); break;
                default: o.destroyed = true; if (o is ScriptableObject so) { Call(so, Messages.For(so.GetType()).OnDestroy); ScriptableObject.live.Remove(so); } break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.activeInHierarchy) Deactivate(go);
            foreach (Transform child in go.transform.children.ToArray()) DestroyGameObject(child.gameObject);
            foreach (Component c in go.components.ToArray()) if (c is not Transform) DestroyComponent(c, false);
            go.transform.Detached();
            go.transform.destroyed = true;
            go.destroyed = true;
        }

        static void DestroyComponent(Component c, bool alone)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (alone) Disable(mb);
                StopCoroutines(mb, null);
                CancelInvoke(mb, null);
                if (mb.awoken) Call(mb, Messages.For(mb.GetType()).OnDestroy);
                orderDirty = true;
            }
            c.destroyed = true;
            c.Detached();
            c.owner?.components.Remove(c);
        }

        // ---- coroutines ----

        public static Coroutine Start(MonoBehaviour owner, IEnumerator e)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(e);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        public static void StopCoroutines(MonoBehaviour owner, IEnumerator which)
        {
            foreach (Coroutine co in coroutines)
            {
                if (co.owner == owner && (which == null || co.stack.Contains(which))) co.done = true;
            }
        }

        static void Step(Coroutine co)
        {
            co.waitingOn = null;
            co.steppedFrame = Time.frameCount;
            while (!co.done)
            {
                if (!Object.Alive(co.owner)) { co.done = true; break; }
                IEnumerator top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex, co.owner); co.done = true; break; }
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { co.done = true; break; }
                    continue;
                }
                object current = top.Current;
                switch (current)
                {
                    case IEnumerator nested: co.stack.Push(nested); continue;
                    case WaitForSeconds w: co.waitingOn = w; co.resumeAt = Time.timeAsDouble + w.seconds; return;
                    case Coroutine other when other == co: co.waitingOn = null; return;
                    default: co.waitingOn = current; return;
                }
            }
        }

        /// <summary>Resumes the coroutines whose wait ends at this point of the frame.</summary>
        static void ResumeCoroutines(Func<Coroutine, bool> ready)
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (!Object.Alive(co.owner) || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                if (ready(co)) Step(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        static bool AfterUpdate(Coroutine co) => co.steppedFrame < Time.frameCount && co.waitingOn switch
        {
            null => true,
            WaitForSeconds => Time.timeAsDouble >= co.resumeAt,
            WaitForEndOfFrame or WaitForFixedUpdate => false,
            Coroutine other => other.done,
            AsyncOperation op => op.isDone,
            _ => true,
        };

        // ---- Invoke ----

        public static void Invoke(MonoBehaviour mb, string method, float delay, float repeat) =>
            invocations.Add(new Invocation { target = mb, method = method, at = Time.timeAsDouble + Math.Max(0f, delay), repeat = repeat });

        public static void CancelInvoke(MonoBehaviour mb, string method) =>
            invocations.RemoveAll(i => i.target == mb && (method == null || i.method == method));

        public static bool IsInvoking(MonoBehaviour mb, string method) =>
            invocations.Any(i => i.target == mb && (method == null || i.method == method));

        static void RunInvocations()
        {
            foreach (Invocation inv in invocations.OrderBy(i => i.at).ToArray())
            {
                if (!invocations.Contains(inv) || Time.timeAsDouble < inv.at) continue;
                if (!Object.Alive(inv.target)) { invocations.Remove(inv); continue; }
                if (inv.repeat > 0f) inv.at += inv.repeat; else invocations.Remove(inv);
                if (inv.target.isActiveAndEnabled || inv.repeat <= 0f) Call(inv.target, Messages.For(inv.target.GetType()).Named(inv.method));
            }
        }

        // ---- the frame ----

        static MonoBehaviour[] Ordered()
        {
            if (orderDirty)
            {
                scripts.RemoveAll(s => s.destroyed);
                ordered = scripts.OrderBy(s => s.order).ThenBy(s => s.sequence).ToArray();
                orderDirty = false;
            }
            return ordered;
        }

        static void RunStarts()
        {
            while (startQueue.Count > 0)
            {
                MonoBehaviour[] batch = startQueue.OrderBy(s => s.order).ThenBy(s => s.sequence).ToArray();
                startQueue.Clear();
                foreach (MonoBehaviour mb in batch)
                {
                    mb.startQueued = false;
                    if (mb.started || mb.destroyed) continue;
                    if (!mb.isActiveAndEnabled) { continue; }
                    mb.started = true;
                    Call(mb, Messages.For(mb.GetType()).Start);
                }
            }
        }

        static void Each(Func<Messages, MethodInfo> pick, object arg = null)
        {
            foreach (MonoBehaviour mb in Ordered())
            {
                if (!mb.started || mb.destroyed || !mb.isActiveAndEnabled) continue;
                MethodInfo m = pick(Messages.For(mb.GetType()));
                if (m != null) Call(mb, m, arg);
            }
        }

        /// <summary>Requeues scripts that were enabled but have not started (disabled when their Start came).</summary>
        static void QueueLateStarts()
        {
            foreach (MonoBehaviour mb in scripts)
            {
                if (!mb.started && !mb.startQueued && mb.enableSent && mb.isActiveAndEnabled) { mb.startQueued = true; startQueue.Add(mb); }
            }
        }

        public static void Frame(float dt)
        {
            using var mainThread = MainThreadContext.Enter();
            Time.BeginFrame(dt);
            StandIn.RaiseBeforeFrame();
            QueueLateStarts();
            RunStarts();

            // Fixed steps catch up with the frame's time.
            while (Time.fixedTimeAsDouble + Time.fixedDeltaTime <= Time.timeAsDouble + 1e-9)
            {
                Time.BeginFixedStep();
                RunStarts();
                Each(m => m.FixedUpdate);
                if (Physics.simulationMode == SimulationMode.FixedUpdate) PhysicsWorld.Step(Time.fixedDeltaTime);
                ResumeCoroutines(co => co.waitingOn is WaitForFixedUpdate);
                Time.EndFixedStep();
            }

            RunStarts();
            if (Physics.simulationMode == SimulationMode.Update) PhysicsWorld.Step(Time.deltaTime);
            Each(m => m.Update);
            MainThreadContext.RunPosted();
            ResumeCoroutines(AfterUpdate);
            RunInvocations();
            Each(m => m.LateUpdate);
            Event.BeginRepaint();
            // OnGUI runs once per frame here, inside a single repaint, unlike Unity, which calls
            // it at least twice per frame (for the Layout and Repaint events) and again for each
            // input event.
            Each(m => m.OnGUI);
            Event.EndRepaint();
            ResumeCoroutines(co => co.waitingOn is WaitForEndOfFrame);
            FlushDestroys();
            UnityEngine.SceneManagement.SceneManager.FinishPendingLoad();
            long allocated = GC.GetTotalAllocatedBytes();
            StandIn.AllocatedLastFrame = allocated - allocatedBefore;
            allocatedBefore = allocated;
            Time.EndFrame();
        }

        public static void FlushDestroys()
        {
            for (int guard = 0; guard < 8; guard++)
            {
                var due = destroyQueue.Where(d => d.at <= Time.timeAsDouble).ToArray();
                if (due.Length == 0) break;
                destroyQueue.RemoveAll(d => d.at <= Time.timeAsDouble);
                foreach (var (target, _) in due) DestroyNow(target);
            }
            destroyQueue.RemoveAll(d => !Object.Alive(d.target));
            GameObject.all.RemoveAll(g => g.destroyed);
            PhysicsWorld.colliders.RemoveAll(c => c.destroyed);
        }

        /// <summary>Tells every script the application is quitting (OnApplicationQuit), raises Application.quitting, then
        /// unloads every object (OnDisable, OnDestroy) as the player does at exit.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour mb in Ordered())
            {
                if (!mb.destroyed) Call(mb, Messages.For(mb.GetType()).OnApplicationQuit);
            }
            Application.RaiseQuitting();
            foreach (GameObject go in GameObject.all.ToArray())
            {
                if (go && go.transform.parent == null) DestroyNow(go);
            }
            FlushDestroys();
            PlayerPrefs.Save();
        }

        public static void Focus(bool focus)
        {
            foreach (MonoBehaviour mb in Ordered())
            {
                if (!mb.destroyed && mb.isActiveAndEnabled) Call(mb, Messages.For(mb.GetType()).OnApplicationFocus, focus);
            }
        }

        /// <summary>The scripts (awake, not destroyed) that take a collision message, for the physics.</summary>
        internal static void SendCollision(GameObject go, Func<Messages, MethodInfo> pick, object arg)
        {
            foreach (Component c in go.components.ToArray())
            {
                // Only active and enabled scripts get the message here, unlike Unity, which also
                // sends collision messages to disabled scripts so that they can enable themselves
                // in response.
                if (c is MonoBehaviour mb && mb.isActiveAndEnabled && mb.awoken)
                {
                    MethodInfo m = pick(Messages.For(mb.GetType()));
                    if (m != null) Call(mb, m, arg);
                }
            }
        }
    }
}
