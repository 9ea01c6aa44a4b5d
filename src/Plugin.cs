/*
 * Sets up the world-generation disk cache inside the game. Awake binds every setting and registers
 * the heightmap and minimap providers, then applies all Harmony patches in the assembly.
 * Afterwards the work is driven from outside. Update forwards each frame to Stages, Prepare and
 * Invite. Harmony patches open the cache after the world generator initializes and close it before
 * it deinitializes; a spawn patch starts the checks and preparation. A console command exposes
 * status, preparation and clearing. The helpers T, P, Pick and Megabytes build Russian or English
 * text from a language flag that Update refreshes each frame.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace WorldCache
{
    /// <summary>
    /// The plugin id doubles as the Harmony id and names the settings file
    /// (welvotra.worldcache.cfg), so changing it leaves the settings behind.
    /// </summary>
    [BepInPlugin(Guid, "WorldCache", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "welvotra.worldcache";
        public const string Version = "0.1.12";

        /// <summary>
        /// Assigned in Awake, so it is null until the plugin has started.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Assigned in Awake; Log, Warn and Debug use it through ?., so calls made before then
        /// write nothing.
        /// </summary>
        static BepInEx.Logging.ManualLogSource log;

        /// <summary>
        /// These entries are null until Awake binds them, so code reading their Value must run
        /// after Awake.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> AllModsInKey;
        internal static ConfigEntry<bool> CacheDistantTerrain;
        internal static ConfigEntry<int> LimitMegabytes;
        internal static ConfigEntry<int> SpotChecks;
        internal static ConfigEntry<bool> ShowProgress;
        internal static ConfigEntry<bool> PauseInCombat;
        internal static ConfigEntry<bool> DebugLog;

        internal static ConfigEntry<bool> AskOnFirstEntry;
        internal static ConfigEntry<int> VolumeMegabytes;
        internal static ConfigEntry<int> CustomMegabytes;
        internal static ConfigEntry<int> MinFps;
        internal static ConfigEntry<int> PrepareThreads;
        internal static ConfigEntry<int> PrepareSleepMs;
        internal static ConfigEntry<int> InviteMegabytes;
        internal static ConfigEntry<float> AroundRadius;
        internal static ConfigEntry<float> WindowX;
        internal static ConfigEntry<float> WindowY;
        internal static ConfigEntry<PrepareMode> PrepareModeSetting;
        static ConfigEntry<string> ignoredMods;
        /// <summary>
        /// Replaced by a new set on each parse rather than edited in place; comparison is ordinal,
        /// so GUIDs must match case exactly.
        /// </summary>
        internal static HashSet<string> IgnoredMods = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Preset sizes in MB; Volumes matches the choices named in the VolumeMB description.
        /// </summary>
        internal static readonly int[] Volumes = { 500, 1024, 2048, 5120 };
        internal static readonly int[] Limits = { 500, 1024, 2048, 5120, 10240, 20480 };
        /// <summary>
        /// Starts true, so T returns the Russian text until Update first finds
        /// Localization.instance.
        /// </summary>
        static volatile bool russian = true;
        /// <summary>
        /// Set in OnApplicationQuit and never cleared here.
        /// </summary>
        internal static bool Quitting;

        /// <summary>
        /// Settings below 100 are raised to 100 MB. The product is taken in long, so 2048 gives
        /// 2147483648 bytes without int overflow; 0 or 50 gives 104857600.
        /// </summary>
        internal static long LimitBytes => Math.Max(100, LimitMegabytes.Value) * 1048576L;

        void Awake()
        {
            Instance = this;
            log = Logger;
            // Must run before the Bind calls so that entries are bound to the values of a
            // copied-in file rather than the defaults.
            MoveOldConfig();

            Enabled = Config.Bind("General", "Enabled", true, D(
                "The world's generation kept on the disk (off: the game generates as usual, the files are not touched).",
                "Кэш генерации мира на диске (выкл - игра генерирует как обычно, файлы не трогаются)."));
            LimitMegabytes = Config.Bind("General", "LimitMB", 2048, D(
                "Disk space for the caches of all worlds together (MB). Beyond it, what was unused the longest goes: other worlds first, then old places of this one.",
                "Сколько места на диске занимают кэши всех миров вместе (МБ). Сверх - удаляется давно не нужное: сначала другие миры, потом старые места этого мира."));
            AskOnFirstEntry = Config.Bind("General", "AskOnFirstEntry", true, D(
                "Entering a world without a cache: a note on the loading screen and a choice - Wait (prepare the nearest places now) or Play (cache as you go).",
                "Первый вход в мир без кэша: предупредить на экране загрузки и спросить - «Ждать» (подготовить ближайшее сейчас) или «Играть» (кэшировать по ходу игры)."));
            ShowProgress = Config.Bind("General", "ShowProgress", true, D(
                "The preparation's bar at the top of the screen.", "Полоска подготовки мира вверху экрана."));
            DebugLog = Config.Bind("General", "DebugLog", false, D(
                "More details in the log (spot checks, read errors).", "Подробности в журнал (сверки, ошибки чтения)."));
            AllModsInKey = Config.Bind("Key", "AllModsInKey", true, D(
                "Every mod and its version is part of the key of the game's own stages (zone heights, the map): a new or updated mod clears them. Off: only mods patching the generation, plus the spot checks.",
                "Список всех модов и их версий входит в ключ кэша игры (высоты зон, карта): любой новый или обновлённый мод сбрасывает их. Выкл - только моды, перехватывающие генерацию, и выборочная сверка."));
            ignoredMods = Config.Bind("Key", "IgnoredMods", "local.valheim.probe", D(
                "GUIDs of mods (comma separated) that patch generation methods without changing the results (diagnostics): left out of the key.",
                "GUID модов через запятую, которые не меняют генерацию, хоть и перехватывают её методы (диагностика): не входят в ключ."));
            SpotChecks = Config.Bind("Key", "SpotChecks", 3, D(
                "How many cached pieces of each stage are generated again on entering a world and compared (0: no checks).",
                "Сколько сохранённых кусков каждого этапа пересчитать при входе в мир и сравнить с генерацией (0 - не сверять)."));
            CacheDistantTerrain = Config.Bind("Game", "CacheDistantTerrain", true, D(
                "Cache the distant terrain too (large tiles around the player): faster return to the same place (bed, start), more disk space.",
                "Кэшировать и дальний рельеф (большие плитки вокруг игрока): быстрее возврат на то же место (кровать, старт), но больше места."));

            PrepareModeSetting = Config.Bind("Prepare", "Mode", PrepareMode.Smart, D(
                "Preparing the world: Smart - around the player, bases and portals, explored on the map, altars and found places, then the rest by distance; AroundMe; WholeWorld.",
                "Режим подготовки мира: Smart - вокруг игрока, базы и порталы, открытое на карте, алтари и найденные места, потом остальное по расстоянию; AroundMe; WholeWorld."));
            VolumeMegabytes = Config.Bind("Prepare", "VolumeMB", 1024, D(
                "Preparation volume (MB on the disk): 500, 1024, 2048, 5120, or 0 for CustomMB.",
                "Объём подготовки (МБ на диске): 500, 1024, 2048, 5120 или 0 - своё значение (CustomMB)."));
            CustomMegabytes = Config.Bind("Prepare", "CustomMB", 3072, D(
                "The custom preparation volume (MB).", "Своё значение объёма подготовки (МБ)."));
            AroundRadius = Config.Bind("Prepare", "AroundRadius", 300f, D(
                "Radius of \"around me\", the first in the order (m).", "Радиус «вокруг меня» в первой очереди (м)."));
            MinFps = Config.Bind("Prepare", "MinFps", 30, D(
                "Below this FPS the preparation pauses (resumes after 3 s above it).",
                "Ниже этого FPS подготовка встаёт на паузу (продолжает через 3 с нормы)."));
            PauseInCombat = Config.Bind("Prepare", "PauseInCombat", true, D(
                "Pause the preparation in combat (sensed or targeted).", "Пауза подготовки в бою (вас заметили или выбрали целью)."));
            PrepareThreads = Config.Bind("Prepare", "Threads", 1, D(
                "Preparation threads (1-8): more is faster but loads the CPU more.",
                "Потоков подготовки (1-8). Больше - быстрее, но сильнее грузит процессор."));
            PrepareSleepMs = Config.Bind("Prepare", "SleepMs", 5, D(
                "A thread's rest after each piece (ms): small portions.", "Пауза потока после каждого куска (мс): малые порции."));
            // The attributes object rides in the description tags; a settings manager that looks
            // for a class of that name can draw this field with PlaceDrawer.
            WindowX = Config.Bind("Window", "X", 0f, new ConfigDescription(D(
                "Where the preparation bar is: its left edge in pixels (X and Y 0 - the default place, top centre). Drag the bar with the mouse while the cursor is free (pause, inventory, any menu); the button or a double click on the bar puts it back.",
                "Где полоска подготовки: левый край в пикселях (X и Y 0 - место по умолчанию, вверху по центру). Полоску можно тащить мышью, когда виден курсор (пауза, инвентарь, любое меню); кнопка или двойной щелчок по полоске возвращают её на место."),
                null, new ConfigurationManagerAttributes { CustomDrawer = PlaceDrawer }));
            WindowY = Config.Bind("Window", "Y", 0f, D(
                "Where the preparation bar is: its top edge in pixels (see X).",
                "Где полоска подготовки: верхний край в пикселях (см. X)."));
            InviteMegabytes = Config.Bind("Prepare", "InviteMB", 500, D(
                "Disk space the host suggests to the players for preparing the bases and portals (MB).",
                "Сколько места хост предлагает игрокам на подготовку баз и порталов (МБ)."));

            // Parsed once now, then again on every edit, so IgnoredMods always reflects the
            // current text.
            ParseIgnored();
            ignoredMods.SettingChanged += (_, __) => ParseIgnored();
            // Lowering the limit trims at once, but only when a world's store is open.
            LimitMegabytes.SettingChanged += (_, __) => Stages.Store?.Trim();
            // Turning the cache off stops any running preparation; turning it on starts nothing
            // here.
            Enabled.SettingChanged += (_, __) => { if (!Enabled.Value) Prepare.Stop(true); };

            HeightmapProvider.Register();
            MinimapProvider.Register();
            // Patches are applied after the providers are registered and all settings are bound,
            // so patched code can read them.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log("WorldCache " + Version + ": limit " + Megabytes(LimitBytes));
        }

        void MoveOldConfig()
        {
            // take over the old settings file once, so nothing already set has to be re-typed
            try
            {
                string old = System.IO.Path.Combine(Paths.ConfigPath, "local.valheim.worldcache.cfg");
                // Copies only when the old file exists and the new one does not, so an existing
                // new file is never overwritten and the copy happens just once.
                if (!System.IO.File.Exists(old) || System.IO.File.Exists(Config.ConfigFilePath)) return;
                System.IO.File.Copy(old, Config.ConfigFilePath);
                // Reloads so the in-memory settings take the copied values before the Bind calls
                // read them.
                Config.Reload();
                Log("settings taken over from local.valheim.worldcache.cfg");
            }
            catch (Exception e) { Warn("old settings not taken over: " + e.Message); }
        }

        /// <summary>
        /// Description text puts English first and then Russian, the opposite of the argument order
        /// of T and P.
        /// </summary>
        internal static string D(string en, string ru) => en + "\n" + ru;

        static void PlaceDrawer(ConfigEntryBase entry)
        {
            // The cast assumes a float entry; here the drawer is attached only to WindowX.
            var pos = (ConfigEntry<float>)entry;
            // The box shows the value rounded to whole pixels. Input is accepted only if it
            // parses, is not negative and differs from the current value: "-5" is ignored, while
            // "120.7" is stored as 120.7 and shown as 121.
            if (float.TryParse(GUILayout.TextField(pos.Value.ToString("0", CultureInfo.InvariantCulture),
                    GUILayout.Width(80)), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float value) && value >= 0f && value != pos.Value)
                pos.Value = value;

            // The button resets both X and Y, whichever entry it is drawn for.
            if (GUILayout.Button(T("Место по умолчанию", "Default place"), GUILayout.ExpandWidth(false)))
            {
                WindowX.Value = 0f;
                WindowY.Value = 0f;
            }
        }

        /// <summary>
        /// Splits on commas or semicolons, trims and drops empty items, so "a, b;;c" gives {a, b,
        /// c}; a null value gives an empty set.
        /// </summary>
        static void ParseIgnored() =>
            IgnoredMods = new HashSet<string>((ignoredMods.Value ?? "").Split(new[] { ',', ';' },
                StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.Ordinal);

        void Update()
        {
            try
            {
                // The language is Russian only when the selected language is exactly "Russian";
                // without Localization the last value is kept.
                if (Localization.instance != null) russian = Localization.instance.GetSelectedLanguage() == "Russian";
                // An exception here skips the remaining steps for this frame only; it is logged as
                // a warning and the next frame tries again.
                Stages.Update();
                Stages.Tick();
                Prepare.Tick();
                Invite.Update();
            }
            catch (Exception e) { Warn("update: " + e); }
        }

        void OnGUI()
        {
            // Overlay errors are logged only when DebugLog is on, since OnGUI can run several
            // times per frame.
            try { Prepare.DrawOverlay(); }
            catch (Exception e) { Debug("overlay: " + e.Message); }
        }

        void OnApplicationQuit()
        {
            // Set before CloseWorld so code that checks Quitting can see that the game is exiting.
            Quitting = true;
            Stages.CloseWorld();
        }

        [HarmonyPatch(typeof(WorldGenerator), "Initialize")]
        static class OpenPatch
        {
            static void Postfix(World world)
            {
                // Menu worlds and a null world get no cache.
                if (world == null || world.m_menu) return;
                // The heightmap provider is reset before the new world's cache opens; on close the
                // cache goes first and the reset follows.
                try { HeightmapProvider.Reset(); Stages.OpenWorld(world); }
                catch (Exception e) { Warn("world cache not opened: " + e); }
            }
        }

        [HarmonyPatch(typeof(WorldGenerator), "Deitialize")]
        static class ClosePatch
        {
            /// <summary>
            /// A prefix, so the cache is closed while the generator's world is still initialized.
            /// </summary>
            static void Prefix()
            {
                try { Stages.CloseWorld(); HeightmapProvider.Reset(); }
                catch (Exception e) { Warn("world cache not closed: " + e); }
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class SpawnPatch
        {
            static void Postfix(Player __instance)
            {
                // Spawns of other players' characters are ignored.
                if (__instance != Player.m_localPlayer) return;
                try
                {
                    // The recheck runs first, so the entry log, the host refresh, preparation and
                    // the entry prompt all see the updated stage states.
                    Stages.Recheck("the player spawned", true);
                    Stages.LogEntry();
                    Invite.RefreshHost();
                    Prepare.OnPlayerSpawned();
                    EntryPrompt.OnSpawned();
                }
                catch (Exception e) { Warn("spawn: " + e); }
            }
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        static class CommandPatch
        {
            static void Postfix()
            {
                // Registered on every InitTerminal call.
                new Terminal.ConsoleCommand("worldcache", "status | prepare [smart|around|world] [MB] | stop | clear [all] | invite - кэш мира", args =>
                {
                    // Echoes to the console when there is a context and returns the text either
                    // way.
                    string reply(string s) { args.Context?.AddString(s); return s; }
                    // No subcommand, and any unknown one, falls through to the default status
                    // listing.
                    string sub = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "status";

                    switch (sub)
                    {
                        case "prepare":
                            {
                                var mode = PrepareModeSetting.Value;
                                if (args.Args.Length > 2)
                                {
                                    string m = args.Args[2].ToLowerInvariant();
                                    // Matched by prefix: "around…" gives AroundMe, "world…" or
                                    // "whole…" gives WholeWorld, and anything else gives Smart.
                                    mode = m.StartsWith("around") ? PrepareMode.AroundMe
                                        : m.StartsWith("world") || m.StartsWith("whole") ? PrepareMode.WholeWorld : PrepareMode.Smart;
                                }
                                // A numeric fourth argument overrides the configured volume; the
                                // shift turns MB into bytes, so "prepare around 300" asks for
                                // 314572800 bytes.
                                long mb = args.Args.Length > 3 && long.TryParse(args.Args[3], out var v) ? v : VolumeChoice();
                                reply(Prepare.Start(mode, mb << 20, null, false) ? $"WorldCache: подготовка {Prepare.ModeName(mode)}, {mb} МБ" : "WorldCache: не начато");
                                break;
                            }
                        case "stop":
                            Prepare.Stop(true);
                            reply("WorldCache: остановлено");
                            break;
                        case "clear":
                            // Only the exact lowercase "all" clears other worlds too, since this
                            // argument is not lowercased like the subcommand.
                            ClearCache(args.Args.Length > 2 && args.Args[2] == "all", reply);
                            break;
                        case "invite":
                            Invite.Send();
                            reply("WorldCache: приглашение…");
                            break;
                        default:
                            foreach (string line in StatusLines()) reply(line);
                            break;
                    }
                });
            }
        }

        /// <summary>
        /// A VolumeMB of 0 or below switches to CustomMB, which is raised to at least 100; VolumeMB
        /// 0 with CustomMB 50 gives 100.
        /// </summary>
        internal static long VolumeChoice() => VolumeMegabytes.Value > 0 ? VolumeMegabytes.Value : Math.Max(100, CustomMegabytes.Value);

        internal static void ClearCache(bool allWorlds, Func<string, string> report)
        {
            // Preparation is stopped before its files are removed.
            Prepare.Stop(false);
            var store = Stages.Store;
            if (store == null)
            {
                // no world open: everything goes
                long bytes = Store.Worlds().Sum(w => w.Bytes);
                foreach (var w in Store.Worlds()) Store.TryDeleteFolder(w.Path);
                report?.Invoke(T("Кэш всех миров очищен (" + Megabytes(bytes) + ").", "Every world's cache cleared (" + Megabytes(bytes) + ")."));
                return;
            }

            // Read before Clear runs, so the report gives the size that was there.
            long freed = store.Total + (allWorlds ? store.Others : 0);
            store.Clear(() => Log("cache of this world cleared"));
            if (allWorlds) store.ClearOthers(() => Log("cache of other worlds cleared"));
            report?.Invoke(T("Кэш очищен (" + Megabytes(freed) + ").", "Cache cleared (" + Megabytes(freed) + ")."));
        }

        internal static IEnumerable<string> StatusLines()
        {
            var store = Stages.Store;
            yield return $"WorldCache {Version}: " + (Enabled.Value ? T("вкл", "on") : T("выкл", "off"))
                + ", " + T("лимит", "limit") + " " + Megabytes(LimitBytes) + ", " + UsageText();
            if (store != null)
            {
                // One line per stage, with its hit, miss and save counters.
                foreach (var s in Stages.All())
                    yield return $"  {s.Id} ({s.Owner}): {StateName(s.State)}, {Megabytes(store.StageBytes(s.Id))}, {T("попаданий", "hits")} {s.Hits}, {T("промахов", "misses")} {s.Misses}, {T("записей", "saves")} {s.Saves}";
            }
            // Progress is a fraction, so 0.42 is shown as "42 %"; the pause reason is appended
            // only while one is set.
            if (Prepare.Running)
                yield return $"  {T("подготовка", "preparing")}: {Prepare.ModeName(Prepare.Mode)} {Prepare.Progress * 100:0} % "
                    + $"({Megabytes(Prepare.WrittenBytes)} / {Megabytes(Prepare.Budget)}) {Prepare.Phase}"
                    + (Prepare.PauseReason != null ? " - " + T("пауза", "paused") + ": " + Prepare.PauseReason : "");
        }

        /// <summary>
        /// Any state other than Ready or Checking is shown as waiting.
        /// </summary>
        internal static string StateName(StageState s) => s switch
        {
            StageState.Ready => T("готов", "ready"),
            StageState.Checking => T("сверка", "checking"),
            _ => T("ждёт", "waiting"),
        };

        internal static string UsageText()
        {
            var store = Stages.Store;
            // With a world open, usage covers this world plus the others; without one, it sums
            // every world folder.
            return store != null
                ? $"{T("занято", "used")} {Megabytes(store.Total + store.Others)} ({T("этот мир", "this world")} {Megabytes(store.Total)})"
                : $"{T("занято", "used")} {Megabytes(Store.Worlds().Sum(w => w.Bytes))}";
        }

        /// <summary>
        /// Russian comes first and English second, so every call site must keep that order.
        /// </summary>
        internal static string T(string ru, string en) => russian ? ru : en;
        // a string with two alternatives: Pick shows the one matching the language at the moment
        internal static string P(string ru, string en) => ru + '\u0001' + en;
        internal static string Pick(string text)
        {
            int cut = text?.IndexOf('\u0001') ?? -1;
            return cut < 0 ? text : T(text.Substring(0, cut), text.Substring(cut + 1));
        }

        /// <summary>
        /// From 1 GiB up the size is shown in GB with up to two decimals, below that in whole MB:
        /// 1610612736 gives "1.5 GB" or "1,5 ГБ", and 524288000 gives "500 MB".
        /// </summary>
        internal static string Megabytes(long bytes) => bytes >= 1L << 30
            ? (bytes / 1073741824.0).ToString("0.##", CultureInfo.GetCultureInfo(russian ? "ru-RU" : "en-US")) + T(" ГБ", " GB")
            : (bytes / 1048576.0).ToString("0", CultureInfo.GetCultureInfo(russian ? "ru-RU" : "en-US")) + T(" МБ", " MB");

        internal static void Message(string text)
        {
            // Without a HUD the text goes only to the log.
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0);
            Log(text);
        }

        internal static void Log(string text) => log?.LogInfo(text);
        internal static void Warn(string text) => log?.LogWarning(text);
        /// <summary>
        /// Silent until DebugLog is bound in Awake and switched on.
        /// </summary>
        internal static void Debug(string text) { if (DebugLog != null && DebugLog.Value) log?.LogInfo(text); }
    }

    /// <summary>
    /// Carries a custom drawer for one setting; Awake puts an instance in the description tags of
    /// WindowX.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public Action<ConfigEntryBase> CustomDrawer;
    }
}
