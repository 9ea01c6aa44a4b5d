// Stand-in for the game program itself (global namespace): its options, its objects that live from the
// start (console, HUD, popups), entering and leaving a world, and the console that reads one command a
// line. What the console and the game print goes to standard output.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// GameOptions.Parse reads the arguments in pairs, with every option but --dedicated taking the
/// next word, and makes DIR absolute; GameHost is built from those options and keeps itself in
/// Current. Run passes each input line to Command. On its first call, Command initialises the
/// terminal and runs one frame; after that, most commands run one more frame once they finish, so
/// whatever a command queues takes effect there. Missing or malformed words are printed as errors
/// rather than thrown. EnterWorld builds the session's singletons in a fixed order and LeaveWorld
/// clears each one, so a world can be entered again. AfterFrame lets a client enter the world its
/// server announced.
/// </summary>
public sealed class GameOptions
{
    public string Dir = ".";
    public int ServerPort;
    public string Connect;
    public string Name = "player";
    public bool Dedicated;

    /// <summary><c>--dir DIR [--server PORT | --connect HOST:PORT --name NAME] [--dedicated]</c></summary>
    public static GameOptions Parse(string[] args)
    {
        var o = new GameOptions();
        for (int i = 0; i < args.Length; i++)
        {
            string value = i + 1 < args.Length ? args[i + 1] : "";
            switch (args[i])
            {
                case "--dir": o.Dir = value; i++; break;
                case "--server": o.ServerPort = int.Parse(value, CultureInfo.InvariantCulture); i++; break;
                case "--connect": o.Connect = value; i++; break;
                case "--name": o.Name = value; i++; break;
                case "--dedicated": o.Dedicated = true; break;
                default: throw new ArgumentException("unknown option " + args[i]);
            }
        }
        o.Dir = Path.GetFullPath(o.Dir);
        return o;
    }
}

public sealed class GameHost
{
    public static GameHost Current { get; private set; }
    public GameOptions Options { get; }

    readonly Terminal terminal;
    readonly Hud hud;
    readonly Network network;
    GameObject session;
    HeightmapBuilder builder;
    bool begun, quit;

    public GameHost(GameOptions options)
    {
        Current = this;
        Options = options;
        Directory.CreateDirectory(options.Dir);
        Utils.SaveDataPath = Path.Combine(options.Dir, "save");
        var main = new GameObject("_GameMain");
        terminal = main.AddComponent<Terminal>();
        hud = main.AddComponent<Hud>();
        main.AddComponent<UnifiedPopup>();
        if (options.ServerPort > 0 || options.Connect != null) network = Network.Start(main, options);
    }

    /// <summary>Reads commands until <c>quit</c> or the end of the input, then quits.</summary>
    public void Run(TextReader input)
    {
        string line;
        while (!quit && (line = input.ReadLine()) != null) Command(line);
        if (!quit) Command("quit");
    }

    /// <summary>Runs one console command, then one frame (<c>wait</c> runs its own).</summary>
    public void Command(string line)
    {
        if (!begun)
        {
            begun = true;
            terminal.InitTerminal();
            Frame();
        }
        string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0 || quit) return;
        Console.WriteLine("> " + line.Trim());
        try
        {
            switch (w[0].ToLowerInvariant())
            {
                case "quit": Quit(); return;
                case "wait": Engine.Run(Number(w[1]), AfterFrame); return;
                case "world": EnterWorld(World.Create(w[1], int.Parse(w[2], CultureInfo.InvariantCulture))); break;
                case "leave": LeaveWorld(); break;
                case "goto": Goto(new Vector3(Number(w[1]), 0f, Number(w[2]))); break;
                case "pin": Minimap.instance.AddPin(Enum.Parse<Minimap.PinType>(w[1], true), new Vector3(Number(w[2]), 0f, Number(w[3]))); break;
                case "piece": ZDOMan.instance.Add(w[1], new Vector3(Number(w[2]), 0f, Number(w[3]))); break;
                case "combat": Player.m_localPlayer.m_inCombat = w[1] == "on"; break;
                case "fps": Engine.TargetFrameRate = int.Parse(w[1], CultureInfo.InvariantCulture); break;
                case "lang": Localization.instance.m_language = w[1]; break;
                case "popup": Console.WriteLine(UnifiedPopup.Current()); break;
                case "press": Console.WriteLine(UnifiedPopup.Press(w[1].ToLowerInvariant())); break;
                case "gui": foreach (string l in GUI.LastRepaint) Console.WriteLine("gui: " + l); break;
                case "click": GUI.QueueClick(Rest(line, 1)); break;
                case "type": GUI.QueueText(Rest(line, 1)); break;
                case "mouse": Mouse(w[1], Number(w[2]), Number(w[3])); break;
                case "settings": Valheim.SettingsGui.GraphicsSettings.Command(w.Length > 1 ? Rest(line, 1) : ""); break;
                case "admin": AdminMenu.AdminMenuWindow.Command(w.Length > 1 && w[1] == "close"); break;
                case "config": ConfigurationManager.ConfigurationManagerWindow.Command(w.Length > 1 && w[1] == "close"); break;
                default:
                    if (!terminal.TryRun(line.Trim())) Console.WriteLine("unknown command: " + w[0]);
                    break;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException || e is NullReferenceException)
        {
            Console.WriteLine("error: " + e.Message);
        }
        Frame();
    }

