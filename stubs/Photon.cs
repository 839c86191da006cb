// Stand-in for Photon PUN and its cloud (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon):
// one process is one client. Stubs.Cloud is the cloud's side: it puts this client into a room as
// host or as a client, lets remote players join, leave and send events, lists lobby rooms and
// keeps what this client sent.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Stubs;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>A missing key reads as null; a null value in a property change removes the key.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key] { get => TryGetValue(key, out var value) ? value : null; set => base[key] = value; }
    }
    public struct SendOptions { public bool Reliability; public static readonly SendOptions SendReliable = new SendOptions { Reliability = true }; }
    public sealed class EventData { public byte Code; public object CustomData; public int Sender; }
}
namespace Photon.Realtime
{
    public enum EventCaching : byte { DoNotCache = 0 }
    public sealed class RaiseEventOptions { public int[] TargetActors; public EventCaching CachingOption; }
    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
    }
    public interface IOnEventCallback { void OnEvent(EventData photonEvent); }
    public interface ILobbyCallbacks { void OnRoomListUpdate(List<RoomInfo> roomList); }
    public sealed class Player
    {
        public int ActorNumber { get; } public string NickName { get; set; } public bool IsLocal { get; }
        public bool IsMasterClient => PhotonNetwork.MasterClient == this;
        public Hashtable CustomProperties { get; } = new Hashtable();
        public Player(int actorNumber, string nickName, bool isLocal = false) { ActorNumber = actorNumber; NickName = nickName; IsLocal = isLocal; }
        /// <summary>
        /// Applies the change and calls the callbacks at once, as Room.SetCustomProperties does
        /// here.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            Cloud.Merge(CustomProperties, propertiesToSet);
            Cloud.Each<IInRoomCallbacks>(t => t.OnPlayerPropertiesUpdate(this, propertiesToSet));
            return true;
        }
    }
    public class RoomInfo
    {
        public string Name { get; } public Hashtable CustomProperties { get; } = new Hashtable(); public bool RemovedFromList { get; }
        public RoomInfo(string name, Hashtable customProperties, bool removedFromList = false)
        { Name = name; if (customProperties != null) Cloud.Merge(CustomProperties, customProperties); RemovedFromList = removedFromList; }
    }
    public sealed class Room : RoomInfo
    {
        public bool IsVisible { get; set; } = true;
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public string[] PropertiesListedInLobby { get; private set; } = new string[0];
        public Room(string name, Hashtable customProperties) : base(name, customProperties) { }
        /// <summary>
        /// Merges the change and calls OnRoomPropertiesUpdate immediately; outside offline mode PUN
        /// sends the change to the server and both happen only when the server's answer arrives.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            Cloud.Merge(CustomProperties, propertiesToSet);
            Cloud.Each<IInRoomCallbacks>(t => t.OnRoomPropertiesUpdate(propertiesToSet));
            return true;
        }
        /// <summary>
        /// Sets the array locally only; PUN sends it to the server, which is what makes these keys
        /// appear in other clients' room lists.
        /// </summary>
        public bool SetPropertiesListedInLobby(string[] lobbyProps) { PropertiesListedInLobby = lobbyProps.ToArray(); return true; }
    }
}
namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        internal static readonly List<object> targets = new List<object>();
        public static Room CurrentRoom { get; internal set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player LocalPlayer { get; internal set; } = new Player(1, "Local", true);
        public static Player MasterClient { get; internal set; }
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        /// <summary>
        /// Players come in dictionary order here, while PUN's PlayerList is sorted by ActorNumber.
        /// </summary>
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.Values.ToArray() : new Player[0];
        /// <summary>
        /// Takes effect at once; PUN queues additions and removals of callback targets and applies
        /// them before it next dispatches callbacks.
        /// </summary>
        public static void AddCallbackTarget(object target) { if (!targets.Contains(target)) targets.Add(target); }
        public static void RemoveCallbackTarget(object target) => targets.Remove(target);
        /// <summary>Kept in Stubs.Cloud.Sent; only possible in a room.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            // Only records the event: the send options and caching option are not used, and
            // nothing is delivered to anyone.
            if (!InRoom) return false;
            Cloud.Sent.Add((eventCode, eventContent, raiseEventOptions?.TargetActors));
            return true;
        }
    }
    public class PhotonView : MonoBehaviour { public int ViewID; public Player Owner; }
    public struct PhotonMessageInfo
    {
        public Player Sender { get; } public int SentServerTimestamp { get; }
        public PhotonMessageInfo(Player player, int timestamp) { Sender = player; SentServerTimestamp = timestamp; }
    }
}
namespace Stubs
{
    /// <summary>The cloud's side of this one client.</summary>
    public static class Cloud
    {
        /// <summary>Every event this client raised: code, content and target actors.</summary>
        public static List<(byte Code, object Data, int[] Targets)> Sent { get; } = new List<(byte, object, int[])>();
        internal static void Merge(Hashtable into, Hashtable changes)
        {
            foreach (var pair in changes) if (pair.Value == null) into.Remove(pair.Key); else into[pair.Key] = pair.Value;
        }
        internal static void Each<T>(Action<T> call) { foreach (var target in PhotonNetwork.targets.OfType<T>().ToArray()) call(target); }
        /// <summary>Enters a new room as its master client, with the given server_name.</summary>
        public static Room Host(string serverName, bool visible = true)
        {
            Enter(PhotonNetwork.LocalPlayer, new Room(Guid.NewGuid().ToString("N"), new Hashtable { ["server_name"] = serverName }) { IsVisible = visible });
            return PhotonNetwork.CurrentRoom;
        }
        /// <summary>Enters a room whose master client is the given remote player.</summary>
        public static Room JoinAsClient(Player master, Hashtable roomProperties = null)
        {
            Enter(master, new Room(Guid.NewGuid().ToString("N"), roomProperties));
            PhotonNetwork.CurrentRoom.Players[master.ActorNumber] = master;
            return PhotonNetwork.CurrentRoom;
        }
        static void Enter(Player master, Room room)
        {
            PhotonNetwork.LocalPlayer = new Player(master.IsLocal ? 1 : master.ActorNumber + 1, PhotonNetwork.LocalPlayer.NickName, true);
            room.Players[PhotonNetwork.LocalPlayer.ActorNumber] = PhotonNetwork.LocalPlayer;
            PhotonNetwork.MasterClient = master.IsLocal ? PhotonNetwork.LocalPlayer : master;
            PhotonNetwork.CurrentRoom = room;
        }
        public static void Join(Player remote)
        {
            PhotonNetwork.CurrentRoom.Players[remote.ActorNumber] = remote;
            Each<IInRoomCallbacks>(t => t.OnPlayerEnteredRoom(remote));
        }
        public static void Leave(Player remote)
        {
            PhotonNetwork.CurrentRoom.Players.Remove(remote.ActorNumber);
            Each<IInRoomCallbacks>(t => t.OnPlayerLeftRoom(remote));
        }
        /// <summary>Delivers an event from a remote actor to the event callback targets.</summary>
        public static void Receive(int sender, byte code, object data) =>
            Each<IOnEventCallback>(t => t.OnEvent(new EventData { Code = code, CustomData = data, Sender = sender }));
        public static void ListRooms(params RoomInfo[] rooms) => Each<ILobbyCallbacks>(t => t.OnRoomListUpdate(rooms.ToList()));
        public static void Reset()
        {
            PhotonNetwork.targets.Clear(); Sent.Clear(); PhotonNetwork.CurrentRoom = null; PhotonNetwork.MasterClient = null;
            PhotonNetwork.LocalPlayer = new Player(1, "Local", true);
        }
    }
}
