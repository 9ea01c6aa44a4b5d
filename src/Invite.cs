/*
 * Gathers the places where beds and portals stand, merging those within 64 units into one, and
 * sends them to every player in a versioned package. Each client that receives it asks its player
 * whether to run a background preparation over those places. A client admin cannot gather the
 * places itself: Send routes a request to the server, which checks the admin list, gathers,
 * broadcasts and tells the requester the count. Update reports a failure when no answer arrives
 * within six seconds. Collect replaces hostPoints only when it has finished, so HostPoints returns
 * the last complete set, and a second run started during one ends at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace WorldCache
{
    // A host or an admin sends an invitation and every player holding the
    // mod is asked whether to prepare the world around the places of bases
    // and portals: wherever a bed or a portal stands. With no such place
    // anywhere the players are never asked.
    internal static class Invite
    {
        private const string InviteRpc = "WorldCache_Invite";
        private const string RequestRpc = "WorldCache_InviteRequest";
        private const string SentRpc = "WorldCache_InviteSent";

        /// <summary>
        /// Prefab names searched on the server; the matches for all of them go into one list before
        /// merging.
        /// </summary>
        private static readonly string[] Prefabs =
            { "portal_wood", "portal_stone", "portal", "bed", "piece_bed02" };

        /// <summary>
        /// Collect swaps in a new list and never changes this one in place, so a reader sees either
        /// the old set or the new one.
        /// </summary>
        private static List<Vector3> hostPoints = new List<Vector3>();
        private static bool collecting;
        /// <summary>
        /// Unscaled time of the last request to the server; -1 means no answer is awaited.
        /// </summary>
        private static float requestedAt = -1f;

        /// <summary>
        /// Text of the last outcome, set by Send, Update, CollectAndSend and the reply handler.
        /// </summary>
        internal static string Status;

        internal static IEnumerable<Vector3> HostPoints()
        {
            return hostPoints;
        }

        internal static bool CanInvite
        {
            get
            {
                return ZNet.instance != null && (ZNet.instance.IsServer() || ZNet.instance.LocalPlayerIsAdminOrHost());
            }
        }

        // Collecting happens on the server, where every zone is seen; a
        // client only asks the server to do it.
        internal static void Send()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                return;
            }
            // The limit travels in megabytes, and the client turns it into bytes.
            int megabytes = Plugin.InviteMegabytes.Value;
            if (ZNet.instance.IsServer())
            {
                // Requester 0 marks the server itself as the origin, so the result goes to Status
                // instead of a reply RPC.
                Plugin.Instance.StartCoroutine(CollectAndSend(megabytes, 0));
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, new object[] { megabytes });
            // Set after the request so that Update can time it out.
            requestedAt = Time.unscaledTime;
            Status = Plugin.T("Запрос отправлен серверу…", "Asked the server…");
        }

        internal static void Update()
        {
            // A request at 100.0 s has timed out by 106.1 s; the reset to -1 makes the message
            // show only once.
            if (requestedAt > 0f && Time.unscaledTime - requestedAt > 6f)
            {
                requestedAt = -1f;
                Status = Plugin.T("Сервер не ответил: на нём нет WorldCache или вы не админ.",
                    "No answer: the server has no WorldCache or you are not an admin.");
                Plugin.Message(Status);
            }
        }

        private static void OnRequest(long sender, int megabytes)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // A null anywhere in the peer chain gives a null host, which is refused like a
            // non-admin.
            string host = peer?.m_rpc?.GetSocket()?.GetHostName();
            if (host == null || !ZNet.instance.IsAdmin(host))
            {
                Plugin.Log("invitation asked by " + (peer?.m_playerName ?? sender.ToString())
                    + ": not an admin, refused");
                return;
            }
            Plugin.Instance.StartCoroutine(CollectAndSend(megabytes, sender));
        }

        private static IEnumerator Collect()
        {
            if (collecting)
            {
                yield break;
            }
            collecting = true;
            List<Vector3> points = new List<Vector3>();
            List<ZDO> zdos = new List<ZDO>();
            foreach (string prefab in Prefabs)
            {
                int from = 0;
                // The loop yields one frame each time the call returns false, keeps the position
                // in from between calls, and moves to the next prefab on true; it stops if ZDOMan
                // goes away.
                while (ZDOMan.instance != null && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, zdos, ref from))
                {
                    yield return null;
                }
            }
            foreach (ZDO zdo in zdos)
            {
                Vector3 p = zdo.GetPosition();
                // Places are merged within 64 units (squared, 4096). A bed 30 units from a portal
                // already kept adds nothing, and the first one in the list's order wins.
                if (!points.Any(q => (q - p).sqrMagnitude < 64f * 64f))
                {
                    points.Add(p);
                }
            }
            hostPoints = points;
            collecting = false;
        }

        // Coroutine: a world with thousands of zones makes Collect yield
        // all over, and the answer to the requester must wait for it.
        private static IEnumerator CollectAndSend(int megabytes, long requester)
        {
            // Yielding the nested enumerator makes Unity wait until Collect has finished.
            yield return Collect();
            // The layout is version 1, megabytes, count, then that many vectors, and OnInvite
            // reads it in this same order.
            ZPackage package = new ZPackage();
            package.Write(1);
            package.Write(megabytes);
            package.Write(hostPoints.Count);
            foreach (Vector3 point in hostPoints)
            {
                package.Write(point);
            }
            // Goes to everybody, and OnInvite drops the copy that comes back to its sender.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, InviteRpc, new object[] { package });
            Plugin.Log($"invitation to prepare {hostPoints.Count} places of bases and portals sent");
            if (requester != 0L)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(requester, SentRpc, hostPoints.Count);
            }
            else
            {
                Status = Plugin.T($"Приглашение разослано: {hostPoints.Count} мест.",
                    $"Invitation sent: {hostPoints.Count} places.");
                Plugin.Message(Status);
            }
        }

        internal static void RefreshHost()
        {
            if (ZNet.instance != null && ZNet.instance.IsServer() && Plugin.Instance != null)
            {
                Plugin.Instance.StartCoroutine(Collect());
            }
        }

        private static void OnInvite(long sender, ZPackage package)
        {
            // Nothing is asked without a network, on the sender's own copy, or while no local
            // player exists.
            if (ZNet.instance == null || sender == ZNet.GetUID() || Player.m_localPlayer == null)
            {
                return;
            }
            if (!Plugin.Enabled.Value)
            {
                Plugin.Log("invitation to prepare the world ignored: the cache is off");
                return;
            }
            // A package of another version is ignored without a message.
            if (package.ReadInt() != 1)
            {
                return;
            }
            int megabytes = package.ReadInt();
            int number = package.ReadInt();
            // Each Vector3 takes 12 bytes, so a count above the remaining bytes divided by 12
            // means a short package: with 120 bytes left, at most 10 points are allowed.
            if (number < 0 || number > (package.Size() - package.GetPos()) / 12)
            {
                return;
            }
            List<Vector3> points = new List<Vector3>(number);
            for (int i = 0; i < number; i++)
            {
                points.Add(package.ReadVector3());
            }
            if (points.Count == 0)
            {
                return;
            }
            string text = Plugin.T(
                $"Хост предлагает заранее подготовить мир у баз и порталов: {points.Count} мест, до {megabytes} МБ на диске. Подготовка идёт в фоне и встаёт на паузу в бою. Подготовить?",
                $"The host suggests preparing the world at the bases and portals ahead: {points.Count} places, up to {megabytes} MB on the disk. It runs in the background and pauses in combat. Prepare?");
            // Casting before the shift keeps large values in long: 512 MB becomes 536870912 bytes.
            UnifiedPopup.Push(new YesNoPopup(Plugin.T("Подготовить мир", "Prepare the world"), text,
                () => { UnifiedPopup.Pop(); Prepare.Start(PrepareMode.Points, (long)megabytes << 20, points, false); },
                () => { UnifiedPopup.Pop(); }, false, false));
        }

        /// <summary>
        /// Registered after Game.Start so the routed RPC instance exists; registration is skipped
        /// when it is still null.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class RegisterPatch
        {
            private static void Postfix()
            {
                if (ZRoutedRpc.instance == null)
                {
                    return;
                }
                ZRoutedRpc.instance.Register<ZPackage>(InviteRpc, OnInvite);
                ZRoutedRpc.instance.Register<int>(RequestRpc, OnRequest);
                // The reply clears requestedAt, so Update will not also report a timeout.
                ZRoutedRpc.instance.Register<int>(SentRpc, (sender, count) =>
                {
                    Status = Plugin.T($"Приглашение разослано: {count} мест.", $"Invitation sent: {count} places.");
                    requestedAt = -1f;
                    Plugin.Message(Status);
                });
            }
        }
    }
}