    static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    static string Rest(string line, int words) => string.Join(" ", line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(words));

    void Frame()
    {
        Engine.Frame();
        AfterFrame();
    }

    /// <summary>Between frames: a client enters the world the server told it about.</summary>
    void AfterFrame()
    {
        World joined = network?.TakeJoinedWorld();
        if (joined != null) EnterWorld(joined);
    }

    static void Mouse(string kind, float x, float y)
    {
        var e = new Event { button = 0, clickCount = 1, mousePosition = new Vector2(x, y) };
        switch (kind)
        {
            case "down": e.type = EventType.MouseDown; break;
            case "double": e.type = EventType.MouseDown; e.clickCount = 2; break;
            case "drag": e.type = EventType.MouseDrag; break;
            case "up": e.type = EventType.MouseUp; break;
            default: throw new ArgumentException("mouse down|drag|up|double X Y");
        }
        Engine.QueueEvent(e);
    }

    /// <summary>The spawn point of a world: a point near the middle, from its seed.</summary>
    static Vector3 SpawnPoint(World world)
    {
        var random = new System.Random(world.m_seed);
        double angle = random.NextDouble() * Math.PI * 2, distance = 40 + random.NextDouble() * 160;
        return new Vector3((float)Math.Round(Math.Cos(angle) * distance), 0f, (float)Math.Round(Math.Sin(angle) * distance));
    }

    /// <summary>The world's objects, the generator, loading frames until the zones around the spawn
    /// point are ready, the map, then the player.</summary>
    void EnterWorld(World world)
    {
        // The same world again: the session is made anew, the generator only started again.
        if (session != null) LeaveWorld(!(world.m_uid == ZNet.World?.m_uid && world.m_seed == ZNet.World?.m_seed));
        Console.WriteLine($"entering world {world.m_name} (seed {world.m_seed}, uid {world.m_uid})");
        ZNet.World = world;
        session = new GameObject("_Session");
        session.AddComponent<ZNet>().m_network = network;
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZDOMan.instance = new ZDOMan();
        WorldGenerator.Initialize(world);
        ZoneSystem zones = session.AddComponent<ZoneSystem>();
        builder = new HeightmapBuilder();
        Minimap map = session.AddComponent<Minimap>();
        Vector3 spawn = SpawnPoint(world);
        session.AddComponent<Game>().m_profile = new PlayerProfile(spawn);
        Game.instance.Start();
        network?.WorldOpened(world);
        if (Options.Dedicated)
        {
            Console.WriteLine($"dedicated server: world {world.m_name} running, no local player");
            return;
        }
        hud.SetLoading(true);
        zones.LoadAround(spawn);
        float until = Engine.Now + 120f;
        while (!zones.IsLoaded && Engine.Now < until) Engine.Frame();
        map.GenerateWorldMap();
        var player = new GameObject("Player");
        player.transform.position = spawn;
        Player.m_localPlayer = player.AddComponent<Player>();
        hud.SetLoading(false);
        Player.m_localPlayer.OnSpawned();
        Console.WriteLine($"world {world.m_name}: " + zones.Report());
    }

    void LeaveWorld(bool stopGenerator = true)
    {
        if (session == null) { Console.WriteLine("not in a world"); return; }
        if (Player.m_localPlayer != null) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
        Player.m_localPlayer = null;
        if (stopGenerator) WorldGenerator.Deitialize();
        builder.Dispose();
        UnityEngine.Object.Destroy(session);
        session = null;
        ZoneSystem.instance = null;
        Minimap.instance = null;
        Game.instance = null;
        ZNet.instance = null;
        ZNet.World = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
        Console.WriteLine(stopGenerator ? "left the world: back to the menu" : "world reloaded");
    }

    void Goto(Vector3 point)
    {
        Player.m_localPlayer.transform.position = point;
        ZoneSystem.instance.LoadAround(point);
        Console.WriteLine($"player at ({point.x:0}, {point.z:0})");
    }

    void Quit()
    {
        quit = true;
        Engine.Quit();
        network?.Stop();
        Console.WriteLine("quit");
    }
}
