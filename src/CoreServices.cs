/*
 * Holds the cross-add-on services that only registered owners may fill: a stat offset provider,
 * lobby prefix defaults and an upgrade history reader. Registration checks that the handle is
 * live, belongs to the catalog, and that the calling assembly is the verified owner. Readers run
 * on the main thread. A provider that throws is logged once and its caller gets a neutral result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Welvavia.REPO.Core;

public sealed class OffsetRequest
{
    public string SaveId { get; }
    public string PlayerId { get; }
    public string Stat { get; }
    public int Actual { get; }
    public OffsetRequest(string saveId, string playerId, string stat, int actual)
    { SaveId = saveId; PlayerId = playerId; Stat = stat; Actual = actual; }
}

public sealed class OffsetResult
{
    public bool Ready { get; }
    public bool Known { get; }
    public int Offset { get; }
    public bool PersonalChange { get; }
    public OffsetResult(bool ready, bool known, int offset, bool personalChange = false)
    { Ready = ready; Known = known; Offset = offset; PersonalChange = personalChange; }
}

/// <summary>Returned by the upgrade-share add-on's reader and handed on unchanged.</summary>
public sealed class UpgradeHistorySnapshot { }

public static class CoreServices
{
    static readonly Dictionary<string, Provider> offsets = new();
    internal static readonly Dictionary<string, string> Prefixes = new();
    static AddonHandle historyOwner;
    static Func<string, UpgradeHistorySnapshot> historyReader;
    static bool historyError;
    sealed class Provider
    { internal AddonHandle Handle; internal Func<OffsetRequest, OffsetResult> Read; internal bool ErrorReported; }
    /// <summary>
    /// Rejects the call if the plugin is gone, the thread is wrong, the handle is null or disposed,
    /// the handle is not the one the catalog holds for that id, or the definition's verified owner
    /// is not the calling assembly.
    /// </summary>
    internal static void Validate(AddonHandle owner, Assembly caller)
    {
        var plugin = CorePlugin.Instance ?? throw new InvalidOperationException(CoreText.Get("api.missing"));
        plugin.AssertMainThread();
        if (owner == null || owner.IsDisposed || plugin.Catalog.Find(owner.Id)?.Handle != owner ||
            plugin.Catalog.Find(owner.Id)?.Definition.VerifiedOwner != caller)
            throw new InvalidOperationException(CoreText.Get("api.owner"));
    }
    /// <summary>
    /// NoInlining keeps this method as its own frame, so GetCallingAssembly reports the add-on that
    /// called it rather than a frame the method was inlined into.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RegisterOffsets(AddonHandle owner, Func<OffsetRequest, OffsetResult> provider)
    {
        var caller = Assembly.GetCallingAssembly(); Validate(owner, caller);
        // Only the hosttools id may register, and the delegate's declaring type must come from the
        // same assembly as the caller.
        if (owner.Id != "welvavia.repo.hosttools" || provider.Method.DeclaringType?.Assembly != caller)
            throw new InvalidOperationException(CoreText.Get("api.offset"));
        // Registering again replaces the earlier provider and clears its error flag.
        offsets[owner.Id] = new() { Handle = owner, Read = provider };
    }
    public static bool HasOffsetProvider
    {
        get
        {
            CorePlugin.Instance?.AssertMainThread();
            return offsets.TryGetValue("welvavia.repo.hosttools", out var provider) && !provider.Handle.IsDisposed;
        }
    }
    /// <summary>
    /// With no live provider the result is ready but unknown with offset 0. After a provider
    /// failure it is not ready, and the failure is logged only the first time.
    /// </summary>
    public static OffsetResult GetOffset(OffsetRequest request)
    {
        CorePlugin.Instance?.AssertMainThread();
        if (!offsets.TryGetValue("welvavia.repo.hosttools", out var provider) || provider.Handle.IsDisposed)
            return new OffsetResult(true, false, 0);
        try { return provider.Read(request); }
        catch (Exception ex)
        {
            if (!provider.ErrorReported) CorePlugin.Instance?.ReportError(provider.Handle.Id, ex);
            provider.ErrorReported = true;
            return new OffsetResult(false, false, 0);
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RegisterLobbyPrefix(AddonHandle owner, string defaultText)
    { Validate(owner, Assembly.GetCallingAssembly()); Prefixes[owner.Id] = PrefixText.Clean(defaultText); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RegisterUpgradeHistory(AddonHandle owner, Func<string, UpgradeHistorySnapshot> reader)
    {
        var caller = Assembly.GetCallingAssembly(); Validate(owner, caller);
        if (owner.Id != "welvavia.repo.upgradeshare" || reader.Method.DeclaringType?.Assembly != caller)
            throw new InvalidOperationException(CoreText.Get("api.history"));
        historyOwner = owner; historyReader = reader; historyError = false;
    }
    /// <summary>
    /// Returns null when no live reader is registered or when the reader throws; the error is
    /// logged once until the next registration.
    /// </summary>
    public static UpgradeHistorySnapshot GetUpgradeHistory(string playerId)
    {
        CorePlugin.Instance?.AssertMainThread();
        if (historyOwner == null || historyOwner.IsDisposed || historyReader == null) return null;
        try { return historyReader(playerId); }
        catch (Exception ex)
        {
            if (!historyError) CorePlugin.Instance?.ReportError(historyOwner.Id, ex);
            historyError = true; return null;
        }
    }
    internal static void Reset() { offsets.Clear(); Prefixes.Clear(); historyOwner = null; historyReader = null; historyError = false; }
}
