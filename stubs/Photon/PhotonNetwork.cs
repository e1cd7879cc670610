// Stand-in for Photon.Pun: the network facade, with one local client in a room.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    // The game's global Player would otherwise win over the imported one.
    using Player = Photon.Realtime.Player;

    public static class PhotonNetwork
    {
        static readonly List<object> CallbackTargets = new List<object>();

        // Engine.Reset also resets the room, so each test starts in a fresh one.
        static PhotonNetwork()
        {
            ResetRoom();
            Engine.AfterReset += () =>
            {
                ResetRoom();
                PhotonView.ResetViews();
            };
        }

        public static bool OfflineMode { get; set; }
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => LocalPlayer.IsMasterClient;
        public static double Time => UnityEngine.Time.timeAsDouble;
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        public static Player[] PlayerList => CurrentRoom == null
            ? Array.Empty<Player>()
            : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();

        // Delivers to this client's EventReceived when the receivers include it, and records every
        // event in SentEvents.
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom && !OfflineMode) return false;
            var options = raiseEventOptions ?? new RaiseEventOptions();
            SentEvents.Add(new SentEvent(eventCode, eventContent, options, sendOptions));
            bool local = options.TargetActors != null
                ? options.TargetActors.Contains(LocalPlayer.ActorNumber)
                : options.Receivers == ReceiverGroup.All
                  || (options.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
            if (local) DeliverEvent(eventCode, eventContent, LocalPlayer.ActorNumber);
            return true;
        }

        // A game addition: spawns the named item (as ItemDatabase knows it) at the pose, active.
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation, bool networked = false)
        {
            if (!ItemDatabase.TryGetItem(prefabName, out Item item) || item == null) return null;
            GameObject copy = UnityEngine.Object.Instantiate(item.gameObject, position, rotation);
            copy.SetActive(true);
            return copy;
        }

        internal static void RaisePlayerPropertiesUpdate(Player player, Hashtable changed)
        {
            foreach (var target in CallbackTargets.OfType<IInRoomCallbacks>().ToArray())
                target.OnPlayerPropertiesUpdate(player, changed);
        }

        internal static void RaiseRoomPropertiesUpdate(Hashtable changed)
        {
            foreach (var target in CallbackTargets.OfType<IInRoomCallbacks>().ToArray())
                target.OnRoomPropertiesUpdate(changed);
        }

        // ---- Stand-in only ----

        public sealed class SentEvent
        {
            internal SentEvent(byte code, object content, RaiseEventOptions options, SendOptions sendOptions)
            {
                Code = code;
                Content = content;
                Options = options;
                SendOptions = sendOptions;
            }

            public byte Code { get; }
            public object Content { get; }
            public RaiseEventOptions Options { get; }
            public SendOptions SendOptions { get; }
        }

        // Every event raised, with its options, in order.
        public static List<SentEvent> SentEvents { get; } = new List<SentEvent>();

        // A fresh room holding only the local player (actor 1); or no room at all. Clears the
        // records of sent events and RPCs; views, event listeners and callback targets stay.
        public static void ResetRoom(bool inRoom = true, bool isMaster = true)
        {
            OfflineMode = false;
            LocalPlayer = new Player(1, true);
            CurrentRoom = null;
            if (inRoom)
            {
                CurrentRoom = new Room("StandInRoom") { MasterClientId = isMaster ? 1 : 0 };
                CurrentRoom.Players[1] = LocalPlayer;
            }
            SentEvents.Clear();
            PhotonView.SentRpcs.Clear();
        }

        public static Player AddRemotePlayer(int actor, bool master = false)
        {
            if (CurrentRoom == null) throw new InvalidOperationException("Not in a room.");
            if (actor == LocalPlayer.ActorNumber) throw new ArgumentException("That is the local actor.", nameof(actor));
            var player = new Player(actor, false);
            CurrentRoom.Players[actor] = player;
            if (master) CurrentRoom.MasterClientId = actor;
            return player;
        }

        // As if the event arrived from that actor.
        public static void DeliverEvent(byte code, object content, int senderActor)
            => NetworkingClient.Deliver(new EventData { Code = code, CustomData = content, Sender = senderActor });
    }
}
