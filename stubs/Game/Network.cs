// Stand-in for the game's network transport: TCP on loopback, the host and port from the options.
// A client says hello with its uid and name; the server tells it the world (name, seed, uid) and
// whether its name is in the server's DIR/adminlist.txt; routed calls carry sender, target, method
// and arguments, and the server relays them. Messages are handled on the main thread, each frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

/// <summary>
/// Start makes this component a server or a client. A server listens, accepts clients on a
/// background thread and gives each client its own reader thread; a client tries to connect on a
/// background thread up to 300 times, waiting 100 ms after each refused try. Reader threads only
/// decode messages and queue actions, which Update runs on the main thread, so links, world and
/// joined change only there. Each write to a link is locked on that link and flushed, and failed
/// writes are dropped. Stop sets stopping and closes the listener and sockets so that the threads
/// end.
/// </summary>
internal sealed class Network : MonoBehaviour
{
    const byte Hello = 1, Welcome = 2, Call = 3;

    sealed class Link : ISocket
    {
        internal TcpClient Client;
        internal BinaryWriter Writer;
        internal ZNetPeer Peer = new ZNetPeer();
        public string GetHostName() => Peer.m_playerName;
    }

    internal bool IsServer, Dedicated, Admin;
    internal long ServerUid;
    GameOptions options;
    TcpListener listener;
    Link server;
    readonly List<Link> links = new List<Link>();
    readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
    World world, joined;
    volatile bool stopping;

    internal static Network Start(GameObject owner, GameOptions options)
    {
        Network n = owner.AddComponent<Network>();
        n.options = options;
        n.IsServer = options.Connect == null;
        n.Dedicated = options.Dedicated && n.IsServer;
        if (n.IsServer)
        {
            n.ServerUid = ZNet.GetUID();
            n.listener = new TcpListener(IPAddress.Loopback, options.ServerPort);
            n.listener.Start();
            Console.WriteLine($"server listening on {IPAddress.Loopback}:{options.ServerPort}");
            new Thread(n.Accept) { IsBackground = true, Name = "accept" }.Start();
        }
        else new Thread(n.Connect) { IsBackground = true, Name = "connect" }.Start();
        return n;
    }

    void Accept()
    {
        while (!stopping)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch (SocketException) { return; }
            catch (ObjectDisposedException) { return; }
            var link = new Link { Client = client, Writer = new BinaryWriter(client.GetStream()) };
            link.Peer.m_rpc = new ZRpc(link);
            new Thread(() => Read(link)) { IsBackground = true, Name = "peer" }.Start();
        }
    }

    void Connect()
    {
        string[] hostPort = options.Connect.Split(':');
        for (int tries = 0; tries < 300 && !stopping; tries++)
        {
            try
            {
                var client = new TcpClient();
                client.Connect(hostPort[0], int.Parse(hostPort[1]));
                server = new Link { Client = client, Writer = new BinaryWriter(client.GetStream()) };
                Send(server, w => { w.Write(Hello); w.Write(ZNet.GetUID()); w.Write(options.Name); });
                Console.WriteLine("connected to " + options.Connect + " as " + options.Name);
                Read(server);
                return;
            }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    void Read(Link link)
    {
        try
        {
            var r = new BinaryReader(link.Client.GetStream());
            while (!stopping)
            {
                byte kind = r.ReadByte();
                if (kind == Hello)
                {
                    link.Peer.m_uid = r.ReadInt64();
                    link.Peer.m_playerName = r.ReadString();
                    inbox.Enqueue(() => Joined(link));
                }
                else if (kind == Welcome)
                {
                    ServerUid = r.ReadInt64();
                    var w = World.Create(r.ReadString(), r.ReadInt32());
                    w.m_uid = r.ReadInt64();
                    Admin = r.ReadBoolean();
                    inbox.Enqueue(() => joined = w);
                }
                else
                {
                    var m = new RoutedMessage { Sender = r.ReadInt64(), Target = r.ReadInt64(), Method = r.ReadString() };
                    m.Payload = r.ReadBytes(r.ReadInt32());
                    inbox.Enqueue(() => Received(link, m));
                }
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is EndOfStreamException)
        {
            if (!stopping) inbox.Enqueue(() => { links.Remove(link); Console.WriteLine((IsServer ? link.Peer.m_playerName : "server") + " disconnected"); });
        }
    }

    void Update()
    {
        while (inbox.TryDequeue(out Action a)) a();
    }

    void Joined(Link link)
    {
        links.Add(link);
        Console.WriteLine($"{link.Peer.m_playerName} joined");
        if (world != null) Tell(link);
    }

    void Tell(Link link) => Send(link, w =>
    {
        w.Write(Welcome); w.Write(ServerUid); w.Write(world.m_name); w.Write(world.m_seed); w.Write(world.m_uid);
        w.Write(ZNet.instance != null && ZNet.instance.IsAdmin(link.Peer.m_playerName));
    });

    /// <summary>The server's world opened: the clients are told about it.</summary>
    internal void WorldOpened(World opened)
    {
        if (!IsServer) return;
        world = opened;
        foreach (Link link in links) Tell(link);
    }

    internal World TakeJoinedWorld()
    {
        World w = joined;
        joined = null;
        return w;
    }

    internal ZNetPeer Peer(long uid) => links.FirstOrDefault(l => l.Peer.m_uid == uid)?.Peer;

    /// <summary>A routed call leaving this process: a client sends it to the server, the server to its target.</summary>
    internal void Send(RoutedMessage m)
    {
        if (!IsServer) { if (server != null) Forward(server, m); return; }
        foreach (Link link in links.ToList())
            if (m.Target == ZRoutedRpc.Everybody || m.Target == link.Peer.m_uid) Forward(link, m);
    }

    void Received(Link from, RoutedMessage m)
    {
        if (IsServer)
            foreach (Link link in links.ToList())
                if (link != from && (m.Target == ZRoutedRpc.Everybody || m.Target == link.Peer.m_uid)) Forward(link, m);
        if (m.Target == ZRoutedRpc.Everybody || m.Target == ZNet.GetUID()) ZRoutedRpc.instance?.Deliver(m);
    }

    void Forward(Link link, RoutedMessage m) => Send(link, w =>
    {
        w.Write(Call); w.Write(m.Sender); w.Write(m.Target); w.Write(m.Method); w.Write(m.Payload.Length); w.Write(m.Payload);
    });

    static void Send(Link link, Action<BinaryWriter> write)
    {
        try
        {
            lock (link)
            {
                write(link.Writer);
                link.Writer.Flush();
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
    }

    internal void Stop()
    {
        stopping = true;
        listener?.Stop();
        server?.Client.Close();
        foreach (Link link in links) link.Client.Close();
    }
}
