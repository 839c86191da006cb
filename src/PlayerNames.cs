using System;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Welvavia.REPO.Core;

/// <summary>
/// Keeps the names above other players shown within a range outside the shop by holding the
/// nameplate's showTimer above zero after the game's own Update.
/// </summary>
internal sealed class PlayerNames : IDisposable
{
    private readonly CorePlugin plugin;
    private readonly ConfigEntry<bool> always;
    private readonly ConfigEntry<float> range;
    private readonly Harmony harmony = new("welvavia.repo.core.names");
    private static PlayerNames? instance;
    private string status = "", draft;

    internal PlayerNames(CorePlugin plugin)
    {
        this.plugin = plugin; instance = this;
        always = plugin.Config.Bind("Anzeige", "NamenImmer", false, CoreText.Help("names.config"));
        range = plugin.Config.Bind("Anzeige", "NamenReichweite", 20f,
            new ConfigDescription(CoreText.Help("names.rangeconfig"), new AcceptableValueRange<float>(1f, 100f)));
        draft = range.Value.ToString(CoreText.Culture);
        try
        {
            var update = AccessTools.Method(typeof(WorldSpaceUIPlayerName), "Update") ?? throw new MissingMethodException(CoreText.Get("names.missingupdate"));
            if (CoreReflection.Field(typeof(WorldSpaceUIPlayerName), "showTimer")?.FieldType != typeof(float)) throw new MissingFieldException(CoreText.Get("names.changedtimer"));
            harmony.Patch(update, postfix: new(typeof(PlayerNames), nameof(AfterUpdate)));
        }
        catch (Exception e) { status = e.Message; plugin.ReportError("names", e); }
    }

    private static void AfterUpdate(WorldSpaceUIPlayerName __instance)
    {
        // Static for Harmony, so it reaches the live instance through the static field. Beyond the
        // range, in the shop or with the setting off, the game fades the name out as usual.
        var self = instance; if (self == null || !self.always.Value || SemiFunc.RunIsShop() || !PlayerController.instance) return;
        var avatar = CoreReflection.Field(typeof(WorldSpaceUIPlayerName), "playerAvatar")?.GetValue(__instance) as PlayerAvatar;
        if (!avatar || Vector3.Distance(avatar!.transform.position, PlayerController.instance.transform.position) > self.range.Value) return;
        var timer = CoreReflection.Field(typeof(WorldSpaceUIPlayerName), "showTimer");
        if (timer?.GetValue(__instance) is float left && left < 1f) timer.SetValue(__instance, 1f);
    }

    internal void Draw(AddonUi ui)
    {
        GUILayout.Label(CoreText.Get("names.title"), ui.Heading);
        if (GUILayout.Button((always.Value ? "✓ " : "○ ") + CoreText.Get("names.always"), ui.Button)) always.Value = !always.Value;
        GUILayout.BeginHorizontal();
        GUILayout.Label(CoreText.Get("names.range"), ui.Body, GUILayout.Width(190));
        draft = GUILayout.TextField(draft, 6, ui.TextField);
        // Text that is no number leaves the setting as it was; the field shows the stored value,
        // clamped by the setting's range, either way.
        if (GUILayout.Button(CoreText.Get("names.apply"), ui.Button, GUILayout.Width(130)))
        {
            if (float.TryParse(draft, NumberStyles.Float, CoreText.Culture, out var value)) range.Value = value;
            draft = range.Value.ToString(CoreText.Culture);
        }
        GUILayout.EndHorizontal();
        GUILayout.Label(CoreText.Get("names.help"), ui.Small);
        if (status.Length > 0) GUILayout.Label(CoreText.Format("names.error", status), ui.Danger);
    }

    public void Dispose() { harmony.UnpatchSelf(); if (instance == this) instance = null; }
}
