/*
 * Base class for plug-in tests. The constructor clears the static engine, cloud, loader and game
 * state, then points the loader at a fresh temp folder. Dispose clears that state again and
 * deletes the folder. Because the state is static, parallel test runs are turned off for the whole
 * assembly. Tests spawn their scene objects first, then call Load, then drive the UI through
 * Click, Press and Shows.
 */
using System;
using System.IO;
using System.Linq;
using Stubs;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welvavia.REPO.Core.Tests;

/// <summary>Resets every stand-in, gives each test its own BepInEx folder, loads the plug-in.</summary>
public abstract class PluginTest : IDisposable
{
    /// <summary>
    /// A GUID in the name gives each test an unused folder, so config files never carry over
    /// between tests.
    /// </summary>
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "nmcore-" + Guid.NewGuid().ToString("N"));
    protected CorePlugin Plugin;
    protected string ConfigFolder => Path.Combine(Folder, "config");

    protected PluginTest() { Engine.Reset(); Cloud.Reset(); Loader.Reset(); Game.Reset(); Loader.Use(Folder); Directory.CreateDirectory(ConfigFolder); }

    /// <summary>
    /// Running one frame right after loading lets the plug-in handle its first update before the
    /// test asserts anything.
    /// </summary>
    protected CorePlugin Load() { Plugin = Loader.Load<CorePlugin>(); Engine.Frame(); return Plugin; }

    /// <summary>Registers behind the signature check, with this test assembly as the verified owner.</summary>
    internal AddonHandle Addon(string id, string name, Action<AddonUi> draw = null, string version = "1.0")
    {
        // A missing draw callback becomes an empty one, so the definition never holds null.
        var definition = new AddonDefinition(id, name, version, name + " description", draw ?? (_ => { })) { VerifiedOwner = typeof(PluginTest).Assembly };
        return Plugin.Catalog.Register(definition);
    }

    /// <summary>
    /// Each component gets its own GameObject with a RectTransform, so UI and scene components can
    /// be spawned the same way.
    /// </summary>
    protected static T Spawn<T>(string name = "") where T : Component => new GameObject(name, typeof(RectTransform)).AddComponent<T>();
    protected static bool Shows(string text) => Engine.Drawn.Any(item => item.Contains(text));
    /// <summary>
    /// Click and Press each advance one frame so the input is handled before the next assertion.
    /// </summary>
    protected static void Click(string text) { Engine.Click(text); Engine.Frame(); }
    protected static void Press(KeyCode key) { Engine.Press(key); Engine.Frame(); }

    public void Dispose() { Engine.Reset(); Cloud.Reset(); if (Directory.Exists(Folder)) Directory.Delete(Folder, true); }
}
