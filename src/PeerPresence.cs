/*
 * Shares the local mod list (Core first, then catalog addons) with the other players of the room
 * through a Photon player property, and shows each player's Core version in the lobby and a full
 * comparison in a settings view. TickCore runs every half second. On a room change it resets
 * per-room state, reads every player's property and schedules one retry per remote player. It
 * publishes about a second after entering and sends a targeted request to anyone still without
 * data 120 s after joining. A peer answers each sender once by republishing. A Harmony postfix on
 * MenuPlayerListed.Start adds a LobbyPeerBadge per lobby row, which TickCore keeps updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Welvavia.REPO.Core;

internal sealed class PeerMod { internal string Id=""; internal string Name=""; internal string Version=""; }
/// <summary>
/// The value of "nm.core.presence.v1": a line per mod, id, name and version separated by tabs.
/// </summary>
internal static class PeerProtocol
{
    /// <summary>
    /// One mod with id "a", name "B" and version "1.0" encodes as "a\tB\t1.0"; mods are joined by
    /// newlines.
    /// </summary>
    internal static string Encode(PeerMod[] mods) => string.Join("\n", mods.Select(m => m.Id + "\t" + m.Name + "\t" + m.Version));
    /// <summary>
    /// Null for an empty value or any line without exactly three fields and an id.
    /// </summary>
    internal static PeerMod[]? Decode(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        var lines = value!.Split('\n').Select(line => line.Split('\t')).ToArray();
        if (lines.Any(f => f.Length != 3 || string.IsNullOrWhiteSpace(f[0]))) return null;
        // Only the first 65 mods are kept, the same cap as Local, and fields are cleaned and cut
        // to 120, 60 and 30 characters.
        return lines.Take(65).Select(f => new PeerMod { Id = AddonDefinition.Clean(f[0], 120), Name = AddonDefinition.Clean(f[1], 60), Version = AddonDefinition.Clean(f[2], 30) }).ToArray();
    }
    /// <summary>
    /// A known latest version (the updater's catalog) wins over the local one.
    /// </summary>
    internal static bool Current(string version, string local, string? latest) => version == (latest ?? local);
}
/// <summary>
/// One request per join, due 120 s later and only while the actor's data is still missing.
/// </summary>
internal sealed class PeerRetry
{
    private readonly Dictionary<int,float> due=[];
    internal void Join(int actor,float now)=>due[actor]=now+120f;
    internal void Leave(int actor)=>due.Remove(actor);
    internal void Clear()=>due.Clear();
    /// <summary>
    /// Every actor whose time has come is removed even if already known, so each join yields at
    /// most one request; joining at 10 s makes it due at 130 s.
    /// </summary>
    internal int[] Due(float now,Func<int,bool> known)
    {
        var ready=due.Where(p=>p.Value<=now).Select(p=>p.Key).ToArray();
        foreach(var actor in ready)due.Remove(actor);
        return ready.Where(a=>!known(a)).ToArray();
    }
}
internal sealed class PeerPresence : IInRoomCallbacks, IOnEventCallback, IDisposable
{
    /// <summary>
    /// Event code of the request asking a peer to republish; its payload must equal PresenceKey.
    /// </summary>
    private const byte RetryCode=0xC1;
    private readonly CorePlugin plugin;
    private readonly Harmony harmony=new("welvavia.repo.core.presence");
    private readonly Dictionary<int,PeerMod[]> peers=[];
    /// <summary>
    /// Senders of requests already answered in this room.
    /// </summary>
    private readonly HashSet<int> replied=[];
    private readonly Dictionary<MenuPlayerListed,LobbyPeerBadge> badges=new();
    private readonly PeerRetry retry=new();
    /// <summary>
    /// Static so the static Harmony postfix can reach the live object.
    /// </summary>
    private static PeerPresence? current;
    /// <summary>
    /// publishAt delays the first publish by a second after a room change; sent turns true once
    /// SetCustomProperties accepts the value.
    /// </summary>
    private object? room; private float nextTick, publishAt; private Vector2 scroll;
    private bool registered, sent;
    private string fault="";
    /// <summary>
    /// local caches Local's list for the catalog revision in localRevision.
    /// </summary>
    private int localRevision=-1; private PeerMod[] local=[];

    internal PeerPresence(CorePlugin plugin)
    {
        this.plugin=plugin; current=this;
        try { harmony.Patch(AccessTools.Method(typeof(MenuPlayerListed),"Start"),postfix:new(typeof(PeerPresence),nameof(Listed))); }
        catch(Exception e){plugin.ReportError("Mitspieler-Lobbyanzeige",e);}
    }
    private static void Listed(MenuPlayerListed __instance)
    {
        // Adds one badge per row that has a name and a RectTransform; a row already holding a
        // badge is skipped.
        var self=current; if(self==null||!__instance.playerName||self.badges.ContainsKey(__instance))return;
        if(!__instance.GetComponent<RectTransform>())return; self.badges[__instance]=new LobbyPeerBadge(__instance);
    }

    internal void Tick()
    {
        if(fault.Length>0)return;
        // After the first exception fault stays set, stopping all ticks and OnEvent replies; Draw
        // shows the message.
        try{TickCore();}catch(Exception e){fault=e.Message;plugin.ReportError("Mitspieler",e);}
    }
    private void TickCore()
    {
        if (Time.unscaledTime < nextTick) return; nextTick = Time.unscaledTime + .5f;
        if (!registered) { PhotonNetwork.AddCallbackTarget(this); registered = true; }
        // Leaving a room also counts as a change, since CurrentRoom becomes null, and clears all
        // per-room state.
        if (room != PhotonNetwork.CurrentRoom) { room = PhotonNetwork.CurrentRoom; peers.Clear(); replied.Clear(); retry.Clear(); sent = false; publishAt = Time.unscaledTime + 1f;
            if (PhotonNetwork.InRoom) foreach (var other in PhotonNetwork.PlayerList) { Read(other); if (!other.IsLocal) retry.Join(other.ActorNumber, Time.unscaledTime); } }
        // Publish retries on each tick until SetCustomProperties returns true.
        if (PhotonNetwork.InRoom && !sent && Time.unscaledTime >= publishAt) Publish();
        if (PhotonNetwork.InRoom)
            foreach (var actor in retry.Due(Time.unscaledTime, a => peers.ContainsKey(a)))
                if (PhotonNetwork.RaiseEvent(RetryCode, PresenceKey, new() { TargetActors = new[] { actor }, CachingOption = EventCaching.DoNotCache },
                    SendOptions.SendReliable))
                    CoreTraffic.Record("Core-Nachfrage", 40);
        // Iterates a copy because dead entries are removed inside the loop.
        foreach (var item in badges.ToArray())
        {
            if (!item.Key || !item.Value.Alive) { item.Value.Dispose(); badges.Remove(item.Key); continue; }
            // Reads the row's playerAvatar by reflection; without an avatar, view or owner the
            // badge stays hidden.
            var avatar = CoreReflection.Field(typeof(MenuPlayerListed), "playerAvatar")?.GetValue(item.Key) as PlayerAvatar;
            var view = avatar ? avatar.GetComponent<PhotonView>() : null;
            var owner = view ? view.Owner : null;
            var visible = SemiFunc.RunIsLobbyMenu() && owner != null;
            item.Value.SetVisible(visible);
            if (!visible) continue;
            var mods = owner!.IsLocal ? Local() : peers.TryGetValue(owner.ActorNumber, out var foreign) ? foreign : null;
            var core = mods?.FirstOrDefault(m => m.Id==CoreApi.PluginGuid);
            // Local()'s first entry is always Core; the updater's latest version, when known,
            // overrides the local one as the reference.
            var current = core != null && PeerProtocol.Current(core.Version, Local().First().Version, Latest(CoreApi.PluginGuid));
            item.Value.SetLabel(core == null ? "NM: —" : (current ? "✓ " : "")+"Core "+core.Version,
                current ? new Color(.5f,.9f,.75f) : new Color(.8f,.8f,.8f));
        }
    }
    private PeerMod[] Local()
    {
        // Rebuilt only when the catalog's Revision changes; Core's own entry plus addons, capped
        // at 65.
        if(localRevision==plugin.Catalog.Revision)return local;
        localRevision=plugin.Catalog.Revision;
        return local=new PeerMod[]{new(){Id=CoreApi.PluginGuid,Name="NM Core",Version=CoreApi.Version}}
            .Concat(plugin.Catalog.Entries.Select(e=>new PeerMod{Id=e.Definition.Id,Name=e.Definition.Name,Version=e.Definition.Version})).Take(65).ToArray();
    }
    internal string? VersionOf(int actor,string id)
    {
        if(!PhotonNetwork.InRoom)return null;
        var mods=actor==PhotonNetwork.LocalPlayer.ActorNumber?Local():peers.TryGetValue(actor,out var foreign)?foreign:null;
        // Null when not in a room, when the actor hasn't published, or when the id isn't in its
        // list.
        return mods?.FirstOrDefault(m=>m.Id==id)?.Version;
    }
    private string? Latest(string id)
    {
        var updater=plugin.Catalog.Find("welvavia.repo.updater");
        // Asks the updater addon's "nm.updater.latest.v1" provider; null when the updater is
        // absent, lacks it, or it throws.
        if(updater==null || !updater.Providers.TryGetValue("nm.updater.latest.v1",out var provider))return null;
        try{return provider(id);}catch{return null;}
    }
    private void Publish()
    {
        if (!PhotonNetwork.InRoom) return;
        var value = PeerProtocol.Encode(Local());
        sent = PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [PresenceKey] = value });
        // Reading back the own player also stores the local list in peers; traffic counts two
        // bytes per character plus 40, so 100 characters count as 240.
        Read(PhotonNetwork.LocalPlayer); CoreTraffic.Record("Core-Anmeldung", value.Length * 2 + 40);
    }
    private void Read(Player player)
    {
        var mods = PeerProtocol.Decode(player.CustomProperties[PresenceKey] as string);
        // A missing or malformed value removes the player, so it shows as having no Core.
        if (mods == null) { peers.Remove(player.ActorNumber); return; }
        peers[player.ActorNumber] = mods;
    }
    internal void Draw(AddonUi ui)
    {
        GUILayout.Label(CoreText.Get("peer.title"), ui.Heading);
        if(fault.Length>0)GUILayout.Label(CoreText.Format("peer.error",fault), ui.Danger);
        GUILayout.Label(CoreText.Get("peer.help"), ui.Small);
        // The finally below ends the scroll view even on the early no-room return, keeping IMGUI's
        // Begin and End calls paired.
        scroll = GUILayout.BeginScrollView(scroll);
        try
        {
            if (!PhotonNetwork.InRoom) { GUILayout.Label(CoreText.Get("peer.noroom"), ui.Muted); return; }
            var mine = Local().ToDictionary(m => m.Id);
            foreach (var player in PhotonNetwork.PlayerList.OrderBy(p => p.ActorNumber))
            {
                GUILayout.BeginVertical(ui.Panel);
                GUILayout.Label(AddonDefinition.Clean(player.NickName, 80) + (player.IsLocal ? CoreText.Get("peer.you") : ""), ui.Heading);
                var set = player.IsLocal ? mine.Values.ToArray() : peers.TryGetValue(player.ActorNumber, out var foreign) ? foreign : null;
                if (set == null) GUILayout.Label(CoreText.Get("peer.nocore"), ui.Muted);
                else foreach (var other in set)
                    {
                        var local = mine.TryGetValue(other.Id, out var own) ? own.Version : CoreText.Get("peer.notinstalled");
                        var latest = Latest(other.Id);
                        var current = PeerProtocol.Current(other.Version, local, latest);
                        var text = (current ? "✓ " : "") + other.Name + ": " + other.Version;
                        // When not current, the line adds the local and latest versions, or an
                        // unconfirmed marker when the updater knows none.
                        if (!current) text += CoreText.Format("peer.versions", local, latest ?? CoreText.Get("peer.unconfirmed"));
                        GUILayout.Label(text, current ? ui.Good : ui.Body);
                    }
                GUILayout.EndVertical();
            }
        } finally { GUILayout.EndScrollView(); }
    }

    public void OnPlayerEnteredRoom(Player p) { Read(p); if (!p.IsLocal) retry.Join(p.ActorNumber, Time.unscaledTime); }
    public void OnPlayerLeftRoom(Player p) { peers.Remove(p.ActorNumber); retry.Leave(p.ActorNumber); replied.Remove(p.ActorNumber); }
    /// <summary>
    /// Only a change to the presence key triggers a re-read.
    /// </summary>
    public void OnPlayerPropertiesUpdate(Player p, Hashtable changed) { if (changed.ContainsKey(PresenceKey)) Read(p); }
    public void OnRoomPropertiesUpdate(Hashtable changed) { }
    public void OnMasterClientSwitched(Player p) { }

    private const string PresenceKey="nm.core.presence.v1";
    public void OnEvent(EventData e)
    {
        // Answers only a matching request for the room last seen by TickCore, from another player
        // still in it; replied.Add succeeds once per sender, so each is answered once per room.
        if(fault.Length>0 || e.Code!=RetryCode || !PresenceKey.Equals(e.CustomData) || !PhotonNetwork.InRoom || room!=PhotonNetwork.CurrentRoom ||
            e.Sender==PhotonNetwork.LocalPlayer.ActorNumber || !PhotonNetwork.CurrentRoom.Players.ContainsKey(e.Sender) || !replied.Add(e.Sender)) return;
        Publish();
    }

    public void Dispose()
    {
        harmony.UnpatchSelf();
        if(registered)PhotonNetwork.RemoveCallbackTarget(this);
        foreach(var badge in badges.Values)badge.Dispose();badges.Clear();
        // Setting the key to null removes the presence property from the room.
        if(PhotonNetwork.InRoom)PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable{[PresenceKey]=null});
        if(current==this)current=null;
    }
}
