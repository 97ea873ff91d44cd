// Stand-in for the Unity engine: the frame loop, the PlayerLoop, time, object lifetimes and destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.LowLevel;

namespace UnityEngine
{
    public static partial class Engine
    {
        internal static readonly HashSet<GameObject> s_objects = new HashSet<GameObject>();
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<Object> s_destroys = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();
        static readonly Stopwatch s_clock = Stopwatch.StartNew();
        static double s_lastFrame = -1;
        static bool s_dead;
        internal static readonly Dictionary<Type, Action> s_builtin = new Dictionary<Type, Action>
        {
            [typeof(PlayerLoop.EarlyUpdate.UpdateAsyncReadbackManager)] = () => Rendering.AsyncGPUReadback.FrameTick(),
            [typeof(PlayerLoop.TimeUpdate.WaitForLastPresentationAndUpdateTime)] = WaitAndUpdateTime,
            [typeof(PlayerLoop.Update.ScriptRunBehaviourUpdate)] = RunUpdate,
            [typeof(PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate)] = RunCoroutines,
            [typeof(PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)] = () => Each("LateUpdate"),
            [typeof(PlayerLoop.PostLateUpdate.PlayerUpdateGUI)] = RunGUI,
            [typeof(PlayerLoop.PostLateUpdate.FinishFrameRendering)] = FinishFrame,
        };

        public static int FrameCount { get; private set; }
        // Runs just before the behaviours' Update; the game runs its queued console lines here.
        public static event Action BeforeUpdate;
        // The text of every GUI.Label drawn in the last frame's OnGUI pass.
        public static IReadOnlyList<string> GuiLabels => GUI.s_lastLabels;
        internal static double Now => s_clock.Elapsed.TotalSeconds;

        // Runs one frame: every system of the current PlayerLoop in order.
        public static void Frame()
        {
            FrameCount++;
            Run(LowLevel.PlayerLoop.s_current);
        }

        static void Run(PlayerLoopSystem s)
        {
            if (s.type != null && s_builtin.TryGetValue(s.type, out Action a)) a();
            if (s.updateDelegate != null)
            {
                try { s.updateDelegate(); } catch (Exception e) { Debug.LogException(e); }
            }
            if (s.subSystemList != null) foreach (PlayerLoopSystem c in s.subSystemList) Run(c);
        }

        // Waits out the rest of the frame's time at Application.targetFrameRate (or vSync), then advances Time.
        static void WaitAndUpdateTime()
        {
            WaitForGpu();
            int fps = QualitySettings.vSyncCount > 0 && !Application.isBatchMode ? Screen.refreshRate / QualitySettings.vSyncCount : Application.targetFrameRate;
            if (fps > 0 && s_lastFrame >= 0) WaitUntil(s_lastFrame + 1.0 / fps);
            double now = Now;
            float dt = s_lastFrame < 0 ? 0.02f : (float)(now - s_lastFrame);
            s_lastFrame = now;
            Time.unscaledDeltaTime = dt;
            // Unlike Unity, no time scale is applied and the one-third-second cap is fixed; Unity
            // multiplies deltaTime by Time.timeScale and takes the cap from Time.maximumDeltaTime,
            // whose default is about one third of a second.
            Time.deltaTime = Math.Min(dt, 1f / 3);
            Time.unscaledTime = (float)now;
            Time.time += Time.deltaTime;
            Time.frameCount = FrameCount;
        }

        // Sleeps, then spins, until the clock reads t.
        static void WaitUntil(double t)
        {
            for (double left = t - Now; left > 0; left = t - Now)
                if (left > 0.002) Thread.Sleep((int)((left - 0.001) * 1000)); else Thread.SpinWait(100);
        }

