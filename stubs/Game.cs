// Stand-in for the game R.E.P.O. itself: the classes and members src/ names, each doing its plain
// part. Methods that src/ patches are NoInlining, so a patch is never bypassed; fields that src/
// reads by reflection exist under those names. Stubs.Game holds what the game's own menus decide.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public static class SemiFunc
{
    public static bool NoTextInputsActive() => !Stubs.Game.TextInputActive;
    public static bool IsMultiplayer() => GameManager.Multiplayer();
    public static bool IsMasterClientOrSingleplayer() => !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient;
    public static bool IsLevelShop(Level level) => RunManager.instance && level == RunManager.instance.levelShop;
    public static bool RunIsShop() => RunManager.instance && IsLevelShop(RunManager.instance.levelCurrent);
    public static bool RunIsLobbyMenu() => RunManager.instance && RunManager.instance.levelCurrent == RunManager.instance.levelLobbyMenu;
    public static string PlayerGetName(PlayerAvatar player) => player.playerName;
}
public sealed class Level : ScriptableObject { public string NarrativeName = ""; }
public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent, levelMainMenu, levelSplashScreen, levelLobbyMenu, levelLobby, levelShop;
    public int levelsCompleted;
    void Awake() => instance = this;
}
public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    /// <summary>0 single player, 1 multiplayer.</summary>
    public int gameMode;
    void Awake() => instance = this;
    public static bool Multiplayer() => instance && instance.gameMode == 1;
}
public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public float disableInputTimer, disableEscMenuTimer;
    void Awake() => instance = this;
    public void SetDisableInput(float time) => disableInputTimer = time;
    public void SetDisableEscMenu(float time) => disableEscMenuTimer = time;
}
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float inputDisableTimer;
    void Awake() => instance = this;
    public void InputDisable(float time) => inputDisableTimer = time;
}
public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    public bool overrideAimStop;
    void Awake() => Instance = this;
    public void OverrideAimStop() => overrideAimStop = true;
}
public class CursorManager : MonoBehaviour
{
    public static CursorManager instance;
    public float unlockTimer;
    void Awake() => instance = this;
    public void Unlock(float time) => unlockTimer = time;
}
public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, int> runStats = new Dictionary<string, int>();
    void Awake() => instance = this;
}
public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    void Awake() => Instance = this;
}
public sealed class LocaleAsset : ScriptableObject { }
public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;
    public Dictionary<string, LocaleAsset> Locales = new Dictionary<string, LocaleAsset>();
    public LocaleAsset ActiveLocale { get; private set; }
    readonly List<Action> callbacks = new List<Action>();
    void Awake() => instance = this;
    public void AddLocalizationChangedCallback(Action callback) => callbacks.Add(callback);
    public void RemoveLocalizationChangedCallback(Action callback) => callbacks.Remove(callback);
    public void SetLocale(string code) { ActiveLocale = Locales[code]; foreach (var callback in callbacks.ToArray()) callback(); }
}
public class DataDirector : MonoBehaviour
{
    public static DataDirector instance;
    internal string networkServerName = "";
    void Awake() => instance = this;
}
public class NetworkConnect : MonoBehaviour
{
    /// <summary>Creates the room as its master client, named after the server name set in the menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnConnectedToMaster() => Stubs.Cloud.Host(DataDirector.instance.networkServerName);
}
public class PlayerAvatar : MonoBehaviour
{
    public string playerName = "";
    internal bool deadSet;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeathRPC(int enemyIndex) => deadSet = true;
}
public class MenuPlayerListed : MonoBehaviour
{
    public TextMeshProUGUI playerName;
    internal PlayerAvatar playerAvatar;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { if (playerName && playerAvatar) playerName.text = playerAvatar.playerName; }
}
public class MenuElementServer : MonoBehaviour
{
    public TextMeshProUGUI textName;
    internal string roomName = "";
}
public class WorldSpaceUIPlayerName : MonoBehaviour
{
    internal PlayerAvatar playerAvatar;
    internal float showTimer;
    /// <summary>Whether the name is drawn this frame.</summary>
    public bool shown;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { showTimer -= Time.deltaTime; shown = showTimer > 0f; }
}
public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    void Awake() => instance = this;
}
public class EnemyParent : MonoBehaviour { public string enemyName = ""; internal Enemy Enemy; }
public class Enemy : MonoBehaviour { internal EnemyHealth Health; }
public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    internal int healthCurrent;
    internal bool dead;
    public UnityEvent onDeath = new UnityEvent();
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => healthCurrent = health;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawn() { dead = false; healthCurrent = health; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeathImpulseRPC(PhotonMessageInfo _info) { dead = true; healthCurrent = 0; onDeath.Invoke(); }
}
namespace Stubs
{
    /// <summary>What the game's own menus decide.</summary>
    public static class Game
    {
        /// <summary>A chat or name field has the keyboard.</summary>
        public static bool TextInputActive;
        public static void Reset() => TextInputActive = false;
    }
}
