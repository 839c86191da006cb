/*
 * Draws Core's shared IMGUI menu and the small notices that appear while the menu is closed. Draw
 * runs each GUI pass: it scales everything to fit the screen and then shows either the draggable
 * main window or the stacked toasts. The window's tabs and home page read the plugin's catalog,
 * selection and sub-panels. The plugin's Selected value is shared state, changed here by tab, open
 * and view buttons. Each add-on's drawing is wrapped so that an exception marks only that entry as
 * faulted and does not break the whole menu.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Welvavia.REPO.Core;

internal sealed class CoreWindow : IDisposable
{
    /// <summary>
    /// The window's layout size in unscaled units. Every hard-coded rect below assumes this
    /// 1120×840 area.
    /// </summary>
    private const float Width = 1120f, Height = 840f;
    private readonly CorePlugin plugin;
    private readonly AddonUi ui = new AddonUi();
    /// <summary>
    /// The position survives between frames, so a window the user dragged stays where it was left.
    /// </summary>
    private Rect rect = new Rect(20, 20, Width, Height);
    private Vector2 tabsScroll, homeScroll;
    private readonly List<Toast> toasts = new List<Toast>();

    internal CoreWindow(CorePlugin plugin) { this.plugin = plugin; }
    /// <summary>
    /// Queues a notice for the add-on with this id. An older notice from the same id is replaced,
    /// expired ones are dropped, and at most three are kept by discarding the oldest.
    /// </summary>
    internal void Notify(string id, string text, float seconds)
    {
        toasts.RemoveAll(t => t.Id == id || t.Until <= Time.unscaledTime);
        if (toasts.Count == 3) toasts.RemoveAt(0);
        toasts.Add(new Toast { Id = id, Text = text, Until = Time.unscaledTime + seconds });
    }

    internal void Draw(float requestedScale)
    {
        // Nothing is drawn when the menu is hidden and no toasts are waiting.
        if (!plugin.Visible && toasts.Count == 0) return;
        ui.EnsureStyles();
        // The global GUI matrix, colour, depth and enabled flag are saved here and restored in the
        // finally block, so other mods' IMGUI drawing is not affected by the scaling below.
        Matrix4x4 originalMatrix = GUI.matrix; Color originalColor = GUI.color; int originalDepth = GUI.depth; bool originalEnabled = GUI.enabled;
        try
        {
            // The scale fits the window plus a 10-unit margin on each side. On a 1920×1080 screen,
            // 1920/1140≈1.68 and 1080/860≈1.26, so autoScale is about 1.26. A requested 1.5 is
            // then cut to 1.26, and the scale never falls below 0.1.
            float autoScale = Mathf.Min(Screen.width / (Width + 20f), Screen.height / (Height + 20f));
            float scale = Mathf.Max(0.1f, Mathf.Min(requestedScale, autoScale));
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            GUI.color = Color.white; GUI.enabled = true;
            GUI.depth = -2000;
            if (plugin.Visible)
            {
                // The clamp works in unscaled units (screen size divided by scale), so the whole
                // window stays on screen after a resize or scale change.
                rect.x = Mathf.Clamp(rect.x, 0f, Mathf.Max(0f, Screen.width / scale - Width));
                rect.y = Mathf.Clamp(rect.y, 0f, Mathf.Max(0f, Screen.height / scale - Height));
                // A fixed window id keeps IMGUI's window identity stable across frames. The
                // returned rect carries any drag movement.
                rect = GUI.Window(729541, rect, DrawWindow, "", ui.Window);
            }
            else DrawToasts(scale);
        }
        finally { GUI.matrix = originalMatrix; GUI.color = originalColor; GUI.depth = originalDepth; GUI.enabled = originalEnabled; }
    }

    private void DrawWindow(int id)
    {
        GUI.Label(new Rect(20, 12, 870, 35), "WELVAVIA  /  R.E.P.O.", ui.Title);
        if (GUI.Button(new Rect(963, 12, 137, 36), CoreText.Get("window.close") + plugin.ToggleKey, ui.Button))
            plugin.SetVisible(false);
        // The drag strip stops at x=945, before the close button at 963, so clicking close does
        // not start a drag.
        GUI.DragWindow(new Rect(0, 0, 945, 48));

        // "@peers" is a reserved selection for the players tab. Any other selection whose add-on
        // is no longer in the catalog falls back to the home page.
        if (plugin.Selected != "@peers" && plugin.Catalog.Find(plugin.Selected) == null) plugin.Selected = "";
        GUILayout.BeginArea(new Rect(20, 54, 1080, 70));
        try
        {
        tabsScroll = GUILayout.BeginScrollView(tabsScroll, false, false);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Core / Add-ons", plugin.Selected == "" ? ui.Selected : ui.Button, GUILayout.Width(175), GUILayout.Height(39))) plugin.Selected = "";
        if (GUILayout.Button(CoreText.Get("window.peers"), plugin.Selected == "@peers" ? ui.Selected : ui.Button, GUILayout.Width(150), GUILayout.Height(39))) plugin.Selected = "@peers";
        foreach (AddonEntry entry in plugin.Catalog.Entries)
        {
            if (GUILayout.Button(entry.Definition.Name, plugin.Selected == entry.Definition.Id ? ui.Selected : ui.Button, GUILayout.Width(185), GUILayout.Height(39))) plugin.Selected = entry.Definition.Id;
        }
        GUILayout.EndHorizontal();
        GUILayout.EndScrollView();
        }
        finally { GUILayout.EndArea(); }

        GUILayout.BeginArea(new Rect(20, 128, 1080, 678));
        try
        {
        AddonEntry selected = plugin.Catalog.Find(plugin.Selected);
        // The peers panel runs through CoreRuntime under its own id, so its failures are tracked
        // separately from add-on tabs.
        if (plugin.Selected == "@peers") CoreRuntime.Run("welvavia.repo.core/peers-ui", () => plugin.Peers.Draw(ui));
        else if (selected == null) DrawHome();
        else if (selected.Fault.Length > 0)
        {
            // A faulted add-on is not drawn again. Retry clears Fault, so its Draw is attempted on
            // the next pass.
            GUILayout.Label(selected.Definition.Name + CoreText.Get("window.paused"), ui.Heading); GUILayout.Label(CoreText.Get("window.fault"), ui.Danger);
            if (GUILayout.Button(CoreText.Get("window.retry"), ui.Button, GUILayout.Width(250))) selected.Fault = "";
        }
        else
        {
            if (CoreRuntime.IsPaused(selected.Definition.Id)) GUILayout.Label(CoreRuntime.Message(selected.Definition.Id), ui.Danger);
            // ExitGUIException is rethrown because IMGUI uses it to end the current GUI pass. Any
            // other exception stores its message as the entry's Fault, which pauses that tab until
            // Retry is pressed.
            try { selected.Definition.Draw(ui); }
            catch (ExitGUIException) { throw; }
            catch (Exception e) { selected.Fault = e.Message; plugin.ReportError(selected.Definition.Id, e); }
        }
        }
        finally { GUILayout.EndArea(); }
        // The footer is drawn outside both layout areas, at fixed coordinates near the bottom edge
        // of the window.
        GUI.Label(new Rect(22, 811, 1076, 23), "NM_Core_REPO " + CoreApi.Version + "  ·  " + plugin.Catalog.Entries.Length + " Add-ons  ·  " + plugin.ToggleKey + CoreText.Get("window.footer"), ui.Small);
    }

    private void DrawHome()
    {
        GUILayout.Label(CoreText.Get("window.addons"), ui.Heading); plugin.DrawSession(ui);
        GUILayout.Label(CoreText.Get("window.intro"), ui.Body);
        homeScroll = GUILayout.BeginScrollView(homeScroll);
        try
        {
            plugin.Languages.Draw(ui);
            // Faults recorded by CoreRuntime are listed on the home page so they stay visible
            // without opening a tab.
            foreach (KeyValuePair<string, string> pair in CoreRuntime.Faults) GUILayout.Label(pair.Key + ": " + pair.Value, ui.Danger);
            CoreRuntime.Run("welvavia.repo.core/names-ui", () => plugin.Names.Draw(ui));
            GUILayout.Space(16f); CoreRuntime.Run("welvavia.repo.core/prefixes-ui", () => plugin.Prefixes.Draw(ui)); GUILayout.Space(16f);
            AddonEntry[] entries = plugin.Catalog.Entries;
            foreach (AddonEntry entry in entries)
            {
                // Add-ons without a home panel, and those already faulted, are skipped here.
                // Faulted ones still get a card in the list below.
                if (entry.Definition.DrawHome == null || entry.Fault.Length > 0) continue;
                GUILayout.BeginVertical(ui.Panel);
                try { entry.Definition.DrawHome(ui); }
                catch (ExitGUIException) { throw; }
                catch (Exception e) { entry.Fault = e.Message; plugin.ReportError(entry.Definition.Id, e); }
                finally { GUILayout.EndVertical(); }
            }
            if (entries.Length == 0) GUILayout.Label(CoreText.Get("window.empty"), ui.Muted);
            foreach (KeyValuePair<string, string> pair in plugin.RejectedAddons) GUILayout.Label(CoreText.Get("window.rejected") + pair.Key + "\n" + pair.Value, ui.Danger);
            foreach (AddonEntry entry in entries)
            {
                GUILayout.BeginVertical(ui.Panel);
                GUILayout.Label(entry.Definition.Name + "  ·  " + entry.Definition.Version + CoreText.Get("window.verified"), ui.Heading);
                GUILayout.Label(entry.Definition.Description, ui.Body);
                if (entry.Fault.Length > 0) GUILayout.Label(CoreText.Get("window.addonfault"), ui.Notice);
                if (GUILayout.Button(CoreText.Get("window.open"), ui.Button, GUILayout.Width(130))) plugin.Selected = entry.Definition.Id;
                GUILayout.EndVertical();
            }
        }
        finally { GUILayout.EndScrollView(); }
    }

    private void DrawToasts(float scale)
    {
        // Toasts are also dropped when their add-on has left the catalog. That is why the Find
        // call below can read Definition without a null check.
        toasts.RemoveAll(t => t.Until <= Time.unscaledTime || plugin.Catalog.Find(t.Id) == null);
        for (int i = 0; i < toasts.Count; i++)
        {
            Toast toast = toasts[i];
            // Toasts are anchored 530 units from the right edge in scaled space. Each is 166 tall
            // with a 12-unit gap, so the stride is 178.
            float x = Screen.width / scale - 530f, y = 24 + i * 178;
            GUI.Box(new Rect(x, y, 510, 166), "", ui.Panel);
            GUI.Label(new Rect(x + 12, y + 8, 480, 27), plugin.Catalog.Find(toast.Id).Definition.Name, ui.Notice);
            GUI.Label(new Rect(x + 12, y + 36, 480, 89), toast.Text, ui.Body);
            // The button opens the menu directly on the add-on that raised this toast.
            if (GUI.Button(new Rect(x + 12, y + 125, 480, 32), CoreText.Get("window.view") + plugin.ToggleKey, ui.Button)) { plugin.Selected = toast.Id; plugin.SetVisible(true); }
        }
    }

    public void Dispose() { ui.Dispose(); toasts.Clear(); }

    private sealed class Toast { internal string Id = "", Text = ""; internal float Until; }
}
