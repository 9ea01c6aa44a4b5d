/*
 * Keeps the table of cache stages, built-in ones and ones registered by mods, and ties each
 * stage's cached data to a key made from the current world and its generation. OpenWorld opens a
 * Store named from the world's uid and seed and reads its meta. It works out the generator
 * signature with CheckGenerator, then each stage's signature with Check, which goes on to the
 * stages that depend on it. A stored signature that differs throws the stage's cache away, but
 * only once the generation is final (Recheck with makeFinal, or Tick on a dedicated server). A
 * newly keyed stage gets a spot check on the thread pool, run at once or later from Update when
 * CanVerify refuses, and then becomes Ready. Load serves only Ready stages and Save refuses
 * Waiting ones. Most state is guarded by gate, while store is volatile and read without the lock.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace WorldCache
{
    // The stages, the signature of each stage, and the key of each world.
    internal static class Stages
    {
        /// <summary>
        /// The one lock for the stage table, the deferred list, meta and the signatures. Register
        /// and OpenWorld call Check while holding it, and a spot check's thread takes it again
        /// before it changes a stage.
        /// </summary>
        private static readonly object gate = new object();

        // id → stage
        private static readonly Dictionary<string, Stage> stages = new Dictionary<string, Stage>(StringComparer.Ordinal);

        // The stages waiting for a moment when their spot check can run.
        private static readonly List<Stage> deferred = new List<Stage>();

        /// <summary>
        /// Shared by all spot checks, so SampleFiles is called under lock(random): System.Random is
        /// not thread-safe.
        /// </summary>
        private static readonly Random random = new Random();

        /// <summary>
        /// The reserved id of the world generation itself. It may appear in a stage's Deps but is
        /// never in the table, and its signature is kept in meta under "stage:" plus this id.
        /// </summary>
        internal const string Generator = "game.generator";

        /// <summary>
        /// Volatile so Load, Save, Has, Invalidate and RunCheck can read it without the lock. Each
        /// copies it to a local first, so a world closing meanwhile cannot turn it null halfway
        /// through.
        /// </summary>
        private static volatile Store store;
        private static Dictionary<string, string> meta;                     // what this folder's meta.txt holds

        // This world's own parts of the key (WorldKey.World).
        private static SortedDictionary<string, string> worldParts;

        // The world generation's parts; with worldParts they make the generator signature.
        private static SortedDictionary<string, string> genParts;
        /// <summary>
        /// Null after OpenWorld and CloseWorld, so the next CheckGenerator counts as a change. It
        /// goes into every mod stage's hash.
        /// </summary>
        private static string generatorSignature;

        /// <summary>
        /// Restarted by OpenWorld; LogEntry reports it and Tick uses it for the 30 s rule.
        /// </summary>
        private static readonly Stopwatch opened = new Stopwatch();

        // The mods that ever registered a stage (registrants.txt).
        private static HashSet<string> registrants;

        internal static Store Store { get { return store; } }
        internal static bool Open { get { return store != null; } }

        /// <summary>
        /// True when the opened store had no entries, and set again when a stage with KeysNear
        /// loses more than 1 MiB; LogEntry then reports the cache as "empty".
        /// </summary>
        internal static volatile bool Fresh;

        // Whether the world generation is final. Before that, changed signatures are not stored and
        // nothing is thrown away.
        private static bool final;

        // The folder of the last visit, which may still be writing.
        private static Store finishing;

        internal static Stage Get(string id)
        {
            // A null id is looked up as "" so TryGetValue does not throw.
            lock (gate) return stages.TryGetValue(id ?? "", out Stage s) ? s : null;
        }

        internal static List<Stage> All()
        {
            // Built-in stages first, then the rest, each group by ordinal id; the copy lets
            // callers enumerate without holding the lock.
            lock (gate) return stages.Values.OrderBy(s => s.Builtin ? 0 : 1).ThenBy(s => s.Id, StringComparer.Ordinal).ToList();
        }

        private static string RegistrantsPath => Path.Combine(Store.BaseFolder, "registrants.txt");

        /// <summary>
        /// Reads registrants.txt once, on first use, under the lock; a failed read only warns and
        /// leaves the set empty. A guid counts if it is in the file or owns a mod stage in the
        /// table now.
        /// </summary>
        internal static bool IsRegistrant(string guid)
        {
            lock (gate)
            {
                if (registrants == null)
                {
                    registrants = new HashSet<string>(StringComparer.Ordinal);
                    try
                    {
                        // Lines are trimmed and blank ones skipped.
                        if (File.Exists(RegistrantsPath))
                            foreach (string line in File.ReadAllLines(RegistrantsPath))
                                if (line.Trim().Length > 0) registrants.Add(line.Trim());
                    }
                    catch (Exception e) { Plugin.Warn("registrants.txt: " + e.Message); }
                }
                return registrants.Contains(guid)
                       || stages.Values.Any(s => !s.Builtin && s.Owner == guid);
            }
        }

        /// <summary>
        /// Called by Register under gate; the lock is reentrant, so IsRegistrant's own lock nests.
        /// </summary>
        private static void Remember(string guid)
        {
            // loads the list if that has not happened yet
            IsRegistrant(guid);
            // A guid already known causes no write; a new one rewrites the whole file, sorted.
            if (!registrants.Add(guid)) return;
            try
            {
                Directory.CreateDirectory(Store.BaseFolder);
                File.WriteAllLines(RegistrantsPath, registrants.OrderBy(g => g, StringComparer.Ordinal));
            }
            catch (Exception e) { Plugin.Warn("registrants.txt: " + e.Message); }
        }

        /// <summary>
        /// No id checks: it replaces any stage with the same id, counters included.
        /// </summary>
        internal static void AddBuiltin(Stage stage)
        {
            stage.Builtin = true;
            lock (gate) stages[stage.Id] = stage;
        }

        // A mod taking part. false for an invalid or taken id.
        internal static bool Register(Stage stage)
        {
            // Ids starting with "game." are reserved for the game's own stages.
            if (string.IsNullOrEmpty(stage.Id) || stage.Id == Generator || stage.Id.StartsWith("game.", StringComparison.Ordinal))
            {
                Plugin.Warn("stage id '" + stage.Id + "' is not allowed (empty or reserved)");
                return false;
            }
            lock (gate)
            {
                if (stages.TryGetValue(stage.Id, out Stage taken))
                {
                    // Example: mod A registering "a.trees" again keeps its counters; mod B trying
                    // "a.trees" is refused, as is anyone replacing a built-in.
                    if (taken.Builtin || taken.Owner != stage.Owner)
                    {
                        Plugin.Warn("stage '" + stage.Id + "' of " + stage.Owner + " refused: it belongs to " + taken.Owner);
                        return false;
                    }
                    // the same mod again: the counters carry over
                    stage.Hits = taken.Hits;
                    stage.Misses = taken.Misses;
                    stage.Saves = taken.Saves;
                }
                Remember(stage.Owner);
                // registered while a world is open: it goes again when the world closes
                stage.WorldScoped = store != null;
                stage.State = StageState.Waiting;
                stages[stage.Id] = stage;
                Plugin.Log("stage " + stage.Id + " registered by " + stage.Owner + " v" + stage.Version
                           + " (config " + stage.ConfigHash
                           + (stage.Deps.Length > 0 ? ", needs " + string.Join(",", stage.Deps) : "") + ")");
                // a world that is already open: checked at once
                if (store != null) { CheckGenerator(null); Check(stage, 0); }
            }
            return true;
        }

        // A world's generator starts - also for the same world again.
        internal static void OpenWorld(World world)
        {
            lock (gate)
            {
                // Same uid and seed give the same cache folder.
                string wname = world.m_uid + "_" + world.m_seed;
                // The same world again: only the world parts are refreshed and the generation
                // rechecked, not made final; store, meta and counters stay.
                if (store != null && store.Name == wname)
                {
                    worldParts = WorldKey.World(world);
                    Recheck("the generator initialized again", false);
                    return;
                }
                CloseWorld();
                // The last visit to this world is still writing: that is waited for first.
                if (finishing != null && finishing.Writing && finishing.Name == wname)
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    finishing.WaitWriter(30000);
                    Plugin.Log("waited " + sw.ElapsedMilliseconds + " ms for the last visit's writes");
                }
                store = new Store(wname);
                Fresh = store.Count == 0;
                EntryPrompt.WorldOpened();
                store.Written = Prepare.OnWritten;
                meta = store.ReadMeta();
                worldParts = WorldKey.World(world);
                // Until final, a differing stored signature only makes a stage wait; nothing is
                // deleted.
                final = false;                        // the spawn point is not there yet
                opened.Reset(); opened.Start();
                entryLogged = false;
                // Counters reset so LogEntry reports this visit alone.
                foreach (Stage s in stages.Values) { s.Hits = 0; s.Misses = 0; s.Saves = 0; }
                generatorSignature = null;
                Plugin.Log("world " + world.m_name + " (" + store.Name + "): cache in " + store.Root);
                // Must come before the stage checks: Check reads genParts and generatorSignature.
                // With generatorSignature just nulled, this counts as a change.
                CheckGenerator("entering the world");
                // every stage is checked again
                foreach (Stage s in stages.Values.ToList()) { s.Signature = null; s.State = StageState.Waiting; }
                foreach (Stage s in stages.Values.ToList()) Check(s, 0);
            }
        }

        // Checks the generation again; makeFinal makes it final.
        internal static void Recheck(string reason, bool makeFinal)
        {
            lock (gate)
            {
                // Without an open world there is nothing to recheck.
                if (store == null) return;
                if (makeFinal) final = true;
                bool changed = CheckGenerator(reason);
                foreach (Stage s in stages.Values.ToList())
                    if (changed || makeFinal || s.Builtin) Check(s, 0);
            }
        }

        internal static void CloseWorld()
        {
            lock (gate)
            {
                if (store == null) return;
                // Runs while store is still set.
                Prepare.WorldClosing();

                Stopwatch sw = Stopwatch.StartNew();
                Store old = store;
                // Cleared before Close so concurrent Load and Save already see no world.
                store = null;
                // when the game quits, the last pieces are waited for a moment
                old.Close(Plugin.Quitting ? 1000 : 0);
                // Kept so a later OpenWorld of the same world can wait for its writer.
                finishing = old;

                // the stages registered while the world was open
                foreach (string id in stages.Values.Where(s => s.WorldScoped && !s.Builtin).Select(s => s.Id).ToList())
                    stages.Remove(id);
                foreach (Stage s in stages.Values) { s.State = StageState.Waiting; s.Signature = null; }
                // A spot check still running has no effect afterwards, since its store no longer
                // matches.
                deferred.Clear();
                meta = null;
                generatorSignature = null;
                Plugin.Log("world left: cache closed in " + sw.ElapsedMilliseconds + " ms"
                           + " (" + old.PendingCount + " writes finishing in the background)");
            }
        }

        // The world generation's parts now; true if they changed since the latest
        // check.
        private static bool CheckGenerator(string reason)
        {
            // Refreshed on each call; built-in stages read genParts in Check.
            genParts = WorldKey.Generation();
            string sig = WorldKey.Signature(worldParts, genParts);
            // An unchanged signature is skipped unless the generation is now final and the stored
            // one still differs: a change seen before the spawn is stored, logged and counted as a
            // change then.
            if (sig == generatorSignature && !(final && meta.TryGetValue("stage:" + Generator, out string kept) && kept != sig)) return false;
            var all = new SortedDictionary<string, string>(worldParts, StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> p in genParts) all[p.Key] = p.Value;

            // No stored generator entry counts as unchanged, so a new world stores its signature
            // at once.
            bool was = meta.TryGetValue("stage:" + Generator, out string old) && old != sig;
            if (was && final)
                Plugin.Log("world generation changed (" + (reason ?? "a stage registered") + "): "
                           + WorldKey.Describe(
                               WorldKey.Deserialize(meta.TryGetValue("parts:" + Generator, out string oldParts) ? oldParts : ""),
                               all));
            generatorSignature = sig;

            // a changed generation is stored only once it is final
            if (!was || final)
            {
                meta["stage:" + Generator] = sig;
                meta["parts:" + Generator] = WorldKey.Serialize(all);
                store.WriteMeta(meta);
            }
            return true;
        }

        // Works out this stage's signature, then those of the stages that depend on it.
        private static void Check(Stage stage, int depth)
        {
            // The depth limit ends recursion through dependency cycles; deeper dependents keep
            // their old state.
            if (store == null || depth > 16) return;
            foreach (string dep in stage.Deps)
            {
                if (dep == Generator) continue;
                // Waits while any dependency besides the generator is unknown, waiting or unkeyed.
                // Its signature is cleared, so its dependents wait too.
                if (!stages.TryGetValue(dep, out Stage needed) || needed.State == StageState.Waiting || needed.Signature == null)
                {
                    stage.State = StageState.Waiting;
                    stage.Signature = null;
                    return;
                }
            }

            string sig, info;
            SortedDictionary<string, string> parts = null;
            if (stage.Builtin)
            {
                // World parts, then generation parts, then the stage's own, a later one
                // overwriting the same key.
                parts = new SortedDictionary<string, string>(worldParts, StringComparer.Ordinal);
                foreach (KeyValuePair<string, string> p in genParts) parts[p.Key] = p.Value;
                if (stage.Parts != null)
                    foreach (KeyValuePair<string, string> p in stage.Parts()) parts[p.Key] = p.Value;
                sig = WorldKey.Signature(parts);
                info = WorldKey.Serialize(parts);
            }
            else
            {
                // Every dependency exists here, checked above. Example: deps {"b","a"} give
                // "a@sigA,b@sigB", so a dependency's new key changes this one.
                IEnumerable<string> deps = stage.Deps.Where(d => d != Generator).OrderBy(d => d, StringComparer.Ordinal)
                                                     .Select(d => d + "@" + stages[d].Signature);
                info = string.Format("{0} v{1} config {2}", stage.Owner, stage.Version, stage.ConfigHash);
                sig = Codec.Hash(info + "|" + string.Join(",", deps) + "|" + generatorSignature);
            }

            // An unchanged key on a stage not waiting needs no new spot check.
            if (sig == stage.Signature && stage.State != StageState.Waiting) return;

            if (meta.TryGetValue("stage:" + stage.Id, out string stored) && stored != sig)
            {
                // Before final, the old cache stays and the stage waits with its new signature, so
                // Load and Save ignore it; the Debug line appears once per new signature.
                if (!final)
                {
                    if (stage.Signature != sig)
                        Plugin.Debug("stage " + stage.Id + ": its key differs from the stored one, waits until the player spawns");
                    stage.State = StageState.Waiting;
                    stage.Signature = sig;
                    return;
                }
                // 1024 * 1024 bytes is 1 MiB.
                if (stage.KeysNear != null && store.StageBytes(stage.Id) > 1024L * 1024L) Fresh = true;
                store.DeleteStage(stage.Id);
                Plugin.Log("stage " + stage.Id + ": cache thrown away, " + Why(stage, parts, info));
            }
            meta["stage:" + stage.Id] = sig;
            meta[(stage.Builtin ? "parts:" : "info:") + stage.Id] = info;
            store.WriteMeta(meta);
            stage.Signature = sig;
            // StartCheck sets Checking, which is not Waiting, so dependents checked next can go
            // on.
            StartCheck(stage);

            foreach (Stage other in stages.Values.ToList())
                if (other != stage && other.Deps.Contains(stage.Id)) Check(other, depth + 1);
        }

        internal static void LogEntry()
        {
            lock (gate)
            {
                // Once per visit: OpenWorld clears entryLogged.
                if (store == null || entryLogged) return;
                entryLogged = true;
                IEnumerable<string> served = stages.Values
                    .Where(s => s.Hits + s.Misses + s.Saves > 0 || !s.Builtin)
                    .OrderBy(s => s.Id, StringComparer.Ordinal)
                    .Select(s => string.Format("{0} {1} hits/{2} misses/{3} saves", s.Id, s.Hits, s.Misses, s.Saves)
                                 + (s.State == StageState.Ready
                                     ? ""
                                     : " (" + s.State.ToString().ToLowerInvariant() + (s.State == StageState.Waiting ? Missing(s) : "") + ")"));
                Plugin.Log(string.Format("ENTRY: in the world {0:0.0} s after its generator started; cache ", opened.Elapsed.TotalSeconds)
                           + (!Plugin.Enabled.Value
                               ? "off (Enabled = false: nothing is read or written, mods do not register)"
                               : Fresh ? "empty" : string.Format("{0} entries, {1}", store.Count, Plugin.Megabytes(store.Total)))
                           + "; " + (served.Any() ? string.Join("; ", served) : "nothing served yet"));
            }
        }

        // What a waiting stage waits for.
        private static string Missing(Stage s)
        {
            List<string> waiting = s.Deps.Where(d => d != Generator && (!stages.TryGetValue(d, out Stage dep) || dep.State == StageState.Waiting)).ToList();
            // With no missing or waiting dependency, the stage is reported as waiting for the
            // player, which is when the generation becomes final.
            if (waiting.Count <= 0) return " for the player";
            return " for " + string.Join(",", waiting);
        }

        internal static void Tick()
        {
            // Once final, nothing more to do.
            if (store == null || final) return;
            // A dedicated server has no local player, so 30 s after the generator started the
            // generation is made final.
            if (opened.Elapsed.TotalSeconds > 30 && Player.m_localPlayer == null
                && ZNet.instance != null && ZNet.instance.IsDedicated())
                Recheck("dedicated server running", true);
        }

        private static string Why(Stage stage, SortedDictionary<string, string> parts, string info)
        {
            // Built-in stages show the difference between the stored parts and the new ones.
            if (stage.Builtin)
                return "changed: " + WorldKey.Describe(
                    WorldKey.Deserialize(meta.TryGetValue("parts:" + stage.Id, out string oldParts) ? oldParts : ""), parts);

            var reasons = new List<string>();
            if (meta.TryGetValue("info:" + stage.Id, out string oldInfo) && oldInfo != info)
                reasons.Add("the stage changed (" + oldInfo + " → " + info + ")");
            foreach (string dep in stage.Deps.Where(d => d != Generator))
                reasons.Add("depends on " + dep);
            // For a mod stage only its info can be compared, so each dependency and the generation
            // are listed as possible causes.
            reasons.Add("or the world generation changed");
            return string.Join("; ", reasons);
        }

        // The spot check now, or later if the stage allows none now (CanVerify).
        private static void StartCheck(Stage stage)
        {
            // While Checking, Load returns null but Save still stores.
            stage.State = StageState.Checking;
            if (stage.CanVerify != null && !stage.CanVerify())
            {
                // Each stage is listed at most once.
                if (!deferred.Contains(stage)) deferred.Add(stage);
                return;
            }
            RunCheck(stage);
        }

        internal static void Update()
        {
            lock (gate)
            {
                // Runs backwards so RemoveAt skips nothing; stages no longer Checking, say reset
                // by CloseWorld, are dropped.
                for (int i = deferred.Count - 1; i >= 0; i--)
                {
                    Stage s = deferred[i];
                    if (s.State != StageState.Checking)
                        deferred.RemoveAt(i);
                    else if (s.CanVerify == null || s.CanVerify())
                    {
                        deferred.RemoveAt(i);
                        RunCheck(s);
                    }
                }
            }
        }

        // Checks a few random files of the stage on a background thread.
        private static void RunCheck(Stage stage)
        {
            Store s = store;
            // Kept to tell later whether the stage got a newer key meanwhile.
            string sig = stage.Signature;
            int count = Plugin.SpotChecks.Value;
            if (s == null) return;
            // No spot checks configured, or no way to check: Ready at once.
            if (count <= 0 || (stage.Verify == null && stage.Generate == null))
            {
                stage.State = StageState.Ready;
                return;
            }
            List<string> sample;
            lock (random) sample = s.SampleFiles(stage.Id, count, random);
            // Nothing cached to sample: Ready at once.
            if (sample.Count == 0)
            {
                stage.State = StageState.Ready;
                return;
            }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string differs = null;
                int checkedCount = 0;
                Stopwatch sw = Stopwatch.StartNew();
                foreach (string file in sample)
                {
                    byte[] data = s.LoadFile(file, "0", out string key);
                    // Files that do not load or lack a key are skipped.
                    if (data == null || key == null) continue;
                    // Null means no verdict: an exception, or Generate returned null. Such files
                    // are not counted, and the first mismatch ends the loop.
                    bool? ok;
                    try
                    {
                        if (stage.Verify != null)
                            ok = stage.Verify(key, data);
                        else
                        {
                            byte[] made = stage.Generate(key);
                            ok = made != null ? Equal(made, data) : (bool?)null;
                        }
                    }
                    catch (Exception e)
                    {
                        Plugin.Warn("stage " + stage.Id + ": spot check of " + key + " failed: " + e.GetBaseException().Message);
                        ok = null;
                    }
                    if (ok.HasValue)
                    {
                        checkedCount++;
                        if (ok == false) { differs = key; break; }
                    }
                }
                lock (gate)
                {
                    // A closed world or a newer key drops this result and leaves the state to the
                    // newer check.
                    if (store != s || stage.Signature != sig) return;
                    if (differs != null)
                    {
                        s.DeleteStage(stage.Id);
                        Plugin.Warn("stage " + stage.Id + " (" + stage.Owner + "): cached piece '" + differs
                                    + "' differs from the generation now - the stage's cache is thrown away. Mods patching the generation now: "
                                    + WorldKey.GenerationOwners() + ". A mod changed the generation without changing its version or settings.");
                    }
                    else if (checkedCount > 0)
                        Plugin.Debug(string.Format("stage {0}: {1} cached pieces match the generation ({2} ms)", stage.Id, checkedCount, sw.ElapsedMilliseconds));
                    // Ready also when no file gave a verdict.
                    stage.State = StageState.Ready;
                }
            });
        }

        /// <summary>
        /// Compares the lengths first, then each byte in order.
        /// </summary>
        private static bool Equal(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        internal static byte[] Load(string id, string key, string revision)
        {
            Store s = store;
            // Returns null without an open world, with the cache disabled, or for a null key.
            if (s == null || !Plugin.Enabled.Value || key == null) return null;
            Stage stage = Get(id);
            // Only Ready stages serve data; until then every call is neither hit nor miss.
            if (stage == null || stage.State != StageState.Ready) return null;
            byte[] data = s.Load(id, key, revision);
            if (data != null)
            {
                // Interlocked because Load runs on several threads without the gate lock.
                Interlocked.Increment(ref stage.Hits);
                return data;
            }
            Interlocked.Increment(ref stage.Misses);
            return data;
        }

        internal static void Save(string id, string key, string revision, byte[] data)
        {
            Store s = store;
            if (s == null || !Plugin.Enabled.Value || key == null || data == null) return;
            Stage stage = Get(id);
            // Saves are allowed while Checking or Ready, only not while Waiting.
            if (stage == null || stage.State == StageState.Waiting) return;
            s.Save(id, key, revision, data, stage.Flags);
            Interlocked.Increment(ref stage.Saves);
        }

        internal static bool Has(string id, string key)
        {
            Store s = store;
            // Unlike Load, this checks neither the stage's state nor Enabled.
            return s != null && key != null && s.Has(id, key);
        }

        internal static void Invalidate(string id, string key)
        {
            // No open world: nothing happens.
            store?.Invalidate(id, key);
        }

        internal static void InvalidateStage(string id)
        {
            // No open world: nothing happens.
            store?.DeleteStage(id);
        }

        /// <summary>
        /// Set by LogEntry, cleared by OpenWorld.
        /// </summary>
        private static bool entryLogged;
    }
}
