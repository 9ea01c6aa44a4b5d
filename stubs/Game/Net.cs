// Stand-in for the game's network objects (global namespace): the session (ZNet), its peers, routed
// calls with their packages, and the server's objects (ZDOs) of the pieces placed. Delivery goes
// through the loopback transport of Network.cs, or stays in this process for a single player.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public class ZPackage
{
    readonly MemoryStream stream;
    readonly BinaryWriter writer;
    readonly BinaryReader reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream, Encoding.UTF8, true);
        reader = new BinaryReader(stream, Encoding.UTF8, true);
    }

    public void Write(int value) => writer.Write(value);
    public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
    public void Write(byte[] value) { writer.Write(value.Length); writer.Write(value); }
    public int ReadInt() => reader.ReadInt32();
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public byte[] ReadByteArray() => reader.ReadBytes(reader.ReadInt32());
    public int Size() => (int)stream.Length;
    public int GetPos() => (int)stream.Position;
    public byte[] GetArray() => stream.ToArray();
}

public class ZDO
{
    internal readonly string m_prefab;
    readonly Vector3 position;
    internal ZDO(string prefab, Vector3 position) { m_prefab = prefab; this.position = position; }
    public Vector3 GetPosition() => position;
}

public class ZDOMan
{
    /// <summary>How many objects one call of the iterative search looks at.</summary>
    public const int Batch = 2;

    public static ZDOMan instance;
    readonly List<ZDO> objects = new List<ZDO>();

    internal void Add(string prefab, Vector3 position) => objects.Add(new ZDO(prefab, position));

    /// <summary>Adds the next batch's objects of this prefab; true once every object was looked at.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int end = Math.Min(objects.Count, index + Batch);
        zdos.AddRange(objects.Skip(index).Take(end - index).Where(z => z.m_prefab == prefab));
        index = end;
        return index >= objects.Count;
    }
}

public interface ISocket
{
    string GetHostName();
}

public class ZRpc
{
    readonly ISocket socket;
    internal ZRpc(ISocket socket) { this.socket = socket; }
    public ISocket GetSocket() => socket;
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public string m_playerName;
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World World;
    internal static long m_uid = Environment.ProcessId * 1000003L + DateTime.UtcNow.Ticks % 1000003L;
    internal Network m_network;

    void Awake() => instance = this;

    public static long GetUID() => m_uid;

    public bool IsServer() => m_network == null || m_network.IsServer;
    public bool IsDedicated() => m_network != null && m_network.Dedicated;
    public bool LocalPlayerIsAdminOrHost() => IsServer() || m_network.Admin;
    public ZNetPeer GetPeer(long uid) => m_network?.Peer(uid);

    /// <summary>The server's list: DIR/adminlist.txt, one name or host a line.</summary>
    public bool IsAdmin(string hostName)
    {
        string path = Path.Combine(GameHost.Current.Options.Dir, "adminlist.txt");
        return File.Exists(path) && File.ReadAllLines(path).Any(l => l.Trim() == hostName);
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;
    readonly Dictionary<string, Action<long, ZPackage>> handlers = new Dictionary<string, Action<long, ZPackage>>();

    public void Register<T>(string name, Action<long, T> handler) =>
        handlers[name] = (sender, package) => handler(sender, (T)Read(package, typeof(T)));

    /// <summary>A call to the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(ZNet.instance?.m_network?.ServerUid ?? ZNet.GetUID(), methodName, parameters);

    /// <summary>A call to one peer, or to everybody (this one too).</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var package = new ZPackage();
        foreach (object p in parameters) Write(package, p);
        var message = new RoutedMessage { Sender = ZNet.GetUID(), Target = targetPeerID, Method = methodName, Payload = package.GetArray() };
        Network network = ZNet.instance?.m_network;
        if (network != null) network.Send(message);
        if (targetPeerID == Everybody || targetPeerID == ZNet.GetUID()) Deliver(message);
    }

    internal void Deliver(RoutedMessage message)
    {
        if (handlers.TryGetValue(message.Method, out Action<long, ZPackage> handler)) handler(message.Sender, new ZPackage(message.Payload));
    }

    static void Write(ZPackage package, object value)
    {
        switch (value)
        {
            case int i: package.Write(i); break;
            case ZPackage p: package.Write(p.GetArray()); break;
            default: throw new ArgumentException("not carried: " + value?.GetType().Name);
        }
    }

    static object Read(ZPackage package, Type type)
    {
        if (type == typeof(int)) return package.ReadInt();
        if (type == typeof(ZPackage)) return new ZPackage(package.ReadByteArray());
        throw new ArgumentException("not carried: " + type.Name);
    }
}

/// <summary>One routed call: who sends it, to whom (a uid or everybody), the method, its arguments.</summary>
internal sealed class RoutedMessage
{
    internal long Sender, Target;
    internal string Method;
    internal byte[] Payload;
}
