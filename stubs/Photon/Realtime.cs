// Stand-in for Photon.Realtime: players, the room, event options and the client's event feed.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public class Player
    {
        // Stand-in: players are made by PhotonNetwork.ResetRoom and AddRemotePlayer.
        internal Player(int actorNumber, bool isLocal)
        {
            ActorNumber = actorNumber;
            IsLocal = isLocal;
            NickName = "Player" + actorNumber;
        }

        public int ActorNumber { get; }
        public bool IsLocal { get; }
        public string NickName { get; set; }
        public bool IsMasterClient => (IsLocal && PhotonNetwork.OfflineMode)
            || (PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.MasterClientId == ActorNumber);
        public Hashtable CustomProperties { get; } = new Hashtable();

        // Merges the given properties (a null value deletes the key), then tells the callback targets.
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            // expectedProperties is ignored in this stub. In Photon, it makes the server apply the
            // change only when the current values match.
            if (propertiesToSet == null) return false;
            Room.Merge(CustomProperties, propertiesToSet);
            PhotonNetwork.RaisePlayerPropertiesUpdate(this, propertiesToSet);
            return true;
        }

        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public class Room
    {
        internal Room(string name) => Name = name;

        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; internal set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        public Player GetPlayer(int id) => Players.TryGetValue(id, out var player) ? player : null;

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            if (propertiesToSet == null) return false;
            Merge(CustomProperties, propertiesToSet);
            PhotonNetwork.RaiseRoomPropertiesUpdate(propertiesToSet);
            return true;
        }

        internal static void Merge(Hashtable into, Hashtable changes)
        {
            foreach (var change in changes.ToList())
            {
                if (change.Value == null) into.Remove(change.Key);
                else into[change.Key] = change.Value;
            }
        }
    }

    public enum ReceiverGroup
    {
        Others = 0,
        All = 1,
        MasterClient = 2,
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
        public int[] TargetActors { get; set; }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        internal void Deliver(EventData data) => EventReceived?.Invoke(data);
    }

    // Property updates reach the objects given to PhotonNetwork.AddCallbackTarget.
    public interface IInRoomCallbacks
    {
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
    }
}
