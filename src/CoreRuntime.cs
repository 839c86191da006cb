/*
 * Runs named workers and catches their exceptions. A worker that throws is paused by id until
 * Reset, and its localized message stays readable through Faults. The messages are rebuilt when
 * CoreText reports a language change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Welvavia.REPO.Core;

public static class CoreRuntime
{
    static readonly Dictionary<string, string> faults = new(StringComparer.Ordinal);
    static readonly Dictionary<string, (string Key, string Detail)> details = new(StringComparer.Ordinal);
    static CoreRuntime()
    {
        Faults = new ReadOnlyDictionary<string, string>(faults);
        CoreText.Changed += RefreshMessages;
    }
    public static IReadOnlyDictionary<string, string> Faults { get; }
    public static bool IsPaused(string id) => faults.ContainsKey(id);
    public static string Message(string id) => faults.TryGetValue(id, out var value) ? value : "";
    /// <summary>
    /// A paused id returns false at once without calling the worker. Otherwise the result is true
    /// on success and false after the exception is reported.
    /// </summary>
    public static bool Run(string id, Action worker)
    {
        if (IsPaused(id)) return false;
        try { worker(); return true; }
        catch (Exception ex) when (ex.GetType().FullName != "UnityEngine.ExitGUIException")
        { Report(id, ex); return false; }
    }
    public static bool IsCompatibilityError(Exception ex)
        => ex is MissingMemberException or TypeLoadException or BadImageFormatException or
                 System.IO.FileNotFoundException or System.IO.FileLoadException ||
           (ex.InnerException != null && IsCompatibilityError(ex.InnerException));
    public static void Report(string id, Exception ex)
    {
        // Only the first fault per id is recorded; later exceptions for a paused id are neither
        // stored nor logged.
        if (faults.ContainsKey(id)) return;
        var key = IsCompatibilityError(ex) ? "runtime.compatibility" : "runtime.failure";
        details.Add(id, (key, AddonDefinition.Clean(ex.Message, 240)));
        faults.Add(id, CoreText.Format("runtime.paused", CoreText.Get(key), details[id].Detail));
        CorePlugin.Instance?.ReportError(id, ex);
    }
    /// <summary>
    /// details keeps the text key and the raw detail, so the message can be rebuilt in the new
    /// language.
    /// </summary>
    static void RefreshMessages()
    {
        foreach (var item in details)
            faults[item.Key] = CoreText.Format("runtime.paused", CoreText.Get(item.Value.Key), item.Value.Detail);
    }
    internal static void Reset() { faults.Clear(); details.Clear(); }
}
