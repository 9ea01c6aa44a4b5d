/*
 * Runs a background pass that pre-builds cache pieces for a list of places around the world,
 * nearest and most wanted first, until a byte budget or the cache limit is reached or nothing is
 * left. Start or OnPlayerSpawned plans the areas with Plan and launches worker threads through
 * Begin. Each worker takes (stage, key) items from a shared queue, generates and saves them, and
 * calls Expand to queue the next area's missing keys when the queue runs dry. A job number ties
 * workers to the current run: Stop, Finish and WorldClosing raise it so older threads leave. Tick
 * pauses work on the main thread, and Save/Load keep progress in prepare.txt so an unfinished run
 * resumes after the next spawn.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace WorldCache
{
    /// <summary>
    /// The first three are the modes offered in the settings, in this order; Entry and Points are
    /// the runs of the first-entry question and of an invitation.
    /// </summary>
    internal enum PrepareMode { Smart, AroundMe, WholeWorld, Entry, Points }

    internal static class Prepare
    {
        /// <summary>
        /// One place to walk: the stages are asked for keys within Radius of Pos, and Phase is the
        /// label the overlay shows while it is being expanded.
        /// </summary>
        private sealed class Area
        {
            internal Vector3 Pos;
            internal float Radius;
            internal string Phase;
        }

        /// <summary>
        /// What Load reads back from prepare.txt, used by OnPlayerSpawned to carry on an unfinished
        /// run.
        /// </summary>
        private sealed class State
        {
            internal bool Running;
            internal PrepareMode Mode;
            internal long Budget;
            internal long Written;
            internal List<Vector3> Points;
        }

        /// <summary>
        /// Guards mode, budget, areas, areaCursor, phase and the run switches against Start, Stop,
        /// Finish and Expand racing each other.
        /// </summary>
        private static readonly object gate = new object();
        private static List<Area> areas = new List<Area>();
        /// <summary>
        /// Pending (stage, key) pairs to generate; filled by Expand, drained by workers, and
        /// emptied whenever a run begins or ends.
        /// </summary>
        private static readonly ConcurrentQueue<KeyValuePair<Stage, string>> items = new ConcurrentQueue<KeyValuePair<Stage, string>>();
        private static readonly List<Thread> threads = new List<Thread>();
        /// <summary>
        /// Run number captured by every worker; any change makes old workers leave their loop and
        /// keeps them from saving or finishing.
        /// </summary>
        private static volatile int job;
        private static volatile bool running;
        private static volatile bool fast;
        /// <summary>
        /// Set when an Entry run used up its places with budget left, so Tick can start a Smart run
        /// with continueBudget.
        /// </summary>
        private static volatile bool continueSmart;
        private static long continueBudget;
        private static string phase = "";
        private static PrepareMode mode;
        private static long budget;
        private static long written;
        private static long itemsDone;
        /// <summary>
        /// Index of the next area in areas that Expand will take; only read and moved under gate.
        /// </summary>
        private static int areaCursor;
        /// <summary>
        /// Counts threads that are taking or generating a piece or expanding an area. A worker may finish the
        /// run only when this is zero and the queue is empty, because otherwise pieces may still be
        /// on their way into the queue.
        /// </summary>
        private static int busy;
        private static volatile string pauseReason;
        private static string finished;
        /// <summary>
        /// Stopwatch seconds of the last finish or user stop; starting far in the past keeps the
        /// finished message hidden until something finishes.
        /// </summary>
        private static float finishedAt = -100f;
        private static float goodSince;
        /// <summary>
        /// World size of one explored-map sample block, updated by Explored(); Plan uses three
        /// quarters of it as the radius for explored points.
        /// </summary>
        private static float exploredCell = 256f;
        private static GUIStyle label;
        private static Texture2D white;
        /// <summary>
        /// Host bases and portals from an invitation; replaced by Start or Load when they bring
        /// points, and written to prepare.txt.
        /// </summary>
        internal static List<Vector3> InvitePoints = new List<Vector3>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Stopwatch based, so Finish and Stop can stamp times from worker threads as well as the
        /// main thread.
        /// </summary>
        private static float Clock => (float)clock.Elapsed.TotalSeconds;
        internal static bool Fast => fast;

        /// <summary>
        /// Drops fast mode: workers start sleeping between pieces again, those above the thread
        /// setting leave, and Tick may pause the run again.
        /// </summary>
        internal static void ToBackground() => fast = false;

        internal static bool Running => running;
        internal static PrepareMode Mode => mode;
        internal static long Budget => budget;
        internal static long WrittenBytes => Interlocked.Read(ref written);
        internal static string PauseReason => pauseReason;
        internal static string Phase => Plugin.Pick(phase);
        internal static string Finished => finished;
        /// <summary>
        /// Share of the budget written so far, kept in 0..1; 0 when no budget is set.
        /// </summary>
        internal static float Progress => budget > 0L ? Mathf.Clamp01((float)WrittenBytes / budget) : 0f;

        internal static string ModeName(PrepareMode m)
        {
            switch (m)
            {
                case PrepareMode.Smart: return Plugin.T("Умно", "Smart");
                case PrepareMode.AroundMe: return Plugin.T("Вокруг меня", "Around me");
                case PrepareMode.WholeWorld: return Plugin.T("Весь мир", "Whole world");
                case PrepareMode.Entry: return Plugin.T("Ближайшее", "Nearest");
                // Covers PrepareMode.Points.
                default: return Plugin.T("Базы и порталы хоста", "Host's bases and portals");
            }
        }

        internal static bool Start(PrepareMode m, long bytes, List<Vector3> points = null, bool fastMode = false)
        {
            // Needs an open store and a spawned player, since Plan measures from the player's
            // position.
            if (!Stages.Open || Player.m_localPlayer == null)
            {
                Plugin.Message(Plugin.T("Подготовка - только в мире.", "Preparing works in a world only."));
                return false;
            }
            if (!Plugin.Enabled.Value)
            {
                Plugin.Message(Plugin.T("Кэш мира выключен.", "The world cache is off."));
                return false;
            }
            // Ends any current run without the user-stop message or a save, so the new run's Save
            // below records the new settings.
            Stop(false);
            lock (gate)
            {
                mode = m;
                // Whole World runs up to the cache limit; any other mode gets at least 16 MiB, so
                // a request for 1 MiB still becomes 16 MiB.
                budget = m == PrepareMode.WholeWorld ? Plugin.LimitBytes : Math.Max(16L << 20, bytes);
                Interlocked.Exchange(ref written, 0L);
                Interlocked.Exchange(ref itemsDone, 0L);
                if (points != null) InvitePoints = points;
                fast = fastMode;
                Begin();
            }
            // Writes running=1 with the new mode and budget, so OnPlayerSpawned can resume this
            // run after a restart.
            Save();
            Plugin.Log($"preparing the world: {ModeName(mode)}, {Plugin.Megabytes(budget)}, {areas.Count} areas");
            return true;
        }

        /// <summary>
        /// Called under gate: plans the areas, clears leftovers, takes a new job number and starts
        /// the workers for it.
        /// </summary>
        private static void Begin()
        {
            areas = Plan(mode);
            areaCursor = 0;
            while (items.TryDequeue(out _)) { }
            finished = null; phase = "";
            // Threads of an earlier run still holding the old number see the change and leave.
            int id = ++job;
            running = true;
            threads.Clear();
            // Fast mode uses all cores but one (at least one); otherwise the PrepareThreads
            // setting, kept between 1 and 8.
            int n = fast ? Math.Max(1, Environment.ProcessorCount - 1) : Mathf.Clamp(Plugin.PrepareThreads.Value, 1, 8);
            for (int i = 0; i < n; i++)
            {
                int index = i;
                // Background threads do not keep the process alive; below-normal priority outside
                // fast mode lets the game's own threads go first.
                Thread t = new Thread(() => Work(id, index)) { Name = "WorldCache prepare " + i, IsBackground = true, Priority = fast ? ThreadPriority.Normal : ThreadPriority.BelowNormal };
                threads.Add(t);
                t.Start();
            }
        }

        internal static void Stop(bool byUser)
        {
            lock (gate)
            {
                // Nothing to do when no run is active, so a stray Stop keeps the last finished
                // message.
                if (!running) return;
                running = false;
                // Raising the job number makes the workers leave and keeps an in-flight piece from
                // being saved.
                job++;
                while (items.TryDequeue(out _)) { }
                fast = false;
                continueSmart = false;
                if (byUser) { finished = Plugin.T("Остановлено", "Stopped"); finishedAt = Clock; Plugin.Log("preparing stopped"); }
            }
            if (byUser) Save();
        }

        /// <summary>
        /// Saves progress first while running is still true, so the next spawn can carry on; then
        /// cancels the run without taking the gate.
        /// </summary>
        internal static void WorldClosing()
        {
            if (running) Save();
            fast = false;
            continueSmart = false;
            running = false;
            job++;
            while (items.TryDequeue(out _)) { }
        }

        /// <summary>
        /// Ends the run once: a call from a worker of an older run, or a second call after another
        /// worker already finished, does nothing.
        /// </summary>
        private static void Finish(int id, string why, bool exhausted = false)
        {
            lock (gate)
            {
                if (id != job || !running) return;
                running = false;
                job++;
                finished = why;
                finishedAt = Clock;
                // An Entry run that ran out of places with more than 16 MiB left hands the rest to
                // a Smart run; budget 512 MiB with 100 MiB written passes on 412 MiB.
                if (mode == PrepareMode.Entry && exhausted && budget - WrittenBytes > 16L << 20)
                {
                    continueSmart = true;
                    continueBudget = budget - WrittenBytes;
                }
                fast = false;
            }
            Plugin.Log($"preparing finished: {why} ({Plugin.Megabytes(WrittenBytes)}, {Interlocked.Read(ref itemsDone)} pieces)");
            Save();
        }

        /// <summary>
        /// Counts bytes written into the store toward the budget; only positive amounts while a run
        /// is active.
        /// </summary>
        internal static void OnWritten(string folder, long delta)
        {
            if (running && delta > 0L) Interlocked.Add(ref written, delta);
        }

        // The list of places to walk, from the most wanted to the least.
        private static List<Area> Plan(PrepareMode m)
        {
            List<Area> list = new List<Area>();
            Player player = Player.m_localPlayer;
            Vector3 me = player != null ? player.transform.position : Vector3.zero;
            float R = Plugin.AroundRadius.Value;

            // Exact duplicate points are dropped and the rest ordered nearest to the player first.
            void Add(IEnumerable<Vector3> points, float radius, string name)
            {
                foreach (Vector3 p in points.Distinct().OrderBy(v => (v - me).sqrMagnitude))
                    list.Add(new Area { Pos = p, Radius = radius, Phase = name });
            }
            // Adds widening rings around the player, doubling from the given radius while it stays
            // at most 80000; with R = 500 that is 1000, 2000 and so on up to 64000, seven rings.
            void Others(float from)
            {
                for (float r = from; r <= 80000f; r *= 2f)
                    list.Add(new Area { Pos = me, Radius = r, Phase = Plugin.P("Остальное по расстоянию", "The rest by distance") });
            }

            // Areas are expanded in list order, so the player's own surroundings always come first
            // in every mode but Points.
            switch (m)
            {
                case PrepareMode.Points:
                    Add(InvitePoints, 200f, Plugin.P("Базы и порталы хоста", "Host's bases and portals"));
                    break;
                case PrepareMode.AroundMe:
                    list.Add(new Area { Pos = me, Radius = R, Phase = Plugin.P("Вокруг меня", "Around me") });
                    Others(R * 2f);
                    break;
                case PrepareMode.WholeWorld:
                    list.Add(new Area { Pos = me, Radius = R, Phase = Plugin.P("Вокруг меня", "Around me") });
                    Others(R * 2f);
                    break;
                case PrepareMode.Entry:
                    list.Add(new Area { Pos = me, Radius = R, Phase = Plugin.P("Вокруг меня", "Around me") });
                    Add(Bases(), 200f, Plugin.P("Базы и порталы", "Bases and portals"));
                    Add(Explored(), 0f, Plugin.P("Открытое на карте", "Explored on the map"));
                    Add(Places(), 200f, Plugin.P("Алтари и найденные места", "Altars and found places"));
                    break;
                default: // Smart
                    list.Add(new Area { Pos = me, Radius = R, Phase = Plugin.P("Вокруг меня", "Around me") });
                    Add(Bases(), 200f, Plugin.P("Базы и порталы", "Bases and portals"));
                    Add(Explored(), 0f, Plugin.P("Открытое на карте", "Explored on the map"));
                    Add(Places(), 200f, Plugin.P("Алтари и найденные места", "Altars and found places"));
                    Others(R * 2f);
                    break;
            }
            // 0 means "one cell of the explored map", see Explored().
            foreach (Area a in list) if (a.Radius <= 0f) a.Radius = exploredCell * 0.75f;
            return list;
        }

        /// <summary>
        /// Respawn and home points, bed and icon pins, invitation points and, on the server, the
        /// host's points from Invite.
        /// </summary>
        private static IEnumerable<Vector3> Bases()
        {
            List<Vector3> list = new List<Vector3>();
            PlayerProfile profile = Game.instance?.GetPlayerProfile();
            if (profile != null)
            {
                if (profile.HaveCustomSpawnPoint()) list.Add(profile.GetCustomSpawnPoint());
                list.Add(profile.GetHomePoint());
            }
            if (Minimap.instance != null)
            {
                foreach (Minimap.PinData pin in Pins(Minimap.instance))
                    if (pin.m_type == Minimap.PinType.Bed || pin.m_type == Minimap.PinType.Icon0 || pin.m_type == Minimap.PinType.Icon1 ||
                        pin.m_type == Minimap.PinType.Icon2 || pin.m_type == Minimap.PinType.Icon3 || pin.m_type == Minimap.PinType.Icon4)
                        list.Add(pin.m_pos);
            }
            list.AddRange(InvitePoints);
            if (ZNet.instance != null && ZNet.instance.IsServer()) list.AddRange(Invite.HostPoints());
            // Points within one unit of the world origin are dropped.
            return list.Where(p => p.sqrMagnitude > 1f);
        }

        // What has actually been explored on the map.
        private static IEnumerable<Vector3> Explored()
        {
            Minimap map = Minimap.instance;
            List<Vector3> list = new List<Vector3>();
            // Without the map or its conversion method there is nothing to read, and the plan gets
            // no explored areas.
            if (map == null || MapPointToWorld == null) return list;
            BitArray bits = ExploredBits(map);
            int size = TextureSize(map);
            float pixelSize = PixelSize(map);
            if (bits == null || size <= 0) return list;
            // Block size in map pixels: with a pixel size of 12, step = round(21.3) = 21 pixels
            // and exploredCell = 252 world units.
            int step = Mathf.Max(1, Mathf.RoundToInt(256f / Mathf.Max(1f, pixelSize)));
            exploredCell = step * pixelSize;
            // Samples the middle pixel of each block; the grid is row-major, so pixel (x, y) is
            // bit y * size + x.
            for (int y = step / 2; y < size; y += step)
                for (int x = step / 2; x < size; x += step)
                    if (bits[y * size + x]) list.Add(MapPointToWorld(map, (x + 0.5f) / size, (y + 0.5f) / size));
            return list;
        }

        /// <summary>
        /// Boss and Hildir pins plus every location that has an icon in the zone system.
        /// </summary>
        private static IEnumerable<Vector3> Places()
        {
            List<Vector3> list = new List<Vector3>();
            if (Minimap.instance != null)
            {
                foreach (Minimap.PinData pin in Pins(Minimap.instance))
                    if (pin.m_type == Minimap.PinType.Boss || pin.m_type == Minimap.PinType.Hildir1 || pin.m_type == Minimap.PinType.Hildir2 || pin.m_type == Minimap.PinType.Hildir3)
                        list.Add(pin.m_pos);
            }
            if (ZoneSystem.instance != null) list.AddRange(LocationIcons(ZoneSystem.instance).Keys);
            return list;
        }

        /// <summary>
        /// Harmony accessors for private members of Minimap and ZoneSystem, built once when the
        /// class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
        private static readonly AccessTools.FieldRef<Minimap, BitArray> ExploredBits = AccessTools.FieldRefAccess<Minimap, BitArray>("m_explored");
        private static readonly AccessTools.FieldRef<Minimap, int> TextureSize = AccessTools.FieldRefAccess<Minimap, int>("m_textureSize");
        private static readonly AccessTools.FieldRef<Minimap, float> PixelSize = AccessTools.FieldRefAccess<Minimap, float>("m_pixelSize");
        private static readonly Func<Minimap, float, float, Vector3> MapPointToWorld =
            AccessTools.MethodDelegate<Func<Minimap, float, float, Vector3>>(
                AccessTools.Method(typeof(Minimap), "MapPointToWorld"));
        private static readonly AccessTools.FieldRef<ZoneSystem, Dictionary<Vector3, string>> LocationIcons = AccessTools.FieldRefAccess<ZoneSystem, Dictionary<Vector3, string>>("m_locationIcons");

        /// <summary>
        /// Worker loop for run id: checks for stop, pause and limits, takes one piece, generates
        /// and saves it, and repeats until the run ends.
        /// </summary>
        private static void Work(int id, int index)
        {
            try
            {
                while (id == job)
                {
                    Store store = Stages.Store;
                    if (store == null) return;
                    // Outside fast mode a worker whose index is at or above the current thread
                    // setting leaves, so lowering the setting or leaving fast mode sheds threads.
                    if (!fast && index >= Math.Max(1, Math.Min(8, Plugin.PrepareThreads.Value))) return;
                    // Paused by Tick or cache switched off: wait and check again without ending
                    // the run.
                    if (pauseReason != null || !Plugin.Enabled.Value) { Thread.Sleep(250); continue; }
                    if (WrittenBytes >= budget) { Finish(id, Plugin.T("Готово: набран объём", "Done: the volume is reached")); return; }
                    // Stops at 90% of the cache limit counting everything stored, not only this
                    // run's bytes.
                    if (store.Total + store.Others >= (long)(Plugin.LimitBytes * 0.9)) { Finish(id, Plugin.T("Достигнут лимит кэша", "The cache limit is reached")); return; }
                    // More than 16 MiB still waiting to be written: wait for the store to catch up
                    // before producing more.
                    if (store.PendingBytes > 16L << 20) { Thread.Sleep(50); continue; }

                    // Raised before the dequeue, so a worker that takes the last piece is busy before
                    // the queue shows empty.
                    Interlocked.Increment(ref busy);
                    if (!items.TryDequeue(out KeyValuePair<Stage, string> item))
                    {
                        Interlocked.Decrement(ref busy);
                        // Another thread is still walking the map: its pieces may not be in the queue yet.
                        if (!Expand(id))
                        {
                            if (Volatile.Read(ref busy) == 0 && items.IsEmpty) { Finish(id, Plugin.T("Готово: всё подготовлено", "Done: everything is prepared"), true); return; }
                            else Thread.Sleep(100);
                        }
                        continue;
                    }
                    Stage stage = item.Key;
                    // Skips pieces of stages that are no longer ready or that got stored since
                    // they were queued.
                    if (stage.State != StageState.Ready || Stages.Has(stage.Id, item.Value)) { Interlocked.Decrement(ref busy); continue; }
                    try
                    {
                        byte[] data = stage.Generate(item.Value);
                        // A piece generated after the run was stopped or replaced is thrown away.
                        if (data != null && id == job)
                        {
                            Stages.Save(stage.Id, item.Value, "0", data);
                            Interlocked.Increment(ref itemsDone);
                        }
                    }
                    catch (Exception e)
                    {
                        Plugin.Warn("prepare " + stage.Id + " " + item.Value + ": " + e.GetBaseException().Message);
                    }
                    finally { Interlocked.Decrement(ref busy); }
                    // Outside fast mode each piece is followed by the configured sleep to keep
                    // load on the game low.
                    int sleep = fast ? 0 : Plugin.PrepareSleepMs.Value;
                    if (sleep > 0) Thread.Sleep(sleep);
                }
            }
            catch (Exception e) { Plugin.Warn("prepare worker: " + e); }
        }

        // What to look at next: the next area's pieces go into the queue.
        private static bool Expand(int id)
        {
            Area area;
            lock (gate)
            {
                if (id != job) return false;
                // Another worker already filled the queue, so the caller just takes from it.
                if (!items.IsEmpty) return true;
                if (areaCursor >= areas.Count) return false;
                area = areas[areaCursor++];
                // The overlay shows the label of the area being worked on.
                phase = area.Phase;
                // Raised before the gate opens, so no worker sees the areas used up and nobody busy
                // while this one is still to queue its pieces.
                Interlocked.Increment(ref busy);
            }
            try
            {
                // Asks every ready stage that can both list and generate keys for the keys near
                // the area.
                foreach (Stage stage in Stages.All())
                {
                    if (stage.KeysNear == null || stage.Generate == null || stage.State != StageState.Ready) continue;
                    string[] keys;
                    try
                    {
                        keys = stage.KeysNear(area.Pos.x, area.Pos.y, area.Pos.z, area.Radius);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Warn("prepare " + stage.Id + ": keysNear failed: " + ex.GetBaseException().Message);
                        continue;
                    }
                    if (keys == null) continue;
                    foreach (string key in keys)
                        if (key != null && !Stages.Has(stage.Id, key))
                            items.Enqueue(new KeyValuePair<Stage, string>(stage, key));
                }
            }
            finally { Interlocked.Decrement(ref busy); }
            return true;
        }

        private static float fpsAverage = 60f;

        /// <summary>
        /// Main-thread tick: keeps a smoothed FPS, starts a pending Smart continuation, and decides
        /// whether workers should pause.
        /// </summary>
        internal static void Tick()
        {
            float dt = Mathf.Max(0.0001f, Time.unscaledDeltaTime);
            // Exponential average where the weight grows with frame time: at 30 FPS each frame
            // moves it about 7% toward the new value.
            fpsAverage = Mathf.Lerp(fpsAverage, 1f / dt, Mathf.Clamp01(dt * 2f));
            if (!running)
            {
                pauseReason = null;
                if (continueSmart && Stages.Open && Player.m_localPlayer != null)
                {
                    continueSmart = false;
                    // Hands the rest of an exhausted Entry run's budget to a Smart run once a
                    // player is in a world.
                    Start(PrepareMode.Smart, continueBudget);
                }
                return;
            }
            // Fast mode never pauses.
            if (fast) { pauseReason = null; return; }
            Player player = Player.m_localPlayer;
            string reason = null;
            // Reasons are checked in this order and only the first applies.
            if (player == null) reason = Plugin.T("нет игрока", "no player");
            else if (player.IsTeleporting() || Time.unscaledTime < startDelay) reason = Plugin.T("загрузка", "loading");
            else if (Plugin.PauseInCombat.Value && (player.IsSensed() || player.IsTargeted())) reason = Plugin.T("бой", "combat");
            else if (fpsAverage < Plugin.MinFps.Value) reason = Plugin.T("мало FPS", "low FPS");
            // Every bad frame restarts the good-time count.
            if (reason != null) { goodSince = Time.unscaledTime; pauseReason = reason; return; }
            // Once paused, conditions must stay good for 3 seconds before work resumes, so it does
            // not flicker on and off.
            if (pauseReason != null && Time.unscaledTime - goodSince < 3f) return;
            pauseReason = null;
        }

        // While the game is still loading there is nothing to measure, so work holds off a little at the start.
        private static float startDelay;

        /// <summary>
        /// After a spawn, resumes an unfinished run saved in prepare.txt with its mode, budget and
        /// bytes already written.
        /// </summary>
        internal static void OnPlayerSpawned()
        {
            startDelay = Time.unscaledTime + 10f;
            continueSmart = false;
            if (running || !Stages.Open) return;
            State state = Load();
            if (state == null || !state.Running) return;
            lock (gate)
            {
                // An Entry run resumes as Smart, in background speed.
                mode = state.Mode == PrepareMode.Entry ? PrepareMode.Smart : state.Mode;
                budget = state.Budget;
                fast = false;
                // Restores the written count so the budget check goes on from where it stopped.
                Interlocked.Exchange(ref written, state.Written);
                Interlocked.Exchange(ref itemsDone, 0L);
                if (state.Points != null) InvitePoints = state.Points;
                Begin();
            }
            Plugin.Log("preparing the world carries on: " + ModeName(mode) + ", " + Plugin.Megabytes(WrittenBytes) + " of " + Plugin.Megabytes(budget));
        }

        // prepare.txt: what the preparation is for and how far it has come, kept next to the store.
        private static void Save()
        {
            Store store = Stages.Store;
            if (store == null) return;
            try
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                List<string> lines = new List<string>
                {
                    "running=" + (running ? "1" : "0"),
                    "mode=" + mode,
                    "budget=" + budget.ToString(inv),
                    "written=" + WrittenBytes.ToString(inv),
                    "points=" + string.Join(";", InvitePoints.Select(p => p.x.ToString("R", inv) + "," + p.y.ToString("R", inv) + "," + p.z.ToString("R", inv)))
                };
                File.WriteAllLines(Path.Combine(store.Root, "prepare.txt"), lines);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Plugin.Warn("prepare.txt: " + e.Message); }
        }

        private static State Load()
        {
            Store store = Stages.Store;
            string path = store != null ? Path.Combine(store.Root, "prepare.txt") : null;
            if (path == null || !File.Exists(path)) return null;
            try
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                // Each line splits at its first '=' only; lines without one are ignored, and a
                // duplicate key makes the whole file unreadable.
                Dictionary<string, string> dict = File.ReadAllLines(path).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
                State state = new State
                {
                    Running = dict.TryGetValue("running", out string run) && run == "1",
                    Mode = dict.TryGetValue("mode", out string mo) && Enum.TryParse(mo, out PrepareMode m) ? m : default(PrepareMode),
                    Budget = dict.TryGetValue("budget", out string b) ? long.Parse(b, inv) : 1L << 30,
                    Written = dict.TryGetValue("written", out string w) ? long.Parse(w, inv) : 0L,
                    Points = new List<Vector3>()
                };
                if (dict.TryGetValue("points", out string pts))
                    foreach (string part in pts.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] xyz = part.Split(',');
                        // Points without exactly three parts are skipped; a bad number makes the
                        // whole file count as unreadable.
                        if (xyz.Length == 3)
                            state.Points.Add(new Vector3(float.Parse(xyz[0], inv), float.Parse(xyz[1], inv), float.Parse(xyz[2], inv)));
                    }
                return state;
            }
            catch (Exception e) { Plugin.Warn("prepare.txt unreadable: " + e.Message); return null; }
        }

        // The thin line at the top of the screen: how far the preparation has come, or what it finished doing.
        internal static void DrawOverlay()
        {
            // The finished or stopped message stays on screen for 6 seconds.
            bool over = finished != null && Clock - finishedAt < 6f;
            if (!Plugin.ShowProgress.Value || (!running && !over) || Player.m_localPlayer == null) return;
            // Texture and style are made on first draw; the style needs GUI.skin, which is
            // available from GUI code.
            if (white == null)
            {
                white = new Texture2D(1, 1);
                white.SetPixel(0, 0, Color.white);
                white.Apply();
            }
            if (label == null)
                label = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.RoundToInt(13f * Mathf.Max(1f, Screen.height / 1080f))
                };
            // Scales with screen height above 1080 only: at 1440 rows k = 1.33, giving a 560 by 53
            // bar and a 17 point font.
            float k = Mathf.Max(1f, Screen.height / 1080f);
            float w = 420f * k, h = 40f * k;
            Rect at = Place(w, h, k);
            float x = at.x, y = at.y;
            Color before = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(new Rect(x, y, w, h), white);
            GUI.color = new Color(0.35f, 0.75f, 1f, 0.85f);
            // Progress strip along the bottom of the box, 3 units in from each side.
            GUI.DrawTexture(new Rect(x + 3f, y + h - 7f * k, (w - 6f) * Progress, 4f * k), white);
            GUI.color = before;
            string text = running
                ? Plugin.T("Подготовка мира", "Preparing the world") + $": {Progress * 100f:0} % · {Plugin.Megabytes(WrittenBytes)} / {Plugin.Megabytes(budget)} · {Phase}" + (pauseReason != null ? " · " + Plugin.T("пауза", "paused") + ": " + pauseReason : "")
                : finished;
            GUI.Label(new Rect(x, y, w, h - 6f * k), text, label);
        }

        // Where the line is drawn. Dragged with the left mouse button, put back to the middle by a double click.
        private static bool dragging;
        private static Vector2 grab;
        private static Vector2 dragAt;

        /// <summary>
        /// Returns the box position from settings or an ongoing drag, kept on screen, and handles
        /// the mouse events that move it.
        /// </summary>
        private static Rect Place(float w, float h, float scale)
        {
            float x = Plugin.WindowX.Value, y = Plugin.WindowY.Value;
            // A stored (0, 0) means centred at the top, 8 scaled units down.
            if (x == 0f && y == 0f) { x = (Screen.width - w) / 2f; y = 8f * scale; }
            if (dragging) { x = dragAt.x; y = dragAt.y; }
            x = Mathf.Clamp(x, 0f, Mathf.Max(0f, Screen.width - w));
            y = Mathf.Clamp(y, 0f, Mathf.Max(0f, Screen.height - h));
            Rect r = new Rect(x, y, w, h);
            Event e = Event.current;
            if (e == null) return r;
            switch (e.type)
            {
                case EventType.MouseDown when e.button == 0 && r.Contains(e.mousePosition):
                    // Double click resets the stored position to (0, 0), that is centred, and
                    // places the box again.
                    if (e.clickCount >= 2) { dragging = false; Plugin.WindowX.Value = 0f; Plugin.WindowY.Value = 0f; e.Use(); return Place(w, h, scale); }
                    // grab keeps the offset of the pointer inside the box so the box does not jump
                    // under the cursor.
                    dragging = true; grab = e.mousePosition - r.position; dragAt = r.position; e.Use();
                    break;
                case EventType.MouseDrag when dragging:
                    r.position = e.mousePosition - grab;
                    r.x = Mathf.Clamp(r.x, 0f, Mathf.Max(0f, Screen.width - w));
                    r.y = Mathf.Clamp(r.y, 0f, Mathf.Max(0f, Screen.height - h));
                    dragAt = r.position;
                    e.Use();
                    break;
                case EventType.MouseUp when dragging:
                    dragging = false;
                    // x is stored as at least 1 so a box dragged to the top-left corner is not
                    // read back as (0, 0), the centred default.
                    Plugin.WindowX.Value = Mathf.Max(1f, Mathf.Round(dragAt.x));
                    Plugin.WindowY.Value = Mathf.Round(dragAt.y);
                    e.Use();
                    break;
            }
            return r;
        }
    }
}
