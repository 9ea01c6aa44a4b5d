// Stand-in for the game's popups (global namespace): a stack under one UnifiedPopup whose three button
// labels belong to the popup on top. Yes/No: yes on the right, no on the left. A task popup: one centre
// button, texts read again each frame, closed once its source says the task is finished.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public delegate void PopupButtonCallback();

public abstract class PopupBase
{
    internal abstract string Header { get; }
    internal abstract string Text { get; }
    internal readonly Dictionary<string, (string label, PopupButtonCallback action)> Buttons = new Dictionary<string, (string, PopupButtonCallback)>();
}

public class RetrieveFromStringSource
{
    readonly Func<string> source;
    public RetrieveFromStringSource(Func<string> source) { this.source = source; }
    public string Get() => source();
}

public class RetrieveFromBoolSource
{
    readonly Func<bool> source;
    public RetrieveFromBoolSource(Func<bool> source) { this.source = source; }
    public bool Get() => source();
}

public class YesNoPopup : PopupBase
{
    readonly string header, text;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool queue, bool keepOpen)
    {
        this.header = header;
        this.text = text;
        Buttons["right"] = ("Yes", yesCallback);
        Buttons["left"] = ("No", noCallback);
    }

    internal override string Header => header;
    internal override string Text => text;
}

public class CancelableTaskPopup : PopupBase
{
    readonly RetrieveFromStringSource header, text;
    internal readonly RetrieveFromBoolSource Finished;

    public CancelableTaskPopup(RetrieveFromStringSource header, RetrieveFromStringSource text, RetrieveFromBoolSource finished, PopupButtonCallback cancel)
    {
        this.header = header;
        this.text = text;
        Finished = finished;
        Buttons["center"] = ("Cancel", cancel);
    }

    internal override string Header => header.Get();
    internal override string Text => text.Get();
}

public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;
    private TMP_Text buttonLeftText, buttonRightText, buttonCenterText;
    private readonly List<PopupBase> stack = new List<PopupBase>();

    void Awake()
    {
        instance = this;
        buttonLeftText = Label("ButtonLeft");
        buttonRightText = Label("ButtonRight");
        buttonCenterText = Label("ButtonCenter");
    }

    TMP_Text Label(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform);
        return go.AddComponent<TMP_Text>();
    }

    public static void Push(PopupBase popup)
    {
        instance.stack.Add(popup);
        instance.Show();
        Console.WriteLine(instance.Describe());
    }

    public static void Pop()
    {
        if (instance.stack.Count == 0) return;
        instance.stack.RemoveAt(instance.stack.Count - 1);
        Console.WriteLine("popup closed");
        instance.Show();
    }

    internal static PopupBase Top => instance.stack.LastOrDefault();

    /// <summary>The top popup with its header, text and the labels its buttons read now.</summary>
    internal static string Current() => Top == null ? "no popup" : instance.Describe();

    /// <summary>Clicks a button of the top popup: left, right or center.</summary>
    internal static string Press(string side)
    {
        PopupBase top = Top;
        if (top == null || !top.Buttons.TryGetValue(side, out var button)) return "no " + side + " button";
        string label = instance.LabelOf(side).text;
        button.action?.Invoke();
        return "pressed " + label;
    }

    TMP_Text LabelOf(string side) => side == "left" ? buttonLeftText : side == "right" ? buttonRightText : buttonCenterText;

    /// <summary>The labels of the popup now on top.</summary>
    void Show()
    {
        foreach (string side in new[] { "left", "right", "center" })
            LabelOf(side).text = Top != null && Top.Buttons.TryGetValue(side, out var b) ? b.label : "";
    }

    string Describe()
    {
        PopupBase top = Top;
        string buttons = string.Join(", ", top.Buttons.Keys.Select(side => side + " \"" + LabelOf(side).text + "\""));
        return $"popup \"{top.Header}\": {top.Text.Replace("\n", " ").Trim()} [{buttons}]";
    }

    /// <summary>A task popup's texts are read again whenever shown; it closes itself once the task is finished.</summary>
    void Update()
    {
        if (Top is CancelableTaskPopup task && task.Finished.Get()) Pop();
    }
}
