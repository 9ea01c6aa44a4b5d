/*
 * Adds the world cache's rows to the game's graphics settings tab when that tab initializes. It
 * reads the tab's private controls and clones them as templates: the vsync toggle, the preset
 * stepper row, the test-resolution button and the quality slider's warning icon. Each row is bound
 * to a plugin setting or an action. Add stores the templates and the parent in static fields
 * before any row helper runs, and the helpers rely on that order. Every row gets a Live component
 * that re-reads its values while shown, and the list root is then resized to fit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace WorldCache
{
// The cache's rows on the game's settings screen, under the graphics ones.
[HarmonyPatch(typeof(GraphicsSettings), nameof(GraphicsSettings.Initialize))]
internal static class SettingsMenu
{
  /// <summary>
  /// Row templates captured by Add. Clone, Tip and Buttons read them, so they must be set before
  /// any row is built. Each call to Initialize overwrites them.
  /// </summary>
  static GameObject toggleRow, stepperRow, button, warning;
  static Transform parent;
  /// <summary>
  /// Cached text for the Used row. nextUsage is the unscaled time after which it may be recomputed,
  /// so setting it to zero forces a recompute on the next read.
  /// </summary>
  static string usage = "";
  static float nextUsage;

  /// <summary>
  /// Any exception while building rows is caught here and only logged, so it does not leave the
  /// postfix.
  /// </summary>
  static void Postfix(GraphicsSettings __instance)
  {
    try { Add(__instance); }
    catch (Exception e) { Plugin.Warn("game settings: the cache's rows were not added: " + e); }
  }

  static void Add(GraphicsSettings tab)
  {
    // Private fields of the tab are looked up by name. The ones the rows cannot do without are
    // null-checked below.
    var t = Traverse.Create(tab);
    var vsync = t.Field("m_vsyncToggle").GetValue<Toggle>();
    var preset = t.Field("m_graphicPresetLeft").GetValue<Button>();
    var resolution = t.Field("m_testResolutionButton").GetValue<Component>();
    var slider = t.Field("m_qualitySliderPrefab").GetValue<GameObject>();
    var list = t.Field("m_listRoot").GetValue<RectTransform>();
    var group = t.Field("m_verticalLayoutGroup").GetValue<VerticalLayoutGroup>();
    toggleRow = vsync != null ? vsync.gameObject : null;
    // The stepper row is the grandparent of the preset's left button. The null-conditional steps
    // give null if either parent is missing.
    stepperRow = preset != null ? preset.transform.parent?.parent?.gameObject : null;
    button = resolution != null ? resolution.gameObject : null;
    // The warning icon is optional: if it is not found, Tip adds no icon.
    warning = slider != null ? slider.transform.Find("Info/Warning")?.gameObject : null;
    // Rows need the toggle and stepper templates, the stepper's value text, the button template
    // and the list root. The layout group and warning icon may be missing.
    if (toggleRow == null || stepperRow == null ||
        stepperRow.transform.Find("Stepper/Value/Text") == null ||
        button == null || list == null)
    {
      Plugin.Warn("game settings: the graphics tab is not as expected (the game changed?): the cache's rows are not added");
      return;
    }
    // New rows go under the stepper row's parent, and Clone moves each one to the end. So the
    // order of the calls below is the order on screen.
    parent = stepperRow.transform.parent;
    Heading(Plugin.T("Кэш мира - WorldCache", "World cache - WorldCache"));
    Toggle(Plugin.T("Кэш мира", "World cache"),
      Plugin.T("Сгенерированные места хранятся на диске и при следующем визите читаются, а не считаются заново: быстрее загрузка ценой места. Сохранение мира не меняется; кэш можно удалить в любой момент.",
        "Generated places are kept on the disk and read on the next visit instead of being generated again. The world's save does not change; the cache can be deleted at any time."),
      () => Plugin.Enabled.Value, v => Plugin.Enabled.Value = v);
    Toggle(Plugin.T("Спрашивать при первом входе", "Ask on the first entry"),
      Plugin.T("Вход в мир без кэша: предупреждение на экране загрузки и выбор - «Ждать» (подготовить ближайшие места сейчас) или «Играть» (кэшировать по ходу игры и в фоне).",
        "Entering a world without a cache: a note on the loading screen and a choice - Wait (prepare the nearest places now) or Play (cache as you go and in the background)."),
      () => Plugin.AskOnFirstEntry.Value, v => Plugin.AskOnFirstEntry.Value = v);
    // A stored limit not in Plugin.Limits shows as the closest entry. Stepping writes the table
    // value, which replaces the odd one.
    Stepper(Plugin.T("Лимит места", "Disk limit"),
      Plugin.T("Сколько места занимают кэши всех миров вместе. Сверх - удаляется давно не нужное: сначала другие миры, потом старые места этого.",
        "How much the caches of all worlds take together. Beyond it, what was unused the longest goes: other worlds first, then old places of this one."),
      Plugin.Limits.Length,
      () => Nearest(Plugin.Limits, Plugin.LimitMegabytes.Value),
      i => Plugin.LimitMegabytes.Value = Plugin.Limits[i],
      i => Size(Plugin.Limits[i]));
    Field(Plugin.T("Занято", "Used"),
      Plugin.T("Сколько сейчас занимают кэши всех миров (в скобках - этот мир).",
        "What the caches of all worlds take now (this world in brackets)."),
      UsageShort);
    Buttons(Plugin.T("Очистить кэш", "Clear the cache"),
      Plugin.T("Удаляет кэш. Из сохранения ничего не теряется: места просто будут сгенерированы заново.",
        "Deletes the cache. Nothing of the save is lost: places are simply generated again."),
      new ActionButton(Plugin.T("Этот мир", "This world"), () => Plugin.ClearCache(false, Report), () => Stages.Open),
      new ActionButton(Plugin.T("Все миры", "All worlds"), () => Plugin.ClearCache(true, Report), null));
    // There are three entries. Mode values above 2 display as the third, and a step writes the
    // index back as a PrepareMode.
    Stepper(Plugin.T("Подготовка: режим", "Preparing: mode"),
      Plugin.T("«Умно» - вокруг вас, базы и порталы, открытое на карте, алтари и найденные места, потом остальное по расстоянию. «Вокруг меня» - кольцами от вас. «Весь мир» - до лимита места.",
        "Smart: around you, bases and portals, what the map shows explored, altars and found places, then the rest by distance. Around me: rings from you. Whole world: up to the disk limit."),
      3,
      () => Math.Min(2, (int)Plugin.PrepareModeSetting.Value),
      i => Plugin.PrepareModeSetting.Value = (PrepareMode)i,
      i => Prepare.ModeName((PrepareMode)i));
    // One index past the Volumes table means Custom, stored as 0, and any stored value of 0 or
    // below maps to it. With four volumes, indices 0 to 3 are sizes and 4 is Custom. Custom
    // displays CustomMegabytes raised to at least 100.
    Stepper(Plugin.T("Подготовка: объём", "Preparing: volume"),
      Plugin.T("Сколько места на диске занять подготовкой. «Своё» - значение CustomMB в настройках мода.",
        "How much disk space the preparation may take. Custom: CustomMB in the mod's configuration."),
      Plugin.Volumes.Length + 1,
      () => Plugin.VolumeMegabytes.Value <= 0
        ? Plugin.Volumes.Length
        : Nearest(Plugin.Volumes, Plugin.VolumeMegabytes.Value),
      i => Plugin.VolumeMegabytes.Value = i < Plugin.Volumes.Length ? Plugin.Volumes[i] : 0,
      i => i < Plugin.Volumes.Length ? Size(Plugin.Volumes[i])
        : Plugin.T("Своё ", "Custom ") + Size(Math.Max(100, Plugin.CustomMegabytes.Value)));
    Buttons(Plugin.T("Подготовить мир", "Prepare the world"),
      Plugin.T("Заранее генерирует данные мест (без объектов мира) в фоне малыми порциями; пауза при низком FPS, в бою и при загрузке. Вверху экрана - полоска. Продолжает при следующем входе, пока не готово или не остановлено.",
        "Generates the places' data ahead (no objects of the world) in the background in small portions; pauses on low FPS, in combat and while loading. A bar at the top of the screen. Carries on at the next visit until done or stopped."),
      new ActionButton(() => Prepare.Running ? Plugin.T("Остановить", "Stop") : Plugin.T("Подготовить", "Prepare"), () => {
        // Shifting the chosen megabytes left by 20 multiplies by 1,048,576, giving bytes for
        // Prepare.Start.
        if (Prepare.Running) Prepare.Stop(true);
        else Prepare.Start(Plugin.PrepareModeSetting.Value, Plugin.VolumeChoice() << 20, null, false);
      }, () => Stages.Open && Player.m_localPlayer != null));
    Field(Plugin.T("Ход подготовки", "Progress"),
      Plugin.T("Сколько подготовлено из выбранного объёма и что сейчас готовится.",
        "How much of the chosen volume is prepared and what is being prepared now."),
      ProgressShort);
    // Sums the heights of active children, adding the group's spacing after each one. Three
    // 40-unit rows with spacing 5 give 135.
    float height = 0f;
    for (int i = 0; i < list.childCount; i++)
    {
      var c = (RectTransform)list.GetChild(i);
      if (c.gameObject.activeSelf)
        height += c.rect.height + (group != null ? group.spacing : 0f);
    }
    list.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
  }

  /// <summary>
  /// Shows the text as an on-screen message and returns it unchanged, as the callback ClearCache
  /// receives.
  /// </summary>
  static string Report(string text) { Plugin.Message(text); return text; }

  // MB / GB.
  static string Size(int mb)
  {
    // Below 1024 it shows whole MB. Otherwise it shows GB with at most one decimal in ru-RU
    // format, so the separator is a comma: 1536 gives "1,5" GB and 2048 gives "2" GB.
    return mb < 1024
      ? mb + Plugin.T(" МБ", " MB")
      : (mb / 1024f).ToString("0.#", CultureInfo.GetCultureInfo("ru-RU")) + Plugin.T(" ГБ", " GB");
  }

  /// <summary>
  /// Linear scan for the index whose value is closest to v. The strict comparison keeps the earlier
  /// index on a tie. For {512, 1024, 2048} and 1500, the distances are 988, 476 and 548, so index 1
  /// is returned.
  /// </summary>
  static int Nearest(int[] values, int v)
  {
    int best = 0;
    for (int i = 1; i < values.Length; i++)
      if (Math.Abs(values[i] - v) < Math.Abs(values[best] - v)) best = i;
    return best;
  }

  // The stores walk the cache folder: once in two seconds is plenty.
  static string UsageShort()
  {
    // Unscaled time keeps the throttle running even when the game's time scale is zero.
    if (Time.unscaledTime >= nextUsage)
    {
      nextUsage = Time.unscaledTime + 2f;
      var store = Stages.Store;
      // With a store open, it shows all worlds (Total plus Others) with this world in brackets.
      // Without one, it sums the bytes of every cached world and shows no brackets.
      usage = store != null
        ? Plugin.Megabytes(store.Total + store.Others) + " (" + Plugin.Megabytes(store.Total) + ")"
        : Plugin.Megabytes(Store.Worlds().Sum(w => w.Bytes));
    }
    return usage;
  }

  static string ProgressShort()
  {
    // While running, it shows the percent done, the megabytes written, and a paused mark whenever
    // a pause reason is set.
    if (Prepare.Running)
      return string.Format("{0:0} % · {1}", Prepare.Progress * 100,
        Plugin.Megabytes(Prepare.WrittenBytes)) +
        (Prepare.PauseReason != null ? " · " + Plugin.T("пауза", "paused") : "");
    if (!Stages.Open || Player.m_localPlayer == null) return Plugin.T("только в мире", "in a world only");
    // When not running inside a world, it shows the last finished text, or a dash if there is
    // none.
    return Prepare.Finished ?? "-";
  }

  static GameObject Clone(GameObject source, string name)
  {
    // Instantiated under the shared parent. It is activated in case the template was inactive.
    var row = UnityEngine.Object.Instantiate(source, parent);
    row.name = "WorldCache " + name;
    row.transform.SetAsLastSibling();
    row.SetActive(true);
    return row;
  }

  // The game's warning icon with the game's tip window, past the row's right edge.
  static void Tip(GameObject row, string title, string text, float x)
  {
    if (warning == null) return;
    var go = UnityEngine.Object.Instantiate(warning, row.transform);
    go.name = "WorldCache tip";
    var rt = (RectTransform)go.transform;
    // Anchors to the row's right middle with a left-edge pivot, so x is the gap past the row's
    // right edge. The icon is forced to 24 by 24.
    rt.anchorMax = new Vector2(1f, 0.5f);
    rt.anchorMin = new Vector2(1f, 0.5f);
    rt.pivot = new Vector2(0f, 0.5f);
    rt.anchoredPosition = new Vector2(x, 0f);
    rt.sizeDelta = new Vector2(24f, 24f);
    var tipText = go.GetComponent<SettingsTooltip>();
    if (tipText != null) tipText.SetTexts(title, text);
    go.SetActive(true);
  }

  // The value text of a cloned stepper row.
  static TMP_Text StepperText(GameObject row)
  {
    return row.transform.Find("Stepper/Value/Text")?.GetComponent<TMP_Text>();
  }

  // A stepper row: named label, the left/right value control, the info tip. Returns the row.
  static GameObject StepperBase(string label, string tip)
  {
    // Clones the preset row, relabels it, and hides the graphics mode description that the
    // template carries.
    var row = Clone(stepperRow, label);
    var t = row.transform.Find("Label")?.GetComponent<TMP_Text>();
    if (t != null) t.text = label;
    var descr = row.transform.Find("GraphicsModeDescr");
    if (descr != null) descr.gameObject.SetActive(false);
    Tip(row, label, tip, 16f);
    return row;
  }

  // A section heading across the whole list.
  static void Heading(string text)
  {
    var row = Clone(stepperRow, "heading");
    // Only the child named Label stays active. If there is no label, the row is destroyed and no
    // heading appears.
    foreach (Transform child in row.transform)
      child.gameObject.SetActive(child.name == "Label");
    var label = row.transform.Find("Label")?.GetComponent<TMP_Text>();
    if (label == null) { UnityEngine.Object.Destroy(row); return; }
    var rt = label.rectTransform;
    rt.anchorMin = Vector2.zero;
    rt.anchorMax = Vector2.one;
    rt.pivot = new Vector2(0.5f, 0.5f);
    // Stretches the label over the row and widens it 300 units to the left and 260 to the right,
    // so the heading spans the list.
    rt.offsetMin = new Vector2(-300f, 0f);
    rt.offsetMax = new Vector2(260f, 0f);
    label.alignment = TextAlignmentOptions.Center;
    label.fontSize *= 1.2f;
    label.fontStyle |= FontStyles.Bold;
    label.text = text;
  }

  // A switch row bound to a setting; the row follows the setting while shown.
  static void Toggle(string label, string tip, Func<bool> get, Action<bool> set)
  {
    var row = Clone(toggleRow, label);
    var toggle = row.GetComponent<Toggle>();
    var labelText = row.transform.Find("Label")?.GetComponent<TMP_Text>();
    if (labelText != null) labelText.text = label;
    // A fresh event drops the listeners copied from the vsync template, so the clone does not
    // drive the game's vsync.
    toggle.onValueChanged = new Toggle.ToggleEvent();
    // Sets the state without notifying, so syncing from the setting here and in Live never calls
    // set.
    toggle.SetIsOnWithoutNotify(get());
    toggle.onValueChanged.AddListener(v => { try { set(v); } catch (Exception e) { Plugin.Warn("settings: " + e.Message); } });
    Tip(row, label, tip, 12f);
    row.AddComponent<Live>().Refresh = () => toggle.SetIsOnWithoutNotify(get());
  }

  // A stepper row whose left/right buttons step through count values.
  static void Stepper(string label, string tip, int count,
    Func<int> get, Action<int> set, Func<int, string> show)
  {
    var row = StepperBase(label, tip);
    var value = StepperText(row);
    var left = row.transform.Find("Stepper/Left")?.GetComponent<Button>();
    var right = row.transform.Find("Stepper/Right")?.GetComponent<Button>();
    // Shows the current index, disabling left at index 0 and right at count minus 1.
    Action refresh = () =>
    {
      int i = get();
      value.text = show(i);
      if (left != null) left.interactable = i > 0;
      if (right != null) right.interactable = i < count - 1;
    };
    Action<int> step = dir =>
    {
      // Clamps the target index. With count 3 at index 2, stepping right stays at 2. The row is
      // refreshed even if set throws.
      int i = Mathf.Clamp(get() + dir, 0, count - 1);
      try { set(i); }
      catch (Exception e) { Plugin.Warn("settings: " + e.Message); }
      refresh();
    };
    if (left != null)
    {
      // A fresh event drops the template's preset listeners, so the arrows only step this setting.
      left.onClick = new Button.ButtonClickedEvent();
      left.onClick.AddListener(() => step(-1));
    }
    if (right != null)
    {
      right.onClick = new Button.ButtonClickedEvent();
      right.onClick.AddListener(() => step(1));
    }
    refresh();
    row.AddComponent<Live>().Refresh = refresh;
  }

  // A display-only row: a label and an updating value, no buttons.
  static void Field(string label, string tip, Func<string> text)
  {
    var row = StepperBase(label, tip);
    // Hides both arrows; the value text alone shows the string.
    foreach (var side in new[] { "Stepper/Left", "Stepper/Right" })
      row.transform.Find(side)?.gameObject.SetActive(false);
    var value = StepperText(row);
    Action refresh = () => value.text = text();
    refresh();
    row.AddComponent<Live>().Refresh = refresh;
  }

  // An action row carrying buttons instead of the value control: each button drives its
  // action and refreshes the usage.
  static void Buttons(string label, string tip, params ActionButton[] buttons)
  {
    var row = StepperBase(label, tip);
    // Hides the value control; the buttons below take its place across the row.
    row.transform.Find("Stepper")?.gameObject.SetActive(false);
    var refresh = new List<Action>();
    for (int i = 0; i < buttons.Length; i++)
    {
      var b = buttons[i];
      var go = UnityEngine.Object.Instantiate(button, row.transform);
      go.name = "WorldCache button " + i;
      var rt = (RectTransform)go.transform;
      // Splits the row into equal slices. With two buttons they span 0 to 0.5 and 0.5 to 1, and
      // the inner edges are inset by 3 units, leaving a 6-unit gap.
      float a = (float)i / buttons.Length, c = (float)(i + 1) / buttons.Length;
      rt.anchorMin = new Vector2(a, 0f);
      rt.anchorMax = new Vector2(c, 1f);
      rt.pivot = new Vector2(0.5f, 0.5f);
      rt.offsetMin = new Vector2(i > 0 ? 3 : 0, 0);
      rt.offsetMax = new Vector2(i < buttons.Length - 1 ? -3 : 0, 0);
      var btn = go.GetComponent<Button>();
      var text = go.GetComponentInChildren<TMP_Text>(true);
      // A clone without a Button is destroyed and skipped, so it gets no refresh.
      if (btn == null) { UnityEngine.Object.Destroy(go); continue; }
      btn.onClick = new Button.ButtonClickedEvent();
      btn.onClick.AddListener(() =>
      {
        try { b.Click(); } catch (Exception e) { Plugin.Warn("settings: " + e.Message); }
        // Forces the Used row to recompute on its next Live tick, so a clear shows up at once.
        nextUsage = 0;
      });
      Action r = () =>
      {
        if (text != null) text.text = b.Label();
        // A null Enabled means the button is always clickable.
        btn.interactable = b.Enabled == null || b.Enabled();
      };
      r();
      refresh.Add(r);
      go.SetActive(true);
    }
    // One Live refreshes every button's label and clickable state together.
    row.AddComponent<Live>().Refresh = () => { foreach (var r in refresh) r(); };
  }

  // Re-reads the row every half second while it is shown.
  sealed class Live : MonoBehaviour
  {
    /// <summary>
    /// Set by the row builder right after AddComponent. It stays null until then, which Update
    /// tolerates.
    /// </summary>
    internal Action Refresh;
    float next;

    /// <summary>
    /// Runs at most every half second of unscaled time. Errors are logged at debug level so one bad
    /// row does not break the menu.
    /// </summary>
    void Update()
    {
      if (Time.unscaledTime < next) return;
      next = Time.unscaledTime + 0.5f;
      try { Refresh?.Invoke(); }
      catch (Exception e) { Plugin.Debug("settings row: " + e.Message); }
    }
  }

  /// <summary>
  /// Holds a button's label, action and optional enabled check. The string constructor wraps a
  /// fixed label, while the function form lets the label change, as with Prepare and Stop.
  /// </summary>
  sealed class ActionButton
  {
    internal Func<string> Label;
    internal Action Click;
    internal Func<bool> Enabled;

    internal ActionButton(string label, Action click, Func<bool> enabled)
    {
      Label = () => label;
      Click = click;
      Enabled = enabled;
    }

    internal ActionButton(Func<string> label, Action click, Func<bool> enabled)
    {
      Label = label;
      Click = click;
      Enabled = enabled;
    }
  }
}
}
