using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using WorldCache;

namespace Welvotra;

/// <summary>   The cache's tab in the admin menu. </summary>
public static class AdminMenuTab
{
    /// <summary>   Whether the admin menu's panel API was looked up yet. </summary>
    private static bool looked;

    /// <summary>   The panel API's methods, this and the four below, each null where the admin menu lacks it. </summary>
    private static MethodInfo style;

    private static MethodInfo px;

    private static MethodInfo section;

    private static MethodInfo hint;

    private static MethodInfo later;

    /// <summary>   The styles, once looked up. </summary>
    private static readonly Dictionary<string, GUIStyle> styles = new Dictionary<string, GUIStyle>();

    /// <summary>   When the usage and the stage table are read again. </summary>
    private static float nextStats;

    /// <summary>   What the last clear reported. </summary>
    private static string lastAction;

    /// <summary>   How much cache there is. </summary>
    private static string usage = "";

    /// <summary>   The stages, already sized.  </summary>
    private static List<string[]> rows = new List<string[]>();

    /// <summary>   The tab's id, titles and order, as JSON for the admin menu. </summary>
    public static string GetTabInfo() => "{\"Api\":1,\"Id\":\"worldcache.cache\",\"Title\":\"World cache\"," +
                                         "\"TitleRu\":\"Кэш мира\",\"Order\":60,\"MainMenu\":true}";

    /// <summary>   Whether the tab is shown. </summary>
    public static bool IsTabVisible => true;

    /// <summary>   Looks up the admin menu's panel API, once. </summary>
    private static void Look()
    {
        // Runs once per session; if the panel API is missing, it is not looked for again.
        if (looked) return;
        looked = true;
        // Each method is looked up on its own: where the admin menu lacks one, its helper does
        // what it does without the API, and the tab as a whole does not fail.
        Type api = Type.GetType("AdminMenu.PanelApi, AdminMenu");
        // Without the API type all five methods stay null, and each helper below uses its
        // fallback.
        if (api == null) return;
        style = api.GetMethod("Style");
        px = api.GetMethod("Px");
        section = api.GetMethod("Section");
        hint = api.GetMethod("Hint");
        later = api.GetMethod("Later");
    }

    /// <summary>   The admin menu's style of that name, or the game's own. </summary>
    /// <param name="name">         The style's name.</param>
    /// <param name="otherwise">    The game's own. </param>
    private static GUIStyle Style(string name, GUIStyle otherwise)
    {
        // Cached by name only, the fallback too, so the first style found for a name is used for
        // the rest of the session.
        if (styles.TryGetValue(name, out GUIStyle found)) return found;
        // A result that is not a GUIStyle counts as missing.
        GUIStyle result = style?.Invoke(null, new object[] { name }) as GUIStyle;
        result = result ?? otherwise;
        styles[name] = result;
        return result;
    }

    /// <summary>   A size as the admin menu scales it; unscaled without the API. </summary>
    /// <param name="p">    The size, in points.</param>
    private static float Px(float p) => px != null ? (float)px.Invoke(null, new object[] { p }) : p;

    /// <summary>   A section header of the admin menu; true when the section's rows are drawn. </summary>
    /// <param name="title">    The title.  </param>
    /// <param name="key">      The section's id. </param>
    private static bool Section(string title, string key) =>
        section == null || (bool)section.Invoke(null, new object[] { title, key });

    /// <summary>   A tip for the last control drawn. </summary>
    /// <param name="text"> The text to display.    </param>
    private static void Hint(string text)
    {
        // Only on Repaint, since GetLastRect gives the real rectangle of the last control only in
        // that pass.
        if (hint != null && Event.current.type == EventType.Repaint)
            hint.Invoke(null, new object[] { GUILayoutUtility.GetLastRect(), text });
    }

    /// <summary>   Runs the action when the admin menu says, or at once without the API. </summary>
    /// <param name="a">    The action.  </param>
    private static void Later(Action a)
    {
        // Without the API the action runs at once, in the middle of the current GUI pass.
        if (later != null) later.Invoke(null, new object[] { a });
        else a();
    }

    /// <summary>   The text in the game's language, as Plugin.T. </summary>
    /// <param name="ru">   The Russian text.  </param>
    /// <param name="en">   The English text.  </param>
    private static string T(string ru, string en) => Plugin.T(ru, en);

