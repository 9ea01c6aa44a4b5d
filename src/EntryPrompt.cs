/*
 * Decides once per opened world whether to ask the player, after spawning, to prepare the world's
 * cache, and runs the path the player picks. WorldOpened clears the asked flag. OnSpawned checks
 * Wanted, marks the world as asked and clears Stages.Fresh, then Ask shows a two-button popup
 * leading to Play (background preparation) or Wait (preparation with a progress popup). A Harmony
 * postfix on the HUD swaps the loading-screen tip while Wanted holds.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace WorldCache
{
    /// <summary>
    ///   The first time a world is opened, with nothing cached for it yet, ask for a preparation of its
    ///   places before playing.
    /// </summary>
    internal static class EntryPrompt
    {
        private static bool asked;

        /// <summary>
        /// True only while the plugin and the question are enabled, a world is open, Stages.Fresh
        /// is set and nothing has been asked yet in this world.
        /// </summary>
        private static bool Wanted =>
            Plugin.Enabled.Value && Plugin.AskOnFirstEntry.Value && Stages.Open && Stages.Fresh && !asked;

        internal static void WorldOpened() { asked = false; }

        internal static string Tip => Plugin.T(
            "WorldCache: этот мир ещё не в кэше - места генерируются и сохраняются на диск, поэтому первая загрузка может идти дольше. Следующие входы будут быстрее.",
            "WorldCache: this world is not cached yet - places are generated and written to the disk, so this first load may take longer. The next ones will be faster.");

        /// <summary>
        ///   Called once the player has spawned: asks at most once per opened world, and not while a
        ///   preparation is already running.
        /// </summary>
        internal static void OnSpawned()
        {
            // Even when no question is shown, the world counts as asked if one is open, so a later
            // spawn in the same world does not ask.
            if (!Wanted || Prepare.Running) { if (Stages.Open) asked = true; return; }
            asked = true;
            // Clearing Fresh also makes Wanted false, which ends the loading-tip replacement.
            Stages.Fresh = false;
            Ask();
        }

        internal static void Ask()
        {
            // The shift by 20 multiplies by 1,048,576, giving bytes; for example 512 becomes
            // 536,870,912 before Megabytes formats it.
            string size = Plugin.Megabytes(Plugin.VolumeChoice() << 20);
            string text = Plugin.T(
                "Этот мир ещё не в кэше WorldCache: места генерируются и сохраняются на диск, поэтому первая загрузка и первые минуты могут идти медленнее.\n\n"
                + "«Ждать» - сейчас подготовить места вокруг вас, у баз и порталов, открытое на карте и найденные места (до " + size + "), затем играть.\n"
                + "«Играть» - сразу в игру: кэш пополняется по ходу игры и подготовкой в фоне.",
                "This world is not in the WorldCache yet: places are generated and written to the disk, so the first load and the first minutes may be slower.\n\n"
                + "\"Wait\": prepare the places around you, at the bases and portals, explored and found places now (up to " + size + "), then play.\n"
                + "\"Play\": play at once; the cache fills as you go and from the preparation in the background.");
            try
            {
                UnifiedPopup.Push(new YesNoPopup(Plugin.T("Кэш мира", "World cache"), text,
                    () => { UnifiedPopup.Pop(); Wait(); },
                    () => { UnifiedPopup.Pop(); Play(); },
                    false, false));
                // Relabel reads the current popup instance, so it must run after Push; any failure
                // lands in the catch and is only logged.
                Relabel("buttonRightText", Plugin.T("Ждать", "Wait"));
                Relabel("buttonLeftText", Plugin.T("Играть", "Play"));
            }
            catch (Exception e) { Plugin.Warn("first entry question not shown: " + e.Message); }
        }

        private static void Play()
        {
            // The message appears only if the preparation actually started.
            if (Prepare.Start(PrepareMode.Smart, Plugin.VolumeChoice() << 20, null, false))
                Plugin.Message(Plugin.T("Кэш пополняется по ходу игры и подготовкой в фоне.", "The cache fills as you go and in the background."));
        }

        private static void Wait()
        {
            // If Start refuses, no progress popup is shown.
            if (!Prepare.Start(PrepareMode.Entry, Plugin.VolumeChoice() << 20, null, true)) return;
            UnifiedPopup.Push(new CancelableTaskPopup(
                new RetrieveFromStringSource(() => Plugin.T("Подготовка мира", "Preparing the world")),
                new RetrieveFromStringSource(() =>
                    string.Format("{0:0} % · {1} / {2}\n{3}\n\n", Prepare.Progress * 100f, Plugin.Megabytes(Prepare.WrittenBytes), Plugin.Megabytes(Prepare.Budget), Prepare.Phase)
                    + Plugin.T("«Играть» - в игру сейчас, подготовка продолжится в фоне.", "\"Play\": into the game now; the preparation goes on in the background.")),
                new RetrieveFromBoolSource(() => !Prepare.Running || !Prepare.Fast),
                () => { Prepare.ToBackground(); UnifiedPopup.Pop(); }));
            Relabel("buttonCenterText", Plugin.T("Играть", "Play"));
        }

        private static void Relabel(string field, string text)
        {
            // Reads the private static instance and then the named text field by reflection; if
            // either is absent, nothing changes.
            UnifiedPopup popup = Traverse.Create(typeof(UnifiedPopup)).Field("instance").GetValue<UnifiedPopup>();
            TMPro.TMP_Text label = popup != null ? Traverse.Create(popup).Field(field).GetValue<TMPro.TMP_Text>() : null;
            if (label != null) label.text = text;
        }

        /// <summary>
        ///   While the loading screen shows its progress on a first, uncached entry, show the tip above
        ///   instead of the game's random tips.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
        private static class LoadingTip
        {
            private static void Postfix(Hud __instance)
            {
                try
                {
                    // Acts only while the progress element is active, so the tip is replaced
                    // during loading progress and left alone otherwise.
                    if (!Wanted || __instance.m_loadingTip == null
                        || __instance.m_loadingProgress == null || !__instance.m_loadingProgress.activeSelf) return;
                    // Writes only on change, since this runs on every UpdateBlackScreen call.
                    if (__instance.m_loadingTip.text != Tip) __instance.m_loadingTip.text = Tip;
                }
                catch (Exception e) { Plugin.Debug("loading tip: " + e.Message); }
            }
        }
    }
}
