/*
 * Publishes a version-valued room property while this client is master of a visible room, and
 * prefixes a turquoise mark on server-list rows whose rooms carry it. Photon's room-list callback
 * fills the set of such room names. Tick runs at most once a second; it keeps the property in line
 * with the setting, then matches rows against the set through their private roomName field.
 * Dispose unregisters the callbacks and clears the property if the marked room is still the
 * current one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Welvavia.REPO.Core;

/// <summary>
/// Marks the host's public room with a lobby-listed property and shows a turquoise [NM] on the
/// server list rows of rooms that carry it. The room's name is not touched.
/// </summary>
internal sealed class ServerListPresence : ILobbyCallbacks, IDisposable
{
    /// <summary>
    /// Mark is prepended verbatim, so the StartsWith check in Tick relies on this exact string,
    /// trailing space included.
    /// </summary>
    private const string Key = "nm.core.server.v1", Mark = "<color=#66F2D9>[NM]</color> ";
    private readonly ConfigEntry<bool> active;
    private readonly HashSet<string> listed = [];
    private object? marked; private float next;

    internal ServerListPresence(CorePlugin plugin)
    {
        active = plugin.Config.Bind("Lobby", "ServerlisteMarkierung", true, CoreText.Help("config.serverlist"));
        PhotonNetwork.AddCallbackTarget(this);
    }

    internal void Tick()
    {
        // Unscaled time keeps the one-second cadence when time is scaled or paused: a call at 3.4
        // s runs and sets next to 4.4 s.
        if (Time.unscaledTime < next) return; next = Time.unscaledTime + 1f;
        var room = PhotonNetwork.CurrentRoom;
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && room != null && room.IsVisible)
        {
            // The key is checked first so the null write is not resent every second while the
            // setting is off.
            if (!active.Value) { if (room.CustomProperties[Key] != null) room.SetCustomProperties(new Hashtable { [Key] = null }); }
            else
            {
                if (!Equals(room.CustomProperties[Key], CoreApi.Version)) room.SetCustomProperties(new Hashtable { [Key] = CoreApi.Version });
                // Only keys named here appear in lobby room lists, and appending keeps the keys
                // that are already listed.
                if (!room.PropertiesListedInLobby.Contains(Key)) room.SetPropertiesListedInLobby(room.PropertiesListedInLobby.Append(Key).ToArray());
                marked = room;
            }
        }
        if (listed.Count == 0) return;
        foreach (var row in Object.FindObjectsOfType<MenuElementServer>(false))
            if (CoreReflection.Field(typeof(MenuElementServer), "roomName")?.GetValue(row) is string name && listed.Contains(name) &&
                row.textName && !row.textName.text.StartsWith(Mark)) row.textName.text = Mark + row.textName.text;
    }

    public void OnRoomListUpdate(List<RoomInfo> rooms)
    {
        // Room-list updates can carry only the changed rooms, so a name drops out when its room
        // left the list or no longer has the key.
        foreach (var info in rooms)
            if (!info.RemovedFromList && info.CustomProperties[Key] != null) listed.Add(info.Name); else listed.Remove(info.Name);
    }

    public void Dispose()
    {
        PhotonNetwork.RemoveCallbackTarget(this);
        if (PhotonNetwork.InRoom && marked == PhotonNetwork.CurrentRoom) PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [Key] = null });
    }
}
