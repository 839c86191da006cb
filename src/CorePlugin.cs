/*
 * Runs as the core plugin that other add-ons talk to, and owns the services they use: the add-on
 * catalog, lobby prefixes, player names, peer and server-list presence, and language selection.
 * Awake builds these in order and binds their settings. Update drives each one's tick through
 * CoreRuntime, so a tick that throws is paused on its own while the others keep running. The same
 * Update toggles the menu window. While the window is open, game input is blocked and the cursor
 * is freed every frame, and the cursor state saved on opening is put back on closing. OnDestroy
 * disposes the services and resets the shared static state.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Welvavia.REPO.Core;

[BepInPlugin(CoreApi.PluginGuid, "NM_Core_REPO", CoreApi.Version)]
[BepInProcess("REPO.exe")]
[BepInIncompatibility("zenvito.repo.statwatch")]
public sealed class CorePlugin : BaseUnityPlugin
{
    internal static CorePlugin Instance;
    internal AddonCatalog Catalog;
    internal LobbyPrefixes Prefixes;
    internal PlayerNames Names;
    internal PeerPresence Peers;
    ServerListPresence servers;
    internal CoreLanguageService Languages;
    internal bool Visible;
    internal string Selected = "";
    internal readonly Dictionary<string, string> RejectedAddons = new();
    ConfigEntry<KeyCode> key;
    ConfigEntry<float> scale;
    ConfigEntry<bool> sessionOverlay;
    CoreWindow window;
    int mainThread;
    bool capturedCursor, oldCursorVisible;
    CursorLockMode oldCursorMode;
    Action prefixTick, peersTick, serversTick;
    /// <summary>
    /// Stores at most 30 distinct rejected ids, but an id already present can always be
    /// overwritten; the message is cut through Clean at 240. The error is logged every time,
    /// whether or not it was stored.
    /// </summary>
    internal void RejectAddon(string id, Exception ex)
    {
        if (RejectedAddons.Count < 30 || RejectedAddons.ContainsKey(id))
            RejectedAddons[id] = AddonDefinition.Clean(ex.Message, 240);
        ReportError(id, ex);
    }
    internal string ToggleKey => key.Value.ToString();

    void Awake()
    {
        // The id of the thread running Awake is the one every later AssertMainThread call compares
        // against.
        Instance = this; mainThread = Thread.CurrentThread.ManagedThreadId;
        Languages = new(Config);
        // key and scale are assigned only inside this callback, and Update and OnGUI dereference
        // them later.
        ConfigurationMigration.BindWithLegacy(Config, "zenvito.repo.statwatch", () =>
        {
            key = Config.Bind("Bedienung", "Taste", KeyCode.F7, CoreText.Help("config.key"));
            scale = Config.Bind("Bedienung", "UISkalierung", 1f,
                new ConfigDescription(CoreText.Help("config.scale"), new AcceptableValueRange<float>(.75f, 1.75f)));
        });
        window = new CoreWindow(this);
        sessionOverlay = Config.Bind("Anzeige", "RolleUndMap", true, CoreText.Help("config.overlay"));
        // The notify and select callbacks check the thread before touching the window or Selected.
        // Selecting an id also opens the window.
        Catalog = new AddonCatalog((id, message, seconds) =>
        {
            AssertMainThread(); window.Notify(id, message, seconds);
        }, id =>
        {
            AssertMainThread(); Selected = id; SetVisible(true);
        }, ReportError, AssertMainThread);
        Prefixes = new LobbyPrefixes(this);
        Names = new PlayerNames(this);
        Peers = new(this); servers = new(this);
        // The tick delegates are created once here, so Update does not build a new delegate from
        // these instance method groups every frame.
        prefixTick = Prefixes.Tick; peersTick = Peers.Tick; serversTick = servers.Tick;
        Logger.LogInfo($"NM_Core_REPO API v1 ready. {ToggleKey} opens the addon menu.");
    }
    internal void AssertMainThread()
    {
        if (Thread.CurrentThread.ManagedThreadId != mainThread)
            throw new InvalidOperationException("NM Core API must be called from Unity's main thread.");
    }

    internal void ReportError(string id, Exception ex) => Logger.LogError($"Addon {id}: {ex}");
    void Start() => LocalPluginInventory.Refresh();
    void Update()
    {
        // Each tick has its own id, so a failure pauses only that subsystem. Language runs first,
        // so text produced later in the same frame uses the current language.
        CoreRuntime.Run("welvavia.repo.core/language", Languages.Tick);
        CoreRuntime.Run("welvavia.repo.core/session", CoreSession.Tick);
        CoreRuntime.Run("welvavia.repo.core/prefixes", prefixTick);
        CoreRuntime.Run("welvavia.repo.core/combat", CombatEvents.Tick);
        CoreRuntime.Run("welvavia.repo.core/peers", peersTick);
        CoreRuntime.Run("welvavia.repo.core/servers", serversTick);
        // The toggle key is ignored while any text input is active, so typing the key into a field
        // does not open or close the menu.
        if (Input.GetKeyDown(key.Value) && SemiFunc.NoTextInputsActive())
            SetVisible(!Visible);
        if (Visible && Input.GetKeyDown(KeyCode.Escape)) SetVisible(false);
        if (Visible) BlockLocalInput();
    }
    /// <summary>
    /// The 0.15 s disables are renewed every frame from both Update and LateUpdate while the window
    /// is open. They lapse on their own about 0.15 s after it closes.
    /// </summary>
    static void BlockLocalInput()
    {
        if (GameDirector.instance)
        {
            GameDirector.instance.SetDisableInput(.15f);
            GameDirector.instance.SetDisableEscMenu(.15f);
        }
        if (PlayerController.instance)
            PlayerController.instance.InputDisable(.15f);
        if (CameraAim.Instance)
            CameraAim.Instance.OverrideAimStop();
    }
    void LateUpdate()
    {
        if (!Visible)
            return;
        BlockLocalInput();
        // Shooting/aiming may lock the cursor after our Update. Do this last,
        // every frame while the window is open. Closing restores the old state.
        if (CursorManager.instance)
            CursorManager.instance.Unlock(.15f);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }
    internal void SetVisible(bool value)
    {
        // Without this early return, a second open would snapshot the cursor after LateUpdate had
        // already forced it visible and unlocked, and closing would then restore that forced
        // state.
        if (Visible == value) return;
        Visible = value;
        if (value)
        {
            oldCursorVisible = Cursor.visible;
            oldCursorMode = Cursor.lockState;
            capturedCursor = true;
        }
        else RestoreCursor();
    }
    void RestoreCursor()
    {
        // The flag makes restoring happen once, so OnDisable followed by OnDestroy does not apply
        // a stale snapshot a second time.
        if (!capturedCursor) return;
        Cursor.visible = oldCursorVisible;
        Cursor.lockState = oldCursorMode;
        capturedCursor = false;
    }
    void OnGUI()
    {
        window?.Draw(scale.Value);
        // The role and map overlay is hidden while the menu window is open.
        if (sessionOverlay.Value && !Visible)
            CoreSession.DrawOverlay();
    }
    internal void DrawSession(AddonUi ui)
    {
        GUILayout.Label(CoreApi.Session.Description, ui.Good);
        if (GUILayout.Button((sessionOverlay.Value ? "✓ " : "○ ") + CoreText.Get("session.toggle"), ui.Button))
            sessionOverlay.Value = !sessionOverlay.Value;
    }
    void OnDisable()
    {
        Visible = false;
        RestoreCursor();
    }
    /// <summary>
    /// Services are disposed and the static holders reset, so a new plugin instance starts from
    /// empty state. Instance is cleared only if it still points at this object.
    /// </summary>
    void OnDestroy()
    {
        Visible = false;
        RestoreCursor();
        CombatEvents.Reset();
        servers?.Dispose();
        Peers?.Dispose();
        Catalog?.DisposeAll();
        window?.Dispose();
        Prefixes?.Dispose();
        Names?.Dispose();
        CoreServices.Reset();
        Languages?.Dispose();
        CoreSession.Reset();
        CoreRuntime.Reset();
        if (Instance == this) Instance = null;
    }
}
