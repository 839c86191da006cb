/*
 * Checks the core's networking over the stubbed Photon cloud: rooms are hosted and joined through
 * Cloud, property writes are counted by an IInRoomCallbacks listener, and sent events are read
 * from Cloud.Sent. Covered are the tags on a hosted lobby name, the presence property each player
 * publishes with its mods, requests for missing presence, and combat events delivered to a
 * subscribed add-on, including bounties sent only to eligible peers.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Stubs;
using TMPro;
using UnityEngine;
using Xunit;

namespace Welvavia.REPO.Core.Tests;

public class NetworkTests : PluginTest
{
    /// <summary>
    /// Player property key under which the core publishes its mod list.
    /// </summary>
    const string Presence = "nm.core.presence.v1";

    /// <summary>Counts the property changes the cloud passes on, by key.</summary>
    sealed class Updates : IInRoomCallbacks
    {
        public readonly List<string> Keys = new();
        public int Count(string key) => Keys.Count(k => k == key);
        /// <summary>
        /// Local player keys get a "local " prefix and room keys a "room " prefix, so tests can
        /// count those writes apart.
        /// </summary>
        public void OnPlayerPropertiesUpdate(Player player, Hashtable changed) => Keys.AddRange(changed.Keys.Select(k => (player.IsLocal ? "local " : "") + k));
        public void OnRoomPropertiesUpdate(Hashtable changed) => Keys.AddRange(changed.Keys.Select(k => "room " + k));
        public void OnPlayerEnteredRoom(Player player) { }
        public void OnPlayerLeftRoom(Player player) { }
    }

    /// <summary>
    /// Registers a listener with PhotonNetwork so that later property writes are counted.
    /// </summary>
    Updates Watch() { var updates = new Updates(); PhotonNetwork.AddCallbackTarget(updates); return updates; }

    [Fact]
    public void HostedLobbyNameGetsAndLosesTheTags()
    {
        Load(); var updates = Watch();
        var room = Cloud.Host("My Lobby");
        // After the update delay the hosted name gains [NM]. Enabling the own-text option adds
        // [GER], and each change is written as one room property update.
        Engine.Run(2.5f);
        Assert.Equal("[NM] My Lobby", room.CustomProperties["server_name"]);
        Plugin.Config.Bind("Lobby", "EigenerTextAktiv", false).Value = true;
        Engine.Run(4);
        Assert.Equal("[NM] [GER] My Lobby", room.CustomProperties["server_name"]);
        Assert.Equal(2, updates.Count("room server_name"));

        Spawn<DataDirector>().networkServerName = "My Lobby";
        // Reconnecting through NetworkConnect keeps the tagged name rather than the plain one held
        // by DataDirector.
        Spawn<NetworkConnect>().OnConnectedToMaster();
        Assert.Equal("[NM] [GER] My Lobby", PhotonNetwork.CurrentRoom.CustomProperties["server_name"]);

        // With custom prefixes off, a new room keeps its own [EU] tag, loses [NM] and gets no
        // [GER].
        Plugin.Config.Bind("Lobby", "BenutzerdefiniertePraefixe", true).Value = false;
        room = Cloud.Host("[EU] [NM] My Lobby");
        Engine.Run(4);
        Assert.Equal("[EU] My Lobby", room.CustomProperties["server_name"]);
        Assert.Equal(3, updates.Count("room server_name"));
    }

    [Fact]
    public void PlayersSeeEachOthersVersionsAndAskOnceForMissingData()
    {
        var run = Spawn<RunManager>(); run.levelCurrent = run.levelLobbyMenu = new Level();
        Load(); Addon("a.b", "Alpha"); var updates = Watch();
        Cloud.Host("Lobby");
        // Presence is not yet published at 0.9 s and is present one second later.
        Engine.Run(.9f);
        Assert.Null(PhotonNetwork.LocalPlayer.CustomProperties[Presence]);
        Engine.Run(1);
        // Each mod is one line of id, name and version separated by tabs, with the core first.
        Assert.Equal("welvavia.repo.core\tNM Core\t2.10.1\na.b\tAlpha\t1.0", PhotonNetwork.LocalPlayer.CustomProperties[Presence]);

        // Known publishes presence with an older Alpha, while Silent publishes none.
        var known = new Player(2, "Known"); known.CustomProperties[Presence] = "welvavia.repo.core\tNM Core\t2.10.1\na.b\tAlpha\t0.9";
        var silent = new Player(3, "Silent");
        Cloud.Join(known); Cloud.Join(silent);
        Press(KeyCode.F7); Click("Players"); Engine.Frame();
        // Both the local player and Known pass the core check. Alpha compares the peer's 0.9 with
        // the local 1.0.
        Assert.Equal(2, Engine.Drawn.Count(text => text == "✓ NM Core: 2.10.1"));
        Assert.True(Shows("Alpha: 0.9 · installed locally: 1.0 · server catalog: not confirmed"));
        Assert.Equal("0.9", CoreApi.GetPeerVersion(2, "a.b"));

        // Builds a game player-list row owned by the given player, for the core to attach its
        // status badge.
        void Row(Player owner)
        {
            var avatar = Spawn<PlayerAvatar>(); avatar.gameObject.AddComponent<PhotonView>().Owner = owner;
            var row = Spawn<MenuPlayerListed>(); row.playerName = Spawn<TextMeshProUGUI>(); row.playerAvatar = avatar;
        }
        Row(known); Row(silent);
        Engine.Run(1);
        var badges = Object.FindObjectsOfType<TextMeshProUGUI>(false).Where(t => t.name == "NM Core Status").Select(t => t.text);
        // Known's badge shows its core version, and Silent's shows a dash for no data.
        Assert.Equal(new[] { "✓ Core 2.10.1", "NM: —" }, badges);

        int[] Requests() => Cloud.Sent.Where(s => s.Code == 0xC1).SelectMany(s => s.Targets).ToArray();
        // No request is sent within the first 118 s. By 120 s exactly one has gone out, only to
        // Silent, actor 3.
        Engine.Run(118);
        Assert.Empty(Requests());
        Engine.Run(2);
        Assert.Equal(new[] { 3 }, Requests());

        var published = updates.Count("local " + Presence);
        // Three incoming requests, one from actor 9, who never joined, and two from Known, lead to
        // a single republish of the local presence.
        Cloud.Receive(9, 0xC1, Presence);
        Cloud.Receive(2, 0xC1, Presence); Cloud.Receive(2, 0xC1, Presence);
        Assert.Equal(published + 1, updates.Count("local " + Presence));
    }

    [Fact]
    public void SubscribersGetDeathsJoinsLeavesAndBounties()
    {
        Load();
        var bounty = Addon("welvavia.repo.bounty", "Bounty"); var other = Addon("x.other", "Other");
        var events = new List<CombatEvent>();
        // Only the subscribed add-on's callback receives events, in the order asserted at the end.
        CombatEvents.Subscribe(bounty, e => events.Add(e));
        Spawn<EnemyDirector>();
        // ViewID 7 becomes part of the event id Main:7:l1.
        var parent = Spawn<EnemyParent>(); parent.enemyName = "Ghost"; parent.gameObject.AddComponent<PhotonView>().ViewID = 7;
        parent.Enemy = Spawn<Enemy>(); parent.Enemy.Health = Spawn<EnemyHealth>(); parent.Enemy.Health.transform.SetParent(parent.transform);
        EnemyDirector.instance.enemiesSpawned.Add(parent);
        Engine.Run(1);
        var health = parent.Enemy.Health;
        // A second death before a respawn is ignored. After OnSpawn the next death gets the new
        // life suffix l2.
        health.DeathImpulseRPC(default); health.DeathImpulseRPC(default);
        health.OnSpawn(); health.DeathImpulseRPC(default);
        // A player death is identified by the avatar's instance id.
        var avatar = Spawn<PlayerAvatar>(); avatar.playerName = "Bob"; avatar.PlayerDeathRPC(0);

        Cloud.Host("Lobby"); Engine.Frame();
        // Peer's 32-character value gets it into the bounty send below, while Bare's short value
        // keeps it out; both joins are still reported.
        var peer = new Player(2, "Peer"); peer.CustomProperties["nm.combat.v1"] = new string('a', 32);
        var bare = new Player(3, "Bare"); bare.CustomProperties["nm.combat.v1"] = "short";
        Cloud.Join(peer); Cloud.Join(bare);
        var death = events[0];
        // A bounty from an add-on other than the bounty one produces nothing. The accepted one
        // sends a single 194 event to Peer carrying the key, Peer's token, "Main", the death id,
        // the enemy name and the amount.
        CombatEvents.PublishBounty(other, death, 50);
        CombatEvents.PublishBounty(bounty, death, 50);
        Cloud.Leave(bare);
        var sent = Assert.Single(Cloud.Sent, s => s.Code == 194);
        Assert.Equal(new[] { 2 }, sent.Targets);
        Assert.Equal(new object[] { "nm.combat.reward.v1", new string('a', 32), "Main", "Main:7:l1", "Ghost", 50 }, (object[])sent.Data);

        // As a client, a reward from the host counts only when addressed to the local token, and a
        // repeated id is taken once.
        Cloud.JoinAsClient(new Player(5, "Host")); Engine.Frame();
        var token = PhotonNetwork.LocalPlayer.CustomProperties["nm.combat.v1"] as string;
        object[] Reward(string id, string to) => new object[] { "nm.combat.reward.v1", to, "Main", id, "Ghost", 70 };
        Cloud.Receive(5, 194, Reward("Main:9:l1", token));
        Cloud.Receive(5, 194, Reward("Main:9:l1", token));
        Cloud.Receive(5, 194, Reward("Main:9:l2", new string('b', 32)));
        Spawn<GameManager>().gameMode = 1; health.OnSpawn();
        // A death carried by a message from the master client is identified by the message
        // timestamp, t56789, instead of a life counter.
        health.DeathImpulseRPC(new PhotonMessageInfo(PhotonNetwork.MasterClient, 56789));

        Assert.Equal(new[] { "EnemyDeath Main:7:l1 Ghost 0", "EnemyDeath Main:7:l2 Ghost 0", $"PlayerDeath player:{avatar.GetInstanceID()} Bob 0",
            "Joined actor:2 Peer 0", "Joined actor:3 Bare 0", "Bounty Main:7:l1 Ghost 50", "Left actor:3 Bare 0", "Bounty Main:9:l1 Ghost 70", "EnemyDeath Main:7:t56789 Ghost 0" },
            events.Select(e => $"{e.Kind} {e.Id} {e.Name} {e.Reward}"));
    }
}
