using System;
using System.Collections.Generic;
using System.IO;
namespace Welvavia.REPO.Core;

/// <summary>
/// A snapshot of where the game currently is. Scene, Lobby and Run are change counters kept by
/// ContextTracker, not native ids. NativeScene holds the raw scene number that was passed in.
/// </summary>
public sealed class GameContext
{
    public int Scene { get; }
    public string SceneName { get; }
    public long Lobby { get; }
    public long Run { get; }
    public int MasterActor { get; }
    public int Level { get; }
    internal int NativeScene { get; }
    internal GameContext(int scene, int nativeScene, string name, long lobby, long run, int master, int level)
    { Scene = scene; NativeScene = nativeScene; SceneName = name; Lobby = lobby; Run = run; MasterActor = master; Level = level; }
}

internal sealed class ContextTracker
{
    private GameContext current;
    private object room, run, stats, values;

    /// <summary>
    /// Returns the same instance when nothing changed, so callers can compare references. Otherwise
    /// it builds a new context. Scene rises only when the scene number or name changes, Lobby only
    /// when the room object differs by reference, and Run when any of the run, stats or values
    /// objects differs. The first call yields Scene 1, Lobby 1 and Run 1. A change in master or
    /// level alone makes a new object but keeps all three counters.
    /// </summary>
    internal GameContext Read(int scene, string name, object nextRoom, object nextRun, object nextStats, object nextValues, int master, int level)
    {
        bool sceneChanged = current == null || current.NativeScene != scene || current.SceneName != name;
        bool roomChanged = current == null || !ReferenceEquals(room, nextRoom);
        bool runChanged = current == null || !ReferenceEquals(run, nextRun) || !ReferenceEquals(stats, nextStats) || !ReferenceEquals(values, nextValues);
        if (!sceneChanged && !roomChanged && !runChanged && current.MasterActor == master && current.Level == level) return current;
        int nextScene = sceneChanged ? (current?.Scene ?? 0) + 1 : current.Scene;
        current = new GameContext(nextScene, scene, name, (current?.Lobby ?? 0L) + (roomChanged ? 1 : 0), (current?.Run ?? 0L) + (runChanged ? 1 : 0), master, level);
        room = nextRoom; run = nextRun; stats = nextStats; values = nextValues;
        return current;
    }
}

internal static class IniValues
{
    /// <summary>
    /// Section and key are joined with a newline, which cannot appear inside a single read line, so
    /// equal key names in different sections stay separate.
    /// </summary>
    internal static string Key(string section, string key) { return section + "\n" + key; }

    /// <summary>
    /// A missing file gives an empty dictionary. Lines starting with # or ; are skipped. Keys
    /// before any header use section "". Lines without = are ignored. A repeated key keeps its last
    /// value. Matching is ordinal and case-sensitive.
    /// </summary>
    internal static Dictionary<string, string> Read(string path)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!File.Exists(path)) return values;
        var section = "";
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
            if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
            int split = line.IndexOf('=');
            if (split >= 0) values[Key(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
        }
        return values;
    }
}
