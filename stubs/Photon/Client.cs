// Stand-in for ExitGames.Client.Photon and Photon.Realtime: the property table, events, players
// and the one room in memory that this machine is in.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace ExitGames.Client.Photon
{
    /// <summary>The property table: a missing key answers null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => key != null && TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }
    }

    public class EventData
    {
        public byte Code;
        public object CustomData;
        /// <summary>The actor number of the player who raised the event.</summary>
        public int Sender;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class Player
    {
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public string UserId { get; }
        public bool IsLocal { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool IsMasterClient => Photon.Pun.PhotonNetwork.CurrentRoom?.MasterClientId == ActorNumber;

        internal Player(int actorNumber, string nickName, bool isLocal)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            IsLocal = isLocal;
            // Each Player object gets a fresh random id in this stub, whereas Photon gets a
            // player's UserId from the server.
            UserId = Guid.NewGuid().ToString("N");
        }

        /// <summary>Merges the given properties into this player's (a null value removes the key);
        /// with expected properties, only when those still hold.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, object webFlags = null) =>
            Room.Merge(CustomProperties, propertiesToSet, expectedProperties);

        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public class Room
    {
        public string Name { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
        public int MasterClientId { get; internal set; }
        internal int LastActorNumber;

        internal Room(string name, Player local)
        {
            Name = name;
            Join(local);
            MasterClientId = local.ActorNumber;
        }

        internal void Join(Player p)
        {
            p.ActorNumber = ++LastActorNumber;
            Players[p.ActorNumber] = p;
        }

        public Player GetPlayer(int actorNumber) => Players.TryGetValue(actorNumber, out var p) ? p : null;

        /// <summary>
        /// In this stub webFlags is ignored and no properties-update callback follows the merge,
        /// unlike Photon, which reports room property changes through OnRoomPropertiesUpdate.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, object webFlags = null) =>
            Merge(CustomProperties, propertiesToSet, expectedProperties);

        internal static bool Merge(Hashtable into, Hashtable set, Hashtable expected)
        {
            if (set == null) return false;
            if (expected != null && expected.Any(kv => !Equals(into[kv.Key], kv.Value))) return false;
            foreach (var kv in set)
                if (kv.Value == null) into.Remove(kv.Key);
                else into[kv.Key] = kv.Value;
            return true;
        }
    }

    /// <summary>The client of this machine: its player, its room and the events it receives.</summary>
    public class LoadBalancingClient
    {
        public Player LocalPlayer { get; } = new Player(1, "", true);
        public Room CurrentRoom { get; internal set; }
        public event Action<EventData> EventReceived;

        internal void Receive(EventData e) => EventReceived?.Invoke(e);
    }
}
