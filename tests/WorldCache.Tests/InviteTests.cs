/*
 * Checks invitations to prepare a world's places. The first test uses a server and two client
 * games talking over loopback. The other tests feed routed calls straight into ZRoutedRpc: From
 * builds a call as the network hands it in, and Invitation builds the invite payload, so malformed
 * or unwanted invitations can be tried one at a time. The last test checks how the host merges
 * nearby bases and portals.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WorldCache.Tests
{
    /// <summary>J11: the invitation between players over the loopback network.</summary>
    public class InviteTests
    {
        static int FreePort()
        {
            // Port 0 lets the system pick a free port; it is read back and released so the server
            // can take it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Runs a client game in a fresh directory against the loopback server under the given
        /// name, and returns its output.
        /// </summary>
        static Task<string> Client(int port, string name, params string[] commands) =>
            Task.Run(() => TestGame.Example($"--dir {TestGame.NewDir()} --connect 127.0.0.1:{port} --name {name}", commands));

        [Fact]
        public void AnAdminsInvitationReachesThePlayersAndANonAdminIsRefused()
        {
            int port = FreePort();
            string dir = TestGame.NewDir();
            // Only bob is listed as an admin, so ann's request must be refused.
            File.WriteAllText(Path.Combine(dir, "adminlist.txt"), "bob\n");
            var server = new TestGame($"--dir {dir} --server {port}");
            // The bed and the first portal are 30 m apart and merge into one place; the portal at
            // 600, 0 is another, giving 2 places.
            server.Run("world eta 11", "piece bed 100 100", "piece portal_wood 130 100", "piece portal_wood 600 0");
            Task<string> bob = Client(port, "bob", "wait 6", "worldcache invite", "wait 3", "popup", "press right", "wait 1", "worldcache status", "quit");
            Task<string> ann = Client(port, "ann", "wait 6", "worldcache invite", "wait 8", "quit");
            // The server keeps ticking, at most 80 × 0.5 s, until both clients have quit.
            for (int i = 0; i < 80 && !(bob.IsCompleted && ann.IsCompleted); i++) server.Run("wait 0.5");

            Assert.Contains("invitation asked by ann: not an admin, refused", TestGame.Output);
            Assert.Contains("invitation to prepare 2 places of bases and portals sent", TestGame.Output);
            Assert.Contains("Invitation sent: 2 places.", bob.Result);
            Assert.Contains("2 places, up to 500 MB", bob.Result);
            Assert.Contains("preparing: Host's bases and portals", bob.Result);
            Assert.Contains("No answer: the server has no WorldCache or you are not an admin.", ann.Result);
            Assert.Contains("2 places, up to 500 MB", ann.Result);
        }

        /// <summary>A routed call from another player, as the network hands it in.</summary>
        static void From(long sender, string method, object argument)
        {
            var arguments = new ZPackage();
            // A package argument is written as one byte array, anything else as an int.
            if (argument is ZPackage p) arguments.Write(p.GetArray()); else arguments.Write((int)argument);
            ZRoutedRpc.instance.Deliver(new RoutedMessage { Sender = sender, Target = ZRoutedRpc.Everybody, Method = method, Payload = arguments.GetArray() });
        }

        static ZPackage Invitation(int format, int count, int vectors)
        {
            var p = new ZPackage();
            // Payload fields in order: format, the size in MB that the popup shows (300), the
            // count, then the vectors, spaced 500 m apart along x.
            p.Write(format);
            p.Write(300);
            p.Write(count);
            for (int i = 0; i < vectors; i++) p.Write(new Vector3(500f * (i + 1), 0f, 0f));
            return p;
        }

        [Fact]
        public void InvitationOfAnotherFormatCountOrSenderAsksNobody()
        {
            var game = new TestGame();
            Plugin.AskOnFirstEntry.Value = false;
            game.Run("world eta 11");
            // Refused are format 2, a count of 3 with only 2 vectors, a count of -1 and a count of
            // 0.
            foreach (ZPackage bad in new[] { Invitation(2, 1, 1), Invitation(1, 3, 2), Invitation(1, -1, 0), Invitation(1, 0, 0) })
                From(42, "WorldCache_Invite", bad);
            // An invitation sent from this game's own UID is ignored as well.
            From(ZNet.GetUID(), "WorldCache_Invite", Invitation(1, 1, 1));
            Assert.Null(UnifiedPopup.Top);

            From(42, "WorldCache_Invite", Invitation(1, 2, 2));
            Assert.Contains("2 places, up to 300 MB", game.Run("popup"));
            // With the cache off, a valid invitation is only logged.
            Plugin.Enabled.Value = false;
            From(42, "WorldCache_Invite", Invitation(1, 1, 1));
            Assert.Contains("invitation to prepare the world ignored: the cache is off", TestGame.Output);

            // a request from someone who is no known peer is refused like a non-admin's
            From(42, "WorldCache_InviteRequest", 500);
            Assert.Contains("invitation asked by 42: not an admin, refused", TestGame.Output);
        }

        [Fact]
        public void HostMergesPlacesWithin64Metres()
        {
            var game = new TestGame();
            // Worked distances: the stone portal is 63.9 m from the wooden one and merges; the bed
            // is 64.1 m away and stays separate. The chest gives no place.
            game.Run("world eta 11", "piece portal_wood 100 100", "piece portal_stone 163.9 100", "piece bed 100 35.9", "piece chest 900 900");
            Assert.Contains("Invitation sent: 2 places.", game.Run("worldcache invite", "wait 0.5"));
            Assert.Equal(new[] { new Vector3(100f, 0f, 100f), new Vector3(100f, 0f, 35.9f) }, Invite.HostPoints());
        }
    }
}
