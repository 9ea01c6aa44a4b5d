// Stand-in for the Unity engine's player loop (UnityEngine): a real clock advanced a frame at a
// time, Update for active behaviours, coroutines, then OnGUI with any queued input event and a
// repaint pass, frames paced to a target rate. A fixed 1920x1080 screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float deltaTime => unscaledDeltaTime;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>The frame loop that the game stand-in drives.</summary>
    public static class Engine
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Queue<Event> input = new Queue<Event>();

        /// <summary>Frames a second the loop is paced to (the console's <c>fps N</c>).</summary>
        public static int TargetFrameRate = 60;

        public static float Now => (float)clock.Elapsed.TotalSeconds;

        public static void Frame()
        {
            double start = clock.Elapsed.TotalSeconds;
            Time.unscaledDeltaTime = Time.frameCount == 0 ? 1f / TargetFrameRate : (float)start - Time.unscaledTime;
            Time.unscaledTime = (float)start;
            Time.frameCount++;

            foreach (MonoBehaviour mb in Behaviours()) Call(mb, "Update");
            foreach (Coroutine c in coroutines.ToList())
                if (!c.Owner.gameObject.destroyed && !Step(c)) coroutines.Remove(c);

            while (input.Count > 0) GUI.Pass(input.Dequeue(), Behaviours());
            GUI.Pass(new Event { type = EventType.Repaint }, Behaviours());
            GUI.EndFrame();

            double wait = start + 1.0 / Math.Max(1, TargetFrameRate) - clock.Elapsed.TotalSeconds;
            if (wait > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
        }

        /// <summary>Frames for this many seconds of the real clock.</summary>
        public static void Run(float seconds, Action eachFrame = null)
        {
            double end = clock.Elapsed.TotalSeconds + seconds;
            do { Frame(); eachFrame?.Invoke(); } while (clock.Elapsed.TotalSeconds < end);
        }

        public static void QueueEvent(Event e) => input.Enqueue(e);

        /// <summary>OnApplicationQuit to every behaviour, as the engine does when the game quits.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour mb in Behaviours(true)) Call(mb, "OnApplicationQuit");
        }

        static List<MonoBehaviour> Behaviours(bool all = false)
        {
            GameObject[] objects;
            lock (GameObject.All) objects = GameObject.All.ToArray();
            return objects.Where(go => all || go.activeInHierarchy)
                .SelectMany(go => go.components.OfType<MonoBehaviour>().ToList())
                .Where(mb => all || mb.enabled).ToList();
        }

        internal static void Call(MonoBehaviour mb, string message)
        {
            try { mb.Send(message); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  :  Unity] {mb.GetType().Name}.{message}: {e.InnerException}"); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            // The routine runs to its first yield at once, as in the engine.
            if (Step(c)) coroutines.Add(c);
            return c;
        }

        /// <summary>Runs a coroutine to its next yield; a yielded IEnumerator runs to its end first. False once it ended.</summary>
        static bool Step(Coroutine c)
        {
            while (c.Stack.Count > 0)
            {
                IEnumerator top = c.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Console.WriteLine($"[Error  :  Unity] coroutine of {c.Owner.GetType().Name}: {e}"); return false; }
                if (!more) { c.Stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { c.Stack.Push(nested); continue; }
                return true;
            }
            return false;
        }
    }
}
