/*
 * Rewrites the lobby's server name so that it starts with "[NM]", followed by the enabled prefixes
 * of present addons, of the plugin whose id is LateJoinId and of the user's own text. The name is
 * rewritten at two points. A Harmony prefix on NetworkConnect.OnConnectedToMaster edits
 * DataDirector's networkServerName field. Tick, while this client is master of a room, rewrites
 * the room's "server_name" property. Both points go through Compose, which caches its last result
 * and records every prefix it inserted so that later rebuilds can strip it again. Draw shows IMGUI
 * settings whose text edits stay drafts until saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
namespace Welvavia.REPO.Core;
/// <summary>
/// Places a small single-line label just right of a lobby player row and keeps it level with the
/// player's name; the label starts hidden.
/// </summary>
internal sealed class LobbyPeerBadge : IDisposable
{
    private readonly RectTransform row;
    private readonly TextMeshProUGUI name, text;
    /// <summary>
    /// Gap is the distance from the row's right edge; Width and Height form the fixed box in which
    /// auto-sizing shrinks text from 12 to 8 points before the ellipsis cuts it.
    /// </summary>
    private const float Gap = 8f, Width = 76f, Height = 22f;
    internal LobbyPeerBadge(MenuPlayerListed player)
    {
        row = player.GetComponent<RectTransform>(); name = player.playerName;
        var go = new GameObject("NM Core Status", typeof(RectTransform)); go.transform.SetParent(row, false);
        text = go.AddComponent<TextMeshProUGUI>(); text.font = name.font; text.fontSize = text.fontSizeMax = 12; text.fontSizeMin = 8;
        // Rich text is off so angle brackets show literally, and raycastTarget is off so the label
        // doesn't take clicks aimed at the row.
        text.enableAutoSizing = true; text.richText = false; text.raycastTarget = false; text.maskable = false;
        text.enableWordWrapping = false; text.overflowMode = TextOverflowModes.Ellipsis; text.alignment = TextAlignmentOptions.Left;
        // Anchored at the row's right-middle with the pivot on the label's left edge, so the label
        // begins Gap units outside the row and extends rightward.
        var r = text.rectTransform; r.anchorMax = r.anchorMin = new(1f, .5f); r.pivot = new(0, .5f); r.anchoredPosition = new(Gap, 0); r.sizeDelta = new(Width, Height);
        go.SetActive(false);
    }
    /// <summary>
    /// Unity's bool conversion turns false once any of the three objects is destroyed, so the
    /// methods below do nothing after the row is gone.
    /// </summary>
    internal bool Alive => row && name && text;
    internal void SetVisible(bool visible) { if (Alive) text.gameObject.SetActive(visible); }
    internal void SetLabel(string label, Color color)
    {
        if (!Alive) return;
        if (text.text != label) text.text = label;
        text.color = color;
        // The name's center goes from the name's local space through world space into the row's
        // space, then is measured from the row's center because the anchor sits at the row's
        // vertical middle; a name centered 3 units above the row's center puts the label at y = 3.
        var middle = row.InverseTransformPoint(name.rectTransform.TransformPoint(name.rectTransform.rect.center));
        text.rectTransform.anchoredPosition = new(Gap, middle.y - row.rect.center.y);
    }
    /// <summary>
    /// Only the label's own object is destroyed; the row and name belong to the menu.
    /// </summary>
    public void Dispose() { if (text) UnityEngine.Object.Destroy(text.gameObject); }
}
internal static class PrefixText
{
    /// <summary>
    /// Drops control characters and angle brackets, keeps at most 80 characters (the prefix field's
    /// limit) and trims.
    /// </summary>
    internal static string Clean(string text) => AddonDefinition.Clean(new string((text ?? "").Where(c => c != '<' && c != '>').ToArray()), 80).Trim();
    /// <summary>
    /// Removes "[NM]", every owned tag and every addition where it stands whole, then, when active,
    /// puts "[NM]" and the additions in front, so building a built name again gives it unchanged.
    /// </summary>
    internal static string Build(string input, HashSet<string> owned, bool active, string[] additions)
    {
        var name = input;
        // The lookarounds match a tag only when bounded by the string's ends or spaces, so "[NM]x"
        // survives; with additions ["[GER]"], "[NM] [GER] Lobby" becomes "  Lobby" here.
        foreach (var tag in owned.Append("[NM]").Concat(additions)) name = Regex.Replace(name, "(?<=^| )" + Regex.Escape(tag) + "(?= |$)", "");
        var parts = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // Continuing the example while active: parts ["Lobby"] give "[NM] [GER] Lobby"; Distinct
        // drops an addition that repeats another or equals "[NM]".
        return string.Join(" ", active ? new[] { "[NM]" }.Concat(additions).Distinct().Concat(parts) : parts);
    }
}
internal sealed class LobbyPrefixes : IDisposable
{
    private readonly CorePlugin plugin;
    private readonly ConfigEntry<bool> active, ownActive;
    private readonly ConfigEntry<string> ownText;
    /// <summary>
    /// Per-addon pair of enabled flag and text, keyed by addon id or LateJoinId and bound lazily by
    /// Row.
    /// </summary>
    private readonly Dictionary<string, Tuple<ConfigEntry<bool>, ConfigEntry<string>>> rows = [];
    /// <summary>
    /// Unsaved text-field contents per UI row, keyed like rows plus "custom"; only Draw's save
    /// button copies them into config.
    /// </summary>
    private readonly Dictionary<string, string> drafts = [];
    /// <summary>
    /// Every prefix Compose inserted while active, kept so later builds still strip a prefix after
    /// it is disabled or edited.
    /// </summary>
    private readonly HashSet<string> owned = [];
    private readonly Harmony harmony = new("welvavia.repo.core.lobby");
    /// <summary>
    /// Static because the Harmony prefix BeforeConnect is static and reaches the live object
    /// through it.
    /// </summary>
    private static LobbyPrefixes? instance;
    /// <summary>
    /// The cached trio memoizes Compose; an empty statusKey means status is the composed name
    /// itself, otherwise the key names a localized message formatted with status.
    /// </summary>
    private string cachedInput = "", cachedSettings = "", cachedOutput = "", status = "";
    private string statusKey = "lobby.waiting";
    /// <summary>
    /// room is the room Tick last saw; next is the unscaled time before which Tick returns at once.
    /// </summary>
    private object? room; private float next;
    private const string LateJoinId = "exampleauthor.latejoinnow";

    internal LobbyPrefixes(CorePlugin plugin)
    {
        this.plugin = plugin; instance = this;
        active = plugin.Config.Bind("Lobby", "BenutzerdefiniertePraefixe", true, CoreText.Help("lobby.config"));
        ownActive = plugin.Config.Bind("Lobby", "EigenerTextAktiv", false, CoreText.Help("lobby.customconfig"));
        ownText = plugin.Config.Bind("Lobby", "EigenerText", "[GER]", CoreText.Help("lobby.textconfig"));
        // Priority 0 is Harmony's lowest, placing this prefix after higher-priority prefixes on
        // the same method; a failed patch is only reported, and Draw shows it.
        try { harmony.Patch(AccessTools.Method(typeof(NetworkConnect), "OnConnectedToMaster"), prefix: new(typeof(LobbyPrefixes), nameof(BeforeConnect)) { priority = 0 }); }
        catch (Exception e) { status = e.Message; statusKey = "lobby.error"; plugin.ReportError("lobby", e); }
    }

    /// <summary>
    /// Binds the "Aktiv" and "Text" entries for an id once, under section "Lobby-Addon {id}";
    /// defaultText only applies when the config file has no value yet.
    /// </summary>
    private Tuple<ConfigEntry<bool>, ConfigEntry<string>> Row(string id, string defaultText)
    {
        if (!rows.TryGetValue(id, out var entry))
        {
            entry = Tuple.Create(
                plugin.Config.Bind($"Lobby-Addon {id}", "Aktiv", true, CoreText.Help("lobby.addonconfig")),
                plugin.Config.Bind($"Lobby-Addon {id}", "Text", defaultText, CoreText.Help("lobby.editconfig")));
            rows[id] = entry;
        }
        return entry;
    }

    /// <summary>
    /// Order is catalog-present addons from CoreServices.Prefixes, then the LateJoinId plugin if
    /// loaded, then the own text; disabled rows are skipped and texts empty after cleaning dropped.
    /// </summary>
    private string[] Additions()
    {
        List<string> result = [];
        foreach (var pair in CoreServices.Prefixes)
            if (plugin.Catalog.Find(pair.Key) != null) { var row = Row(pair.Key, pair.Value); if (row.Item1.Value) result.Add(PrefixText.Clean(row.Item2.Value)); }
        if (Chainloader.PluginInfos.ContainsKey(LateJoinId)) { var row = Row(LateJoinId, "[Late Join]"); if (row.Item1.Value) result.Add(PrefixText.Clean(row.Item2.Value)); }
        if (ownActive.Value) result.Add(PrefixText.Clean(ownText.Value));
        return result.Where(s => s.Length > 0).ToArray();
    }

    private string Compose(string input)
    {
        var additions = Additions();
        // Joins the active flag and the additions, e.g. "True|[GER]|[Late Join]", so any toggle or
        // text change misses the cache.
        var settings = active.Value + "|" + string.Join("|", additions);
        if (input == cachedInput && settings == cachedSettings) return cachedOutput;
        var composed = PrefixText.Build(input, owned, active.Value, additions);
        // Build strips current additions anyway; recording them lets later builds remove them once
        // they leave the list.
        if (active.Value) { owned.Add("[NM]"); foreach (var item in additions) owned.Add(item); }
        cachedInput = input; cachedSettings = settings; cachedOutput = composed; return composed;
    }

    /// <summary>
    /// Harmony prefix that runs before OnConnectedToMaster's body, so the stored server name is
    /// already composed when it executes; a missing or empty name is left alone and errors go to
    /// status instead of escaping the patched method.
    /// </summary>
    private static void BeforeConnect()
    {
        var self = instance; if (self == null || !DataDirector.instance) return;
        try {
            var field = CoreReflection.Field(typeof(DataDirector), "networkServerName");
            if (field?.GetValue(DataDirector.instance) is string name && name.Length > 0) field.SetValue(DataDirector.instance, self.Compose(name));
        } catch (Exception e) { self.status = e.Message; self.statusKey = "lobby.runtimeerror"; }
    }

    internal void Tick()
    {
        // Unscaled time keeps the two-second throttle running while the game's time scale is
        // paused or slowed.
        if (Time.unscaledTime < next) return; next = Time.unscaledTime + 2f;
        try {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
            var current = PhotonNetwork.CurrentRoom;
            // A new room resets the cache so its first name is always composed afresh.
            if (room != current) { room = current; cachedInput = ""; cachedSettings = ""; }
            if (current.CustomProperties["server_name"] is not string input || input.Length == 0) return;
            var composed = Compose(input);
            // Writing only on change means a settled name causes no further property updates.
            if (composed != input) current.SetCustomProperties(new Hashtable { ["server_name"] = composed });
            status = composed; statusKey = "";
        } catch (Exception e) { status = e.Message; statusKey = "lobby.runtimeerror"; }
    }

    /// <summary>
    /// The draft is seeded from config on the first draw only, so typing isn't overwritten each
    /// frame; toggling writes config at once and zeroes next so the following Tick applies it.
    /// </summary>
    private void TextRow(AddonUi ui, string id, string label, ConfigEntry<bool> enabled, ConfigEntry<string> text)
    {
        if (!drafts.ContainsKey(id)) drafts[id] = text.Value;
        GUILayout.BeginHorizontal();
        if (GUILayout.Button(enabled.Value ? "✓" : "○", ui.Button, GUILayout.Width(45)))
        { enabled.Value = !enabled.Value; next = 0f; }
        GUILayout.Label(label, ui.Body, GUILayout.Width(190));
        // 80 is the field's character limit, equal to Clean's limit.
        drafts[id] = GUILayout.TextField(drafts[id], 80, ui.TextField);
        GUILayout.EndHorizontal();
    }
    internal void Draw(AddonUi ui)
    {
        GUILayout.Label(CoreText.Get("lobby.title"), ui.Heading);
        if (GUILayout.Button((active.Value ? "✓ " : "○ ") + CoreText.Get("lobby.active"), ui.Button)) { active.Value = !active.Value; next = 0f; }
        GUILayout.Label(active.Value ? CoreText.Get("lobby.required") : CoreText.Get("lobby.disabled"), ui.Small);
        foreach (var pair in CoreServices.Prefixes)
            if (plugin.Catalog.Find(pair.Key) is { } entry)
            {
                var rowEntry = Row(pair.Key, pair.Value);
                TextRow(ui, pair.Key, entry.Definition.Name, rowEntry.Item1, rowEntry.Item2);
            }
        if (Chainloader.PluginInfos.ContainsKey(LateJoinId))
        {
            var rowEntry = Row(LateJoinId, "[Late Join]");
            TextRow(ui, LateJoinId, "LateJoinNow", rowEntry.Item1, rowEntry.Item2);
            GUILayout.Label(CoreText.Get("lobby.latejoinhelp"), ui.Small);
        }
        TextRow(ui, "custom", CoreText.Get("lobby.custom"), ownActive, ownText);
        if (GUILayout.Button(CoreText.Get("lobby.save"), ui.Button)) {
            // Only rows that have a draft are written; drafts["custom"] always exists because the
            // custom TextRow above ran in this same call.
            foreach (var pair in rows)
                if (drafts.TryGetValue(pair.Key, out var draft)) pair.Value.Item2.Value = PrefixText.Clean(draft);
            ownText.Value = PrefixText.Clean(drafts["custom"]); plugin.Config.Save(); next = 0f;
        }
        GUILayout.Label(CoreText.Get("lobby.current") + (statusKey.Length == 0 ? status : CoreText.Format(statusKey, status)), ui.Small);
    }
    /// <summary>
    /// Clears the static instance only if it still points here, so a newer instance isn't
    /// disconnected.
    /// </summary>
    public void Dispose() { harmony.UnpatchSelf(); if (instance == this) instance = null; }
}
