// Stand-in of the Unity engine's player loop: one main thread with a SynchronizationContext pumped
// each frame (so async code resumes on it), Start/Update/FixedUpdate, coroutines and their yields.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    /// <summary>The frame loop. The game stand-in (or a test) calls Install once on its main thread, then Frame.</summary>
    public static class EngineLoop
    {
        sealed class MainThreadContext : SynchronizationContext
        {
            internal readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == mainThread) d(state);
                else
                {
                    using (var done = new ManualResetEventSlim())
                    {
                        Post(s => { try { d(s); } finally { done.Set(); } }, state);
                        done.Wait();
                    }
                }
            }
            public override SynchronizationContext CreateCopy() => this;
        }

        sealed class Routine
        {
            public MonoBehaviour owner;
            public Stack<IEnumerator> stack = new Stack<IEnumerator>();
            public object waiting;
            public float until;
            public Coroutine handle;
        }

        static MainThreadContext context;
        static Thread mainThread;
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<Routine> routines = new List<Routine>();
        static readonly Stopwatch clock = new Stopwatch();
        public static int FrameCount { get; private set; }

        /// <summary>Makes the calling thread the main thread: installs the pumped SynchronizationContext.</summary>
        public static void Install()
        {
            mainThread = Thread.CurrentThread;
            if (context == null) context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(context);
            if (!clock.IsRunning) clock.Start();
        }

        internal static float RealTime => (float)clock.Elapsed.TotalSeconds;

        internal static void Register(Behaviour b) => behaviours.Add(b);

        /// <summary>Runs the action on the main thread, when the loop next pumps.</summary>
        public static void Post(Action action) => context.Post(_ => action(), null);

        /// <summary>Runs queued continuations only (no frame); used while the main thread waits.</summary>
        public static void Pump()
        {
            int n = context.queue.Count;
            while (n-- > 0 && context.queue.TryDequeue(out var item))
            {
                try { item.Item1(item.Item2); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        /// <summary>One frame: continuations, Start, FixedUpdate, Update, coroutines, end of frame.</summary>
        public static void Frame()
        {
            FrameCount++;
            Time.Advance();
            Input.NextFrame();
            Pump();
            behaviours.RemoveAll(b => b.destroyed);
            foreach (Behaviour b in behaviours.ToList())
                if (!b.destroyed && !b.started && b.isActiveAndEnabled) { b.started = true; b.SendMessageSafe("Start"); }
            foreach (Behaviour b in behaviours.ToList())
                if (!b.destroyed && b.started && b.isActiveAndEnabled) b.SendMessageSafe("FixedUpdate");
            foreach (Behaviour b in behaviours.ToList())
                if (!b.destroyed && b.started && b.isActiveAndEnabled) b.SendMessageSafe("Update");
            RunRoutines(false);
            RunRoutines(true);
            SceneManagement.SceneManager.FinishPendingLoads();
        }

        /// <summary>Runs frames until the condition holds or the real-time limit passes; true when it held.</summary>
        public static bool RunUntil(Func<bool> condition, float seconds = 10f, int frameMs = 5)
        {
            float end = RealTime + seconds;
            while (!condition())
            {
                if (RealTime > end) return false;
                Frame();
                Thread.Sleep(frameMs);
            }
            return true;
        }

        public static void RunFor(float seconds, int frameMs = 5) => RunUntil(() => false, seconds, frameMs);

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var r = new Routine { owner = owner };
            r.handle = new Coroutine(() => routines.Remove(r));
            r.stack.Push(routine);
            routines.Add(r);
            Step(r, false);
            return r.handle;
        }

        static void RunRoutines(bool endOfFrame)
        {
            foreach (Routine r in routines.ToList())
            {
                if (!routines.Contains(r)) continue;
                if (!r.owner || !r.owner.gameObject.activeInHierarchy) { r.handle.Stop(); continue; }
                if ((r.waiting is WaitForEndOfFrame) != endOfFrame) continue;
                bool ready;
                try { ready = Ready(r); }
                catch (Exception ex) { Debug.LogException(ex); r.handle.Stop(); continue; }
                if (ready) Step(r, true);
            }
        }

        static bool Ready(Routine r)
        {
            switch (r.waiting)
            {
                case null: return true;
                case WaitForEndOfFrame _: return true;
                case WaitForSeconds _: return Time.time >= r.until;
                case WaitForSecondsRealtime _: return RealTime >= r.until;
                case WaitUntil w: return w.predicate();
                case AsyncOperation op: return op.isDone;
                case Coroutine c: return c.IsDone;
                default: return true;
            }
        }

        static void Step(Routine r, bool resume)
        {
            while (true)
            {
                IEnumerator top = r.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); r.handle.Stop(); return; }
                if (!more)
                {
                    r.stack.Pop();
                    if (r.stack.Count == 0) { r.handle.Stop(); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { r.stack.Push(nested); continue; }
                r.waiting = y;
                if (y is WaitForSeconds s) r.until = Time.time + s.seconds;
                else if (y is WaitForSecondsRealtime rs) r.until = RealTime + rs.seconds;
                else if (y is WaitUntil w && w.predicate()) { r.waiting = null; }
                return;
            }
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        readonly Action onStop;
        internal Coroutine(Action onStop) { this.onStop = onStop; }
        internal bool IsDone { get; private set; }
        internal void Stop() { if (IsDone) return; IsDone = true; onStop(); }
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float seconds; public WaitForSecondsRealtime(float time) { seconds = time; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitUntil : YieldInstruction { internal readonly Func<bool> predicate; public WaitUntil(Func<bool> predicate) { this.predicate = predicate; } }
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// isDone is this stub's only member. Unity's AsyncOperation also has progress, priority,
        /// allowSceneActivation and a completed event.
        /// </summary>
        public bool isDone { get; internal set; }
    }

    public static class Time
    {
        static float lastReal;
        public static float timeScale { get; set; } = 1f;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float realtimeSinceStartup => EngineLoop.RealTime;
        internal static void Advance()
        {
            float now = EngineLoop.RealTime;
            // deltaTime is the real elapsed time times timeScale, with no upper cap, whereas Unity
            // clamps it to Time.maximumDeltaTime. The first frame's delta also covers all time
            // since Install, because lastReal starts at 0 and the clock starts at Install.
            deltaTime = (now - lastReal) * timeScale;
            time += deltaTime;
            lastReal = now;
        }
    }
}
