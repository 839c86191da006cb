/*
 * Works out the current role, map and host core version from Unity, Photon and game managers, at
 * most every half second unless the scene context changes. Stable German keys are stored so that
 * comparisons survive language switches, and SessionInfo.Description translates them when it is
 * read. The result feeds the overlay and the session panel.
 */
using Photon.Pun;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Welvavia.REPO.Core;

/// <summary>
/// Role and map hold stable German keys; Description translates them when read.
/// </summary>
public sealed class SessionInfo
{
    public string Role { get; }
    public string Level { get; }
    public string Map { get; }
    public string HostVersion { get; }
    public bool IsHost { get; }
    public bool LevelGenerated { get; }
    internal int NativeScene { get; }
    internal SessionInfo(string role, string level, string map, string hostVersion, bool host, bool generated, int nativeScene)
    { Role = role; Level = level; Map = map; HostVersion = hostVersion; IsHost = host; LevelGenerated = generated; NativeScene = nativeScene; }
    /// <summary>
    /// Parts that are null are dropped. Example for a client whose host reports version 1.2: role
    /// text · host core 1.2 · map name. The middle part appears only for Mitspieler, and for a host
    /// or a single player it is left out.
    /// </summary>
    public string Description => string.Join(" · ", new[] { CoreText.DisplayRole(Role),
        Role != "Mitspieler" ? null : HostVersion.Length > 0 ? CoreText.Format("role.hostcore", HostVersion) : CoreText.Get("role.unconfirmed"),
        Map == "Keine Map geladen" ? CoreText.Get("role.nomap") : Map }.Where(part => part != null));
}

internal static class SceneAdapter
{
    internal static int Read(out string name) { var scene = SceneManager.GetActiveScene(); name = scene.name; return scene.handle; }
}

internal static class CoreSession
{
    internal static SessionInfo Current { get; private set; } = Empty();
    static ContextTracker tracker = new();
    static GameContext displayed;
    static float next; static GUIStyle style;
    /// <summary>
    /// Passes the scene handle, the room, the managers, the master client actor number and
    /// levelsCompleted to the tracker. Missing values become 0, -1 or null.
    /// </summary>
    internal static GameContext ReadContext()
    {
        int scene = SceneAdapter.Read(out string name);
        var run = RunManager.instance; var stats = StatsManager.instance;
        return tracker.Read(scene, name, PhotonNetwork.CurrentRoom, run, stats,
            stats ? stats.runStats : null, PhotonNetwork.MasterClient?.ActorNumber ?? 0,
            run ? run.levelsCompleted : -1);
    }
    static SessionInfo Empty() => new("Menü", "", "Keine Map geladen", "", false, false, -1);
    internal static void Reset() { Current = Empty(); next = 0; tracker = new(); displayed = null; }
    internal static void Tick()
    {
        var context = ReadContext();
        // The work is skipped while the context equals the last one shown and the 0.5 s interval
        // has not passed.
        if (context == displayed && Time.unscaledTime < next) return;
        displayed = context; next = Time.unscaledTime + .5f;
        var run = RunManager.instance; var level = run ? run.levelCurrent : null;
        // The main menu, the splash screen, no level, or no GameManager all count as menu.
        bool menu = level == null || level == run.levelMainMenu || level == run.levelSplashScreen ||
                    !GameManager.instance;
        bool multiplayer = !menu && SemiFunc.IsMultiplayer();
        // Single player counts as host. In multiplayer the player is host only when in a room and
        // master client.
        bool host = !menu && (!multiplayer || (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient));
        string hostVersion = multiplayer && PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null
            ? CorePlugin.Instance?.Peers.VersionOf(PhotonNetwork.MasterClient.ActorNumber, CoreApi.PluginGuid) ?? ""
            : "";
        // Multiplayer outside a room reads as connecting, for example while joining.
        var role = menu ? "Menü" : multiplayer
            ? PhotonNetwork.InRoom ? host ? "Host" : "Mitspieler"
            : "Verbindung wird aufgebaut" : "Einzelspieler";
        // A lobby level gives Lobby and a shop gives Shop; other levels use the narrative name, or
        // the asset name when that is blank.
        var map = !level ? "Keine Map geladen" :
            level == run.levelLobbyMenu || level == run.levelLobby ? "Lobby" :
            SemiFunc.IsLevelShop(level) ? "Shop" : (string.IsNullOrWhiteSpace(level.NarrativeName)
                ? level.name : level.NarrativeName);
        Current = new(role, level ? level.name : "", AddonDefinition.Clean(map, 100), hostVersion, host,
            !menu && LevelGenerator.Instance && LevelGenerator.Instance.Generated, context.NativeScene);
    }
    internal static void DrawOverlay()
    {
        // Nothing is drawn in the menu.
        if (Current.Role == "Menü") return;
        style ??= new(GUI.skin.label) { fontSize = 14, wordWrap = true,
            richText = false, normal = { textColor = new Color(.4f, .95f, .85f) } };
        // The width shrinks on narrow screens so the label keeps an 18 px margin on each side.
        GUI.Label(new(18, 70, Mathf.Min(500, Screen.width - 36), 55), "NM · " + Current.Description, style);
    }
}
