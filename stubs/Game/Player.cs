// Stand-in for the game's player, session, HUD, language and console (global namespace): plain
// objects with the members the plug-in calls; what they show goes to standard output.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    /// <summary>The console's <c>combat on|off</c>: an enemy senses and targets the player.</summary>
    internal bool m_inCombat;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() => Console.WriteLine($"player spawned at ({transform.position.x:0}, {transform.position.z:0})");

    /// <summary>
    /// Always false in this stub, so no teleport is ever seen in progress; the game's player
    /// reports true while a teleport is underway.
    /// </summary>
    public bool IsTeleporting() => false;
    public bool IsSensed() => m_inCombat;
    public bool IsTargeted() => m_inCombat;
}

public class PlayerProfile
{
    readonly Vector3 home;
    public PlayerProfile(Vector3 home) { this.home = home; }
    /// <summary>
    /// Fixed to false here, so no custom spawn point is ever reported and GetCustomSpawnPoint's
    /// zero vector is not reached through this check; the game's profile reports whether one is
    /// set.
    /// </summary>
    public bool HaveCustomSpawnPoint() => false;
    public Vector3 GetCustomSpawnPoint() => Vector3.zero;
    public Vector3 GetHomePoint() => home;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    internal PlayerProfile m_profile;

    void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_profile;

    /// <summary>The session begins: the host calls it once the world's objects exist.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}

public class Localization
{
    public static Localization instance = new Localization();
    internal string m_language = "English";
    public string GetSelectedLanguage() => m_language;
}

public class MessageHud
{
    public enum MessageType { TopLeft, Center }

    public static MessageHud instance = new MessageHud();

    /// <summary>
    /// The message type and amount are ignored; the text is only written to standard output, not
    /// shown on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0) => Console.WriteLine("message: " + text);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public TMP_Text m_loadingTip;
    public GameObject m_loadingProgress;
    string shown;

    void Awake()
    {
        instance = this;
        var tip = new GameObject("LoadingTip");
        tip.transform.SetParent(transform);
        m_loadingTip = tip.AddComponent<TMP_Text>();
        m_loadingProgress = new GameObject("LoadingProgress");
        m_loadingProgress.transform.SetParent(transform);
        m_loadingProgress.SetActive(false);
    }

    /// <summary>The loading screen: shown with a tip while the world loads.</summary>
    internal void SetLoading(bool loading)
    {
        m_loadingProgress.SetActive(loading);
        m_loadingTip.text = loading ? "Tip: the world is loading, the zones around you first." : "";
        shown = null;
    }

    void Update()
    {
        if (!m_loadingProgress.activeSelf) return;
        UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime);
        if (m_loadingTip.text != shown) Console.WriteLine("loading screen: " + (shown = m_loadingTip.text));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBlackScreen(Player player, float dt) { }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public readonly string Command, Description;
        readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        internal void Run(ConsoleEventArgs args) => action(args);
    }

    internal static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    /// <summary>The console gets its commands; mods add theirs after it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal() { }

    public void AddString(string text) => Console.WriteLine(text);

    /// <summary>Runs the line when its first word is a registered command.</summary>
    internal bool TryRun(string line)
    {
        string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command)) return false;
        command.Run(new ConsoleEventArgs { Args = words, FullLine = line, Context = this });
        return true;
    }
}