        static void RunUpdate()
        {
            try { BeforeUpdate?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            Input.BeginFrame();
            foreach (MonoBehaviour b in s_behaviours.ToArray())
            {
                if (!b.isActiveAndEnabled || b.m_started) continue;
                b.m_started = true;
                Call(b, "Start");
            }
            Each("Update");
        }

        static void Each(string method)
        {
            foreach (MonoBehaviour b in s_behaviours.ToArray())
                if (b.m_started && b.isActiveAndEnabled) Call(b, method);
        }

        static void RunCoroutines()
        {
            foreach (MonoBehaviour b in s_behaviours.ToArray())
            {
                if (!b || b.m_coroutines.Count == 0) continue;
                foreach (Coroutine c in b.m_coroutines.ToArray())
                    if (!c.m_done && !c.SteppedThisFrame) c.Step();
                b.m_coroutines.RemoveAll(c => c.m_done);
            }
        }

        static void RunGUI()
        {
            GUI.BeginFrame();
            Each("OnGUI");
            GUI.EndFrame();
        }

        static void FinishFrame()
        {
            // Queued destroys are carried out here after the frame is drawn; Unity carries out
            // Destroy after the current update loop but before rendering.
            Draw();
            Object[] due = s_destroys.ToArray();
            s_destroys.Clear();
            foreach (Object o in due) DestroyNow(o);
            if (s_dead) { s_behaviours.RemoveAll(b => b.m_destroyed); s_dead = false; }
            Input.EndFrame();
        }

        // Calls the named message on a behaviour through its real method, so patches on it run.
        internal static void Call(Behaviour b, string name)
        {
            Type t = b.GetType();
            if (!s_methods.TryGetValue((t, name), out MethodInfo m))
            {
                for (Type k = t; m == null && k != null && k != typeof(Behaviour); k = k.BaseType)
                    m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[(t, name)] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static int Order(Type t)
        {
            if (!s_order.TryGetValue(t, out int o))
                s_order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return o;
        }

        // Runs Awake (and OnEnable) for a component once its object is active.
        internal static void Wake(Component c)
        {
            if (c is not Behaviour b || b.m_awake || !c.gameObject.activeInHierarchy) return;
            b.m_awake = true;
            if (b is MonoBehaviour mb)
            {
                int o = Order(mb.GetType()), i = s_behaviours.Count;
                while (i > 0 && Order(s_behaviours[i - 1].GetType()) > o) i--;
                s_behaviours.Insert(i, mb);
            }
            Call(b, "Awake");
            if (b && b.m_enabled && b.gameObject.activeInHierarchy) Call(b, "OnEnable");
        }

        internal static void ActiveChanged(GameObject g, bool active)
        {
            foreach (Component c in g.m_components.ToArray())
            {
                if (c is not Behaviour b || !b) continue;
                if (active) { if (!b.m_awake) Wake(b); else if (b.m_enabled) Call(b, "OnEnable"); }
                else if (b.m_awake)
                {
                    if (b.m_enabled) Call(b, "OnDisable");
                    if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
            foreach (Transform t in g.transform.m_children.ToArray())
                if (t && t.gameObject.m_active) ActiveChanged(t.gameObject, active);
        }

        internal static void QueueDestroy(Object o)
        {
            if (o) s_destroys.Add(o);
        }

        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is GameObject g)
            {
                g.transform.m_parent?.m_children.Remove(g.transform);
                g.transform.m_parent = null;
                DestroyTree(g);
            }
            else if (o is Component c)
            {
                // Destroying a Transform is silently skipped here; Unity also keeps the Transform
                // but logs an error.
                if (c is Transform) return;
                Gone(c, c.gameObject.activeInHierarchy);
                c.gameObject.m_components.Remove(c);
            }
            else { o.m_destroyed = true; o.Destroyed(); }
        }

        static void DestroyTree(GameObject g)
        {
            bool active = g.activeInHierarchy;
            foreach (Component c in g.m_components.ToArray()) Gone(c, active);
            foreach (Transform t in g.transform.m_children.ToArray()) DestroyTree(t.gameObject);
            g.m_destroyed = true;
            s_objects.Remove(g);
            g.Destroyed();
        }

        static void Gone(Component c, bool active)
        {
            if (c.m_destroyed) return;
            if (c is Behaviour b && b.m_awake)
            {
                if (active && b.m_enabled) Call(b, "OnDisable");
                Call(b, "OnDestroy");
                if (b is MonoBehaviour mb) { mb.StopAllCoroutines(); s_dead = true; }
            }
            c.m_destroyed = true;
            c.Destroyed();
        }

        // Instantiate: a deep copy of a game object's tree, then Awake on the copies.
        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(original, map);
            foreach (var kv in map) CopyFields(kv.Key, kv.Value, map);
            root.name = original.name + "(Clone)";
            if (parent) { root.transform.m_parent = parent; parent.m_children.Add(root.transform); }
            WakeTree(root);
            return root;
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(new Transform());
            map[src] = g;
            map[src.transform] = g.transform;
            foreach (Component c in src.m_components)
            {
                if (c is Transform || !c) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.m_gameObject = g;
                g.m_components.Add(n);
                map[c] = n;
            }
            foreach (Transform t in src.transform.m_children)
            {
                if (!t) continue;
                Transform ct = CloneTree(t.gameObject, map).transform;
                ct.m_parent = g.transform;
                g.transform.m_children.Add(ct);
            }
            return g;
        }

        static void WakeTree(GameObject g)
        {
            if (!g.activeInHierarchy) return;
            foreach (Component c in g.m_components.ToArray()) Wake(c);
            foreach (Transform t in g.transform.m_children.ToArray()) WakeTree(t.gameObject);
        }

        // Engine types copy all their state; script types copy their public fields, as a prefab does.
        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if ((f.Attributes & FieldAttributes.NotSerialized) != 0 || f.IsInitOnly && !engine) continue;
                    // Private fields of script types are never copied, even with SerializeField,
                    // unlike Unity's Instantiate, which copies those as it does public ones.
                    if (!engine && !f.IsPublic) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        static readonly Dictionary<Type, bool> s_hasRefs = new Dictionary<Type, bool>();
        // True for reference types and for structs holding a reference somewhere.
        static bool HasRefs(Type t)
        {
            if (!t.IsValueType) return true;
            if (t.IsPrimitive || t.IsEnum) return false;
            if (!s_hasRefs.TryGetValue(t, out bool r))
            {
                s_hasRefs[t] = false;
                s_hasRefs[t] = r = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(f => HasRefs(f.FieldType));
            }
            return r;
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out Object n) ? n : o;
            if (v is Array a)
            {
                var c = (Array)a.Clone();
                if (HasRefs(a.GetType().GetElementType())) for (int i = 0; i < c.Length; i++) c.SetValue(Remap(a.GetValue(i), map), i);
                return c;
            }
            if (v is ValueType && HasRefs(v.GetType()))
            {
                foreach (FieldInfo f in v.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(v, Remap(f.GetValue(v), map));
                return v;
            }
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var c = (IList)Activator.CreateInstance(v.GetType());
                foreach (object e in l) c.Add(Remap(e, map));
                return c;
            }
            // Any other object held in a field, such as a dictionary or a plain class instance,
            // ends up shared by original and copy; Unity instead deep-copies serializable classes
            // and leaves fields of unserializable types at what the copy's own initializers gave
            // them.
            return v;
        }
    }

    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)Engine.Now;
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct EarlyUpdate { public struct UpdateAsyncReadbackManager { } }
    public struct TimeUpdate { public struct WaitForLastPresentationAndUpdateTime { } }
    public struct Update { public struct ScriptRunBehaviourUpdate { } public struct ScriptRunDelayedDynamicFrameRate { } }
    public struct PreLateUpdate { public struct ScriptRunBehaviourLateUpdate { } }
    public struct PostLateUpdate { public struct PlayerUpdateGUI { } public struct FinishFrameRendering { } }
}

