/*
 * Turns enemy deaths, player deaths, room joins and leaves, and host-paid bounties into
 * CombatEvent notifications for subscribed addons. Subscribe adds listeners, and Tick prunes those
 * whose owner is disposed. Tick also creates a CombatRuntime only while someone listens, and
 * disposes it when nobody does. The runtime hooks the game's death methods with Harmony, attaches
 * to each enemy's onDeath event and rescans spawned enemies, giving each death an ID per enemy
 * life. On the host, PublishBounty emits locally and sends targeted Photon events to peers that
 * published a session token; those peers validate and deduplicate each bounty before emitting it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;

namespace Welvavia.REPO.Core
{
    /// <summary>Shared combat lifecycle events for addons.</summary>
    public static class CombatEvents
    {
        /// <summary>
        /// Shared by Subscribe, Tick, Emit and each Listener's Dispose; Emit iterates a copy, so
        /// handlers may change it while an event is being delivered.
        /// </summary>
        private static readonly List<Listener> listeners = new List<Listener>();
        /// <summary>
        /// Exists only while at least one listener remains and no fault has latched; Tick creates
        /// and disposes it.
        /// </summary>
        private static CombatRuntime runtime;
        /// <summary>
        /// Set by the first runtime exception in Tick and cleared only by Reset, so combat tracking
        /// stays off until then.
        /// </summary>
        private static bool faulted;

        /// <summary>
        /// NoInlining keeps Assembly.GetCallingAssembly returning the addon's assembly, which both
        /// the handle validation and the handler check depend on.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IDisposable Subscribe(AddonHandle owner, Action<CombatEvent> handler)
        {
            CoreServices.Validate(owner, Assembly.GetCallingAssembly());
            // The handler's declaring type must live in the calling assembly, so a lambda written
            // inside the addon passes and a delegate from elsewhere is rejected.
            if (handler == null || handler.Method.DeclaringType?.Assembly != Assembly.GetCallingAssembly())
            {
                throw new ArgumentException(CoreText.Get("api.handler"));
            }
            Listener listener = new Listener { Owner = owner, Handler = handler };
            listeners.Add(listener);
            // The Listener is the subscription token; disposing it removes it, and Tick also drops
            // it once its owner handle is disposed.
            return listener;
        }

        /// <summary>
        /// NoInlining, like Subscribe, keeps the calling assembly visible to the handle validation.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PublishBounty(AddonHandle owner, CombatEvent death, int dollars)
        {
            CoreServices.Validate(owner, Assembly.GetCallingAssembly());
            // Returns silently unless the handle has the single accepted addon id, the event is an
            // EnemyDeath, this instance is host or singleplayer, and the amount is positive.
            if (owner.Id != "welvavia.repo.bounty" || death.Kind != CombatEventKind.EnemyDeath || !SemiFunc.IsMasterClientOrSingleplayer() || dollars <= 0) return;
            // Reuses the death's Id, so the bounty and the death it pays for carry the same ID on
            // every peer.
            CombatEvent paid = new CombatEvent(CombatEventKind.Bounty, death.Id, death.Name, null, null, dollars);
            Emit(paid);
            // Send does nothing outside a room or when not master, so in singleplayer the bounty
            // is only emitted locally.
            runtime?.Send(paid);
        }

        internal static void Tick()
        {
            // Pruning comes first, so listeners of disposed owners cannot keep the runtime alive.
            listeners.RemoveAll(l => l.Owner.IsDisposed);
            if (listeners.Count == 0) { runtime?.Dispose(); runtime = null; return; }
            if (faulted) return;
            try
            {
                // Constructing the runtime installs the Harmony patches and registers Photon
                // callbacks.
                if (runtime == null) runtime = new CombatRuntime();
                runtime.Tick();
            }
            catch (Exception exception)
            {
                faulted = true;
                // Uses Current instead of runtime because the constructor sets Current before
                // patching; if patching throws, runtime is still null, but Current's Dispose still
                // removes any patches already applied.
                CombatRuntime.Current?.Dispose();
                runtime = null;
                CoreRuntime.Report("welvavia.repo.core/combat", exception);
            }
        }

        internal static void Emit(CombatEvent e)
        {
            // Snapshot, so a handler that subscribes or disposes during delivery does not break
            // this loop.
            Listener[] current = listeners.ToArray();
            for (int i = 0; i < current.Length; i++)
            {
                Listener listener = current[i];
                // An owner disposed by an earlier handler in the same pass is skipped; each call
                // runs through CoreRuntime.Run under the owner's id.
                if (!listener.Owner.IsDisposed) CoreRuntime.Run(listener.Owner.Id, () => listener.Handler(e));
            }
        }

        /// <summary>
        /// Clears the fault latch too, so the next Tick with listeners creates a fresh runtime.
        /// </summary>
        internal static void Reset()
        {
            runtime?.Dispose();
            runtime = null;
            listeners.Clear();
            faulted = false;
        }

        private sealed class Listener : IDisposable
        {
            internal AddonHandle Owner;
            internal Action<CombatEvent> Handler;
            public void Dispose() { listeners.Remove(this); }
        }

        internal sealed class CombatRuntime : IInRoomCallbacks, IOnEventCallback, IDisposable
        {
            /// <summary>
            /// Photon event code used for the bounty messages from Send and OnEvent.
            /// </summary>
            private const byte Code = 194;
            /// <summary>
            /// Player custom-property key under which each client publishes its session token.
            /// </summary>
            private const string Capability = "nm.combat.v1";
            /// <summary>
            /// First payload element; OnEvent drops any event code match without it.
            /// </summary>
            private const string Magic = "nm.combat.reward.v1";
            private readonly Harmony harmony = new Harmony("welvavia.repo.core.combat");
            private readonly DeathCycles cycles = new DeathCycles();
            /// <summary>
            /// Server timestamp of the master's death RPC, present only between the DeathImpulseRPC
            /// prefix and its finalizer.
            /// </summary>
            private readonly Dictionary<int, int> deathStamps = new Dictionary<int, int>();
            /// <summary>
            /// Keeps each attached delegate, so ClearListeners can remove exactly what TrackHealth
            /// added.
            /// </summary>
            private readonly Dictionary<int, (EnemyHealth Health, UnityEngine.Events.UnityAction Listener)> deathListeners = new Dictionary<int, (EnemyHealth, UnityEngine.Events.UnityAction)>();
            /// <summary>
            /// IDs of bounties already emitted from the network; rewardOrder bounds this set to 256
            /// entries in arrival order.
            /// </summary>
            private readonly HashSet<string> rewards = new HashSet<string>();
            private readonly Queue<string> rewardOrder = new Queue<string>();
            /// <summary>
            /// Starting values make the first Tick compare against scene -1, no room and master 0,
            /// which normally triggers a full session reset.
            /// </summary>
            private int scene = -1;
            private object room;
            private int master;
            /// <summary>
            /// Replaced by a fresh 32-character GUID string on each session change; peers echo it
            /// back, so messages from an older session fail the token check.
            /// </summary>
            private string token = "";
            private float nextScan;
            /// <summary>
            /// Static, because the Harmony patch methods are static and reach the live instance
            /// only through it.
            /// </summary>
            internal static CombatRuntime Current;

            internal CombatRuntime()
            {
                Current = this;
                // Harmony's argument order is prefix, postfix, transpiler, finalizer:
                // BeforeEnemyDeath gates, EnemyDied reports, and AfterEnemyDeath as finalizer
                // clears the stamp even if the RPC throws.
                harmony.Patch(AccessTools.Method(typeof(EnemyHealth), "DeathImpulseRPC"),
                    new HarmonyMethod(typeof(CombatRuntime), nameof(BeforeEnemyDeath)), new HarmonyMethod(typeof(CombatRuntime), nameof(EnemyDied)), null,
                    new HarmonyMethod(typeof(CombatRuntime), nameof(AfterEnemyDeath)), null);
                // A spawn starts a new life in DeathCycles, so a respawned enemy can die again.
                harmony.Patch(AccessTools.Method(typeof(EnemyHealth), "OnSpawn"), null, new HarmonyMethod(typeof(CombatRuntime), nameof(EnemySpawned)), null, null, null);
                // Hooks onDeath for every EnemyHealth created while patched.
                harmony.Patch(AccessTools.Method(typeof(EnemyHealth), "Awake"), null, new HarmonyMethod(typeof(CombatRuntime), nameof(TrackHealth)), null, null, null);
                // Prefix records whether the player was already dead; postfix emits only on the
                // change to dead.
                harmony.Patch(AccessTools.Method(typeof(PlayerAvatar), "PlayerDeathRPC"),
                    new HarmonyMethod(typeof(CombatRuntime), nameof(BeforePlayerDeath)), new HarmonyMethod(typeof(CombatRuntime), nameof(PlayerDied)));
                // Registers for the in-room and OnEvent callbacks below; Dispose removes it.
                PhotonNetwork.AddCallbackTarget(this);
            }

            /// <summary>
            /// Reads a field by name through CoreReflection; yields null when the field is not
            /// found.
            /// </summary>
            private static object Read(object value, string name) { return CoreReflection.Field(value.GetType(), name)?.GetValue(value); }
            private static void EnemySpawned(EnemyHealth __instance) { Current?.cycles.Alive(__instance.GetInstanceID()); TrackHealth(__instance); }
            private static void TrackHealth(EnemyHealth __instance)
            {
                CombatRuntime runtime = Current;
                // Also skips when the runtime is gone or onDeath is null; the instance-ID key
                // stops double subscription from Awake, OnSpawn and the scan.
                if (runtime == null || __instance.onDeath == null || runtime.deathListeners.ContainsKey(__instance.GetInstanceID())) return;
                UnityEngine.Events.UnityAction listener = () =>
                {
                    // Unity's bool conversion is false for a destroyed object, so deaths of
                    // destroyed components are ignored.
                    if (!__instance) return;
                    EnemyParent parent = __instance.GetComponentInParent<EnemyParent>();
                    // Both this listener and the RPC postfix may report one death; ReportDeath
                    // lets only the first through per life.
                    if (parent) runtime.ReportDeath(parent, __instance);
                };
                __instance.onDeath.AddListener(listener);
                runtime.deathListeners[__instance.GetInstanceID()] = (__instance, listener);
            }
            private void ClearListeners()
            {
                foreach (var entry in deathListeners.Values) if (entry.Health) entry.Health.onDeath?.RemoveListener(entry.Listener);
                deathListeners.Clear();
            }
            private static void BeforeEnemyDeath(EnemyHealth __instance, PhotonMessageInfo _info, out bool __state)
            {
                object dead = Read(__instance, "dead");
                // True only if the enemy was not already dead and, in multiplayer, the RPC came
                // from the master client; Harmony passes this to EnemyDied and the finalizer.
                __state = (!(dead is bool isDead) || !isDead) && (!GameManager.Multiplayer() || (_info.Sender != null && _info.Sender.IsMasterClient));
                if (__state && Current != null && GameManager.Multiplayer()) Current.deathStamps[__instance.GetInstanceID()] = _info.SentServerTimestamp;
            }
            private static void AfterEnemyDeath(EnemyHealth __instance) { Current?.deathStamps.Remove(__instance.GetInstanceID()); }
            private static void EnemyDied(EnemyHealth __instance, bool __state)
            {
                // Reports only when the prefix allowed it and the dead field now reads true.
                if (!__state || Current == null || !(Read(__instance, "dead") is bool dead) || !dead) return;
                EnemyParent parent = __instance.GetComponentInParent<EnemyParent>();
                if (!parent) return;
                Current.ReportDeath(parent, __instance);
            }
            private void ReportDeath(EnemyParent parent, EnemyHealth health)
            {
                // Die returns false if this life was already reported, which deduplicates the two
                // report paths.
                if (!cycles.Die(health.GetInstanceID(), out int life)) return;
                PhotonView view = parent.GetComponent<PhotonView>();
                // During a master death RPC in multiplayer the ID uses the server timestamp, e.g.
                // 48213 gives "t48213", identical on all peers; otherwise the local life count,
                // e.g. a second life gives "l2".
                string cycle = deathStamps.TryGetValue(health.GetInstanceID(), out int server) ? "t" + server : "l" + life;
                // Uses the PhotonView ID when there is one and it is nonzero, else the instance
                // ID; e.g. scene "Level", view 1007, life 2 gives "Level:1007:l2".
                string id = CoreApi.Context.SceneName + ":" + (view && view.ViewID != 0 ? view.ViewID : health.GetInstanceID()) + ":" + cycle;
                // Name is the cleaned enemyName, falling back to the cleaned object name, then to
                // Clean's default.
                CombatEvents.Emit(new CombatEvent(CombatEventKind.EnemyDeath, id, CombatText.Clean(parent.enemyName, CombatText.Clean(parent.name)), parent, health));
            }

            private static void BeforePlayerDeath(PlayerAvatar __instance, out bool __state)
            {
                object dead = Read(__instance, "deadSet");
                // True when deadSet was already set, so PlayerDied can ignore repeated RPCs.
                __state = dead is bool isDead && isDead;
            }
            private static void PlayerDied(PlayerAvatar __instance, bool __state)
            {
                if (__state || !(Read(__instance, "deadSet") is bool dead) || !dead) return;
                // The instance ID is process-local, so this ID is not comparable across peers.
                CombatEvents.Emit(new CombatEvent(CombatEventKind.PlayerDeath, "player:" + __instance.GetInstanceID(), SemiFunc.PlayerGetName(__instance)));
            }

            internal void Tick()
            {
                GameContext context = CoreApi.Context;
                int nextMaster = PhotonNetwork.MasterClient?.ActorNumber ?? 0;
                // A new scene, room object or master actor is treated as a new session.
                if (scene != context.Scene || room != PhotonNetwork.CurrentRoom || master != nextMaster)
                {
                    // Drops all per-session tracking and zeroes nextScan so the scan below runs at
                    // once.
                    ClearListeners(); cycles.Clear(); deathStamps.Clear(); rewards.Clear(); rewardOrder.Clear(); nextScan = 0;
                    scene = context.Scene; room = PhotonNetwork.CurrentRoom; master = nextMaster; token = Guid.NewGuid().ToString("N");
                    // Publishes the new token so the master can address this client in Send.
                    if (PhotonNetwork.InRoom) PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [Capability] = token });
                }
                if (Time.unscaledTime < nextScan) return;
                // Scans at most every half second of unscaled time.
                nextScan = Time.unscaledTime + 0.5f;
                if (!EnemyDirector.instance || EnemyDirector.instance.enemiesSpawned == null) return;
                foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned)
                {
                    if (!parent) continue;
                    Enemy enemy = Read(parent, "Enemy") as Enemy;
                    // The null check handles a missing value and the Unity bool check a destroyed
                    // enemy.
                    EnemyHealth health = enemy != null && enemy ? Read(enemy, "Health") as EnemyHealth : null;
                    if (health == null || !health) continue;
                    // Catches enemies whose Awake ran before the patches existed.
                    TrackHealth(health);
                    object dead = Read(health, "dead");
                    object current = Read(health, "healthCurrent");
                    if (!(dead is bool isDead) || !isDead)
                    {
                        // A living enemy with positive health moves a dead entry to its next life
                        // number, e.g. from (dead, 1) to (alive, 2).
                        if (current is int points && points > 0) cycles.Alive(health.GetInstanceID());
                    }
                }
                // Drops entries whose EnemyHealth was destroyed; the keys are copied first because
                // removing while enumerating would throw.
                foreach (int id in deathListeners.Keys.Where(id => !deathListeners[id].Health).ToArray()) deathListeners.Remove(id);
            }

            /// <summary>
            /// The actor number gives an ID every peer shares for the same player.
            /// </summary>
            public void OnPlayerEnteredRoom(Player player) { CombatEvents.Emit(new CombatEvent(CombatEventKind.Joined, "actor:" + player.ActorNumber, player.NickName)); }
            public void OnPlayerLeftRoom(Player player) { CombatEvents.Emit(new CombatEvent(CombatEventKind.Left, "actor:" + player.ActorNumber, player.NickName)); }
            /// <summary>
            /// These three callbacks are empty to satisfy IInRoomCallbacks.
            /// </summary>
            public void OnRoomPropertiesUpdate(Hashtable changed) { }
            public void OnPlayerPropertiesUpdate(Player player, Hashtable changed) { }
            public void OnMasterClientSwitched(Player player) { }

            internal void Send(CombatEvent e)
            {
                // Only the master in a room sends.
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
                foreach (Player player in PhotonNetwork.CurrentRoom.Players.Values)
                {
                    // Skips itself and any peer without a token string of exactly 32 characters.
                    if (player.IsLocal || !(player.CustomProperties[Capability] is string peer) || peer.Length != 32) continue;
                    // Each peer receives its own token and the scene name, which OnEvent checks
                    // against its current values.
                    object[] data = { Magic, peer, CoreApi.Context.SceneName, e.Id, e.Name, e.Reward };
                    // Sent reliably to one actor and not cached, so players joining later do not
                    // receive earlier bounties.
                    bool sent = PhotonNetwork.RaiseEvent(Code, data, new RaiseEventOptions { TargetActors = new[] { player.ActorNumber }, CachingOption = EventCaching.DoNotCache }, SendOptions.SendReliable);
                    // Counts an estimated 100 bytes plus 2 per character of ID and name; a
                    // 20-character ID and 10-character name record 160.
                    if (sent) CoreTraffic.Record("Bounty-Anzeige", 100 + e.Id.Length * 2 + e.Name.Length * 2);
                }
            }

            public void OnEvent(EventData e)
            {
                // Accepts only on a non-master client, only from the current master and only for
                // the room seen at the last Tick.
                if (e.Code != Code || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || e.Sender != PhotonNetwork.MasterClient?.ActorNumber || room != PhotonNetwork.CurrentRoom) return;
                object[] data = e.CustomData as object[];
                // Requires six elements with matching magic, token and scene, an ID of at most 200
                // and a name of at most 100 characters, and an amount from 1 to 1000000;
                // rewards.Add fails for an ID already seen.
                if (data == null || data.Length != 6 || !Equals(data[0], Magic) || !Equals(data[1], token) || !Equals(data[2], CoreApi.Context.SceneName) || !(data[3] is string id) || id.Length > 200 || !(data[4] is string name) || name.Length > 100 || !(data[5] is int value) || value <= 0 || value > 1000000 || !rewards.Add(id)) return;
                // At 257 stored IDs the oldest is evicted, after which that ID would be accepted
                // again.
                rewardOrder.Enqueue(id); if (rewardOrder.Count > 256) rewards.Remove(rewardOrder.Dequeue());
                CombatEvents.Emit(new CombatEvent(CombatEventKind.Bounty, id, name, null, null, value));
            }

            public void Dispose()
            {
                // Removes the onDeath hooks, all patches under this Harmony id and the Photon
                // callbacks.
                ClearListeners(); harmony.UnpatchSelf(); PhotonNetwork.RemoveCallbackTarget(this);
                // Clearing the capability property makes the master skip this client in Send.
                if (PhotonNetwork.InRoom) PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [Capability] = null });
                Current = null;
            }
        }
    }

    /// <summary>Display-only cleanup of presentation text.</summary>
    public static class CombatText
    {
        /// <summary>
        /// Drops control characters and angle brackets, keeps the first 100 remaining characters,
        /// removes "(Clone)" and trims; "Duck(Clone)" becomes "Duck", and null or empty results
        /// return fallback.
        /// </summary>
        public static string Clean(string value, string fallback = "Unbekannt")
        {
            string text = new string((value ?? "").Where(c => !char.IsControl(c) && c != '<' && c != '>').Take(100).ToArray()).Replace("(Clone)", "").Trim();
            return text.Length == 0 ? fallback : text;
        }
    }

    /// <summary>Deterministic lifetime tracking per enemy instance.</summary>
    internal sealed class DeathCycles
    {
        /// <summary>
        /// Per instance ID, whether the current life has been reported dead and which life number
        /// it is.
        /// </summary>
        private readonly Dictionary<int, (bool Dead, int Life)> states = new Dictionary<int, (bool, int)>();
        /// <summary>
        /// An unknown ID starts at life 1, a dead ID moves to the next life, and a living ID is
        /// left unchanged.
        /// </summary>
        internal void Alive(int id) { if (states.TryGetValue(id, out var state)) { if (state.Dead) states[id] = (false, state.Life + 1); } else states[id] = (false, 1); }
        /// <summary>
        /// An unknown ID counts as alive in life 1; e.g. Die returns true and stores (dead, 1), a
        /// second Die returns false, and after Alive the next Die reports life 2.
        /// </summary>
        internal bool Die(int id, out int life) { if (!states.TryGetValue(id, out var state)) state = (false, 1); life = state.Life; if (state.Dead) return false; states[id] = (true, life); return true; }
        internal void Keep(HashSet<int> ids) { foreach (int id in states.Keys.Where(id => !ids.Contains(id)).ToArray()) states.Remove(id); }
        internal void Clear() { states.Clear(); }
    }
}