    /// <summary>   Reads the usage and the stage table. </summary>
    private static void Stats()
    {
        // At most once a second; unscaled time keeps it updating while the game's time scale is
        // zero.
        if (Time.unscaledTime < nextStats) return;
        nextStats = Time.unscaledTime + 1f;
        usage = Plugin.UsageText();
        // Cleared before the store check, so with no store the stage table is empty and its
        // section is hidden.
        rows.Clear();
        Store store = Stages.Store;
        if (store == null) return;
        Dictionary<string, long> sizes = store.BytesByFolder();
        foreach (Stage stage in Stages.All())
        {
            // A stage without a folder shows 0 bytes.
            sizes.TryGetValue(Store.Folder(stage.Id), out long bytes);
            rows.Add(new[]
            {
                Plugin.Pick(stage.Title ?? stage.Id),
                stage.Owner == Plugin.Guid ? T("игра", "game") : stage.Owner,
                Plugin.StateName(stage.State),
                Plugin.Megabytes(bytes),
                $"{stage.Hits}/{stage.Misses}/{stage.Saves}"
            });
        }
    }

    /// <summary>   Draws the tab: the cache, the stage table and the preparation. </summary>
    /// <param name="width">    The tab's width.  </param>
    public static void DrawTab(float width)
    {
        // Must run before the first Style call, or Style would cache the skin fallbacks for good.
        Look();
        Stats();
        GUIStyle label = Style("Label", GUI.skin.label);
        GUIStyle dim = Style("Dim", GUI.skin.label);
        GUIStyle value = Style("Value", GUI.skin.label);
        GUIStyle warn = Style("Warn", GUI.skin.label);
        GUIStyle button = Style("Button", GUI.skin.button);
        GUIStyle on = Style("ButtonOn", GUI.skin.button);
        GUIStyle danger = Style("Danger", GUI.skin.button);
        GUILayout.Label(T("Кэш генерации мира на этом компьютере: места читаются с диска вместо новой генерации. " +
                          "Сохранение мира не меняется, кэш можно удалить в любой момент.",
            "The world's generation kept on this computer: places are read from the disk instead of " +
            "generated again. The world's save does not change; the cache can be deleted at any time."), dim);
        if (Section(T("Кэш", "Cache"), "worldcache.cache"))
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Кэш мира", "World cache"), label, GUILayout.Width(Px(160f)));
            // The button that matches the current setting is drawn in the "on" style.
            if (GUILayout.Button(T("Вкл", "On"), Plugin.Enabled.Value ? on : button, GUILayout.Width(Px(70f))))
                Later(() => Plugin.Enabled.Value = true);
            if (GUILayout.Button(T("Выкл", "Off"), !Plugin.Enabled.Value ? on : button, GUILayout.Width(Px(70f))))
                Later(() => Plugin.Enabled.Value = false);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Лимит места", "Disk limit"), label, GUILayout.Width(Px(160f)));
            foreach (int limit in Plugin.Limits)
            {
                // Below 1024 the size shows in MB, else in GB with one decimal: 1536 shows as 1.5
                // GB, with the current culture's decimal sign.
                if (GUILayout.Button(Size(limit), Plugin.LimitMegabytes.Value == limit ? on : button,
                        GUILayout.Width(Px(70f)))) Later(() => Plugin.LimitMegabytes.Value = limit);
            }
            GUILayout.EndHorizontal();
            Hint(T("Кэши всех миров вместе. Сверх - удаляется давно не нужное.",
                "The caches of all worlds together. Beyond it, what was unused the longest goes."));
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Занято", "Used"), label, GUILayout.Width(Px(160f)));
            GUILayout.Label(usage, value);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Очистить", "Clear"), label, GUILayout.Width(Px(160f)));
            // Clearing this world needs an open world; GUI.enabled is reset right after, so the
            // controls below stay active.
            GUI.enabled = Stages.Open;
            if (GUILayout.Button(T("Этот мир", "This world"), danger, GUILayout.Width(Px(110f))))
                Later(() => Plugin.ClearCache(false, r => lastAction = r));
            GUI.enabled = true;
            if (GUILayout.Button(T("Все миры", "All worlds"), danger, GUILayout.Width(Px(110f))))
                Later(() => Plugin.ClearCache(true, r => lastAction = r));
            GUILayout.EndHorizontal();
            if (lastAction != null) GUILayout.Label(lastAction, dim);
        }
        if (rows.Count > 0 && Section(T("Этапы генерации", "Generation stages"), "worldcache.stages"))
        {
            // Five equal columns after a 40-point margin, each at least 120 points; with Px
            // returning its input, a width of 900 gives (900 − 40) / 5 = 172.
            float col = Mathf.Max(Px(120f), (width - Px(40f)) / 5f);
            GUILayout.BeginHorizontal();
            foreach (string h in new[]
                          { T("Этап", "Stage"), T("Мод", "Mod"), T("Состояние", "State"), T("Размер", "Size"), T("попад./пром./зап.", "hits/misses/saves") })
                GUILayout.Label(h, dim, GUILayout.Width(col));
            GUILayout.EndHorizontal();
            foreach (string[] row in rows)
            {
                GUILayout.BeginHorizontal();
                foreach (string cell in row) GUILayout.Label(cell, value, GUILayout.Width(col));
                GUILayout.EndHorizontal();
            }
        }
        if (Section(T("Подготовить мир", "Prepare the world"), "worldcache.prepare"))
        {
            // Preparing needs an open world and a local player.
            bool here = Stages.Open && Player.m_localPlayer != null;
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Режим", "Mode"), label, GUILayout.Width(Px(160f)));
            foreach (PrepareMode m in new[] { PrepareMode.Smart, PrepareMode.AroundMe, PrepareMode.WholeWorld })
                if (GUILayout.Button(Prepare.ModeName(m), Plugin.PrepareModeSetting.Value == m ? on : button,
                        GUILayout.Width(Px(130f)))) Later(() => Plugin.PrepareModeSetting.Value = m);
            GUILayout.EndHorizontal();
            Hint(T("«Умно»: вокруг вас → базы и порталы → открытое на карте → алтари и найденные места → остальное по расстоянию.",
                "Smart: around you → bases and portals → explored on the map → altars and found places → the rest by distance."));
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Объём", "Volume"), label, GUILayout.Width(Px(160f)));
            foreach (int v in Plugin.Volumes)
            {
                if (GUILayout.Button(Size(v), Plugin.VolumeMegabytes.Value == v ? on : button,
                        GUILayout.Width(Px(70f)))) Later(() => Plugin.VolumeMegabytes.Value = v);
            }
            // The custom button shows at least 100 MB, e.g. a custom value of 50 reads "100 MB"; a
            // volume of 0 or less marks it as chosen.
            if (GUILayout.Button(T("Своё ", "Custom ") + Size(Mathf.Max(100, Plugin.CustomMegabytes.Value)),
                    Plugin.VolumeMegabytes.Value <= 0 ? on : button, GUILayout.Width(Px(120f))))
                Later(() => Plugin.VolumeMegabytes.Value = 0);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Both Prepare and Stop are disabled outside a world.
            GUI.enabled = here;
            if (!Prepare.Running)
            {
                // The volume in MB becomes bytes: 500 MB is 524,288,000 bytes.
                if (GUILayout.Button(T("Подготовить", "Prepare"), button, GUILayout.Width(Px(160f))))
                    Later(() => Prepare.Start(Plugin.PrepareModeSetting.Value,
                        Plugin.VolumeChoice() * 1024L * 1024L, null, false));
            }
            else if (GUILayout.Button(T("Остановить", "Stop"), danger, GUILayout.Width(Px(160f))))
                Later(() => Prepare.Stop(true));
            GUI.enabled = true;
            // Progress is a fraction: 0.437 shows as "44 %".
            string status = Prepare.Running
                ? $"{Prepare.ModeName(Prepare.Mode)}: {Prepare.Progress * 100f:0} % " +
                  $"({Plugin.Megabytes(Prepare.WrittenBytes)} / {Plugin.Megabytes(Prepare.Budget)}) · {Prepare.Phase}" +
                  (Prepare.PauseReason != null ? " · " + T("пауза", "paused") + ": " + Prepare.PauseReason : "")
                : (!here
                    ? T("Только в мире.", "In a world only.")
                    : Prepare.Finished ?? "");
            // Warning style whenever a pause reason is set.
            GUILayout.Label(status, Prepare.PauseReason != null ? warn : value);
            GUILayout.EndHorizontal();
            Hint(T("В фоне малыми порциями, только данные генерации (без объектов мира). Пауза при низком FPS, в бою и при загрузке; продолжает при следующем входе.",
                "In the background in small portions, generation data only (no objects of the world). Pauses on low FPS, in combat and while loading; carries on at the next visit."));
            // The invite row only shows in a world and when Invite.CanInvite is true.
            if (here && Invite.CanInvite)
            {
                GUILayout.Space(Px(6f));
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(T("Пригласить игроков", "Invite the players"), button, GUILayout.Width(Px(200f))))
                    Later(Invite.Send);
                GUILayout.Label(T("подготовить базы и порталы, до " + Size(Plugin.InviteMegabytes.Value),
                    "to prepare the bases and portals, up to " + Size(Plugin.InviteMegabytes.Value)), dim);
                GUILayout.EndHorizontal();
                Hint(T("Игрокам с WorldCache придёт вопрос; каждый решает сам. Без мода у игрока ничего не происходит.",
                    "Players with WorldCache get a question; each decides. Without the mod nothing happens."));
                if (Invite.Status != null) GUILayout.Label(Invite.Status, dim);
            }
        }
    }

    /// <summary>   A size in MB, or in GB from 1024 MB. </summary>
    /// <param name="mb">   The disk space, in megabytes. </param>
    private static string Size(int mb) => mb < 1024 ? mb + T(" МБ", " MB") : (mb / 1024f).ToString("0.#") + T(" ГБ", " GB");
}