namespace UnityEngine.LowLevel
{
    public partial struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static partial class PlayerLoop
    {
        internal static PlayerLoopSystem s_current = GetDefaultPlayerLoop();
        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(s_current);
        public static void SetPlayerLoop(PlayerLoopSystem loop) => s_current = Copy(loop);
        static PlayerLoopSystem GetDefaultPlayerLoop()
        {
            static PlayerLoopSystem S(Type t, params Type[] subs) => new PlayerLoopSystem { type = t, subSystemList = subs.Select(s => new PlayerLoopSystem { type = s }).ToArray() };
            // This default loop has only five phases, each with just the systems the engine runs,
            // and is private; Unity's default loop also has phases such as Initialization and
            // FixedUpdate and many more systems, and PlayerLoop.GetDefaultPlayerLoop is public
            // there.
            return new PlayerLoopSystem
            {
                subSystemList = new[]
                {
                    S(typeof(UnityEngine.PlayerLoop.EarlyUpdate), typeof(UnityEngine.PlayerLoop.EarlyUpdate.UpdateAsyncReadbackManager)),
                    S(typeof(UnityEngine.PlayerLoop.TimeUpdate), typeof(UnityEngine.PlayerLoop.TimeUpdate.WaitForLastPresentationAndUpdateTime)),
                    S(typeof(UnityEngine.PlayerLoop.Update), typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate), typeof(UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate)),
                    S(typeof(UnityEngine.PlayerLoop.PreLateUpdate), typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)),
                    S(typeof(UnityEngine.PlayerLoop.PostLateUpdate), typeof(UnityEngine.PlayerLoop.PostLateUpdate.PlayerUpdateGUI), typeof(UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering)),
                }
            };
        }
        // The loop is a value: arrays are copied so a caller's edits only count once it is set.
        static PlayerLoopSystem Copy(PlayerLoopSystem s)
        {
            if (s.subSystemList != null) s.subSystemList = s.subSystemList.Select(Copy).ToArray();
            return s;
        }
    }
}
