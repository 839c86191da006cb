/*
 * Keeps a read-only snapshot of the loaded BepInEx plugins that have a live instance, sorted by
 * id, and rebuilds it only when Refresh runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;

namespace Welvavia.REPO.Core;

public sealed class LoadedPlugin
{
    public string Id { get; }
    public string Name { get; }
    public string Version { get; }

    internal LoadedPlugin(string id, string name, string version)
    {
        Id = id;
        Name = name;
        Version = version;
    }
}

internal static class LocalPluginInventory
{
    /// <summary>
    /// Empty until the first Refresh; each Refresh swaps in a new list, leaving previously
    /// handed-out lists unchanged.
    /// </summary>
    internal static IReadOnlyList<LoadedPlugin> Snapshot { get; private set; } = Array.Empty<LoadedPlugin>();

    internal static void Refresh()
    {
        Snapshot = Array.AsReadOnly(Chainloader.PluginInfos.Values
            .Where(p => p.Instance != null)
            .Select(p => new LoadedPlugin(p.Metadata.GUID, p.Metadata.Name, p.Metadata.Version.ToString()))
            .OrderBy(p => p.Id, StringComparer.Ordinal)
            .ToArray());
    }
}
