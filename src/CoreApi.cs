/*
 * Exposes the core plugin to addons: availability, language, panel state, session data, peer
 * versions, addon registration and catalog queries. Most members go through Runtime, which throws
 * when the plugin is not loaded, and many also assert the main thread. Registration checks the
 * calling assembly's signature and requires views and text providers to be declared in that
 * assembly. CoreLanguageService binds a persisted language choice, polls the game's localization
 * manager every half second, and passes the matching game locale code with the choice to
 * CoreText.Select.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine;

namespace Welvavia.REPO.Core
{
    /// <summary>
    /// Versioned collaboration surface for Welvavia.REPO. A dependent plugin
    /// must declare a BepInDependency on welvavia.repo.core so BepInEx loads
    /// this wrapper before its Awake runs.
    /// </summary>
    public static class CoreApi
    {
        public const string PluginGuid = "welvavia.repo.core";
        public const int ApiMajor = 1;
        public const string Version = "2.10.1";

        /// <summary>
        /// Throws instead of returning null, so callers learn early that the plugin dependency is
        /// missing.
        /// </summary>
        private static CorePlugin Runtime
        {
            get { return CorePlugin.Instance ?? throw new InvalidOperationException("NM_Core_REPO is not loaded. Declare a BepInDependency on welvavia.repo.core"); }
        }
        /// <summary>
        /// The one member that tests availability without throwing.
        /// </summary>
        public static bool IsAvailable { get { return CorePlugin.Instance != null; } }
        public static string Language { get { return CoreText.Language; } }
        public static string ToggleKey { get { return Runtime.ToggleKey; } }
        public static bool IsOpen { get { return Runtime.Visible; } }

        public static SessionInfo Session { get { return CoreSession.Current; } }
        public static GameContext Context { get { return CoreSession.ReadContext(); } }
        public static string GetPeerVersion(int actor, string pluginId) { Runtime.AssertMainThread(); return Runtime.Peers.VersionOf(actor, pluginId); }
        public static bool OpenAddon(string id)
        {
            Runtime.AssertMainThread();
            // An unknown id returns false and changes neither the selection nor visibility.
            if (Runtime.Catalog.Find(id) == null) return false;
            Runtime.Selected = id; Runtime.SetVisible(true); return true;
        }
        public static IReadOnlyList<LoadedPlugin> GetLocalPlugins() { Runtime.AssertMainThread(); return LocalPluginInventory.Snapshot; }
        /// <summary>
        /// NoInlining keeps GetCallingAssembly pointing at the registering addon.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AddonHandle Register(AddonDefinition definition)
        {
            Runtime.AssertMainThread();
            if (definition == null) throw new ArgumentNullException(nameof(definition));
            Assembly caller = Assembly.GetCallingAssembly();
            // Any exception from signature verification or the delegate checks is reported through
            // RejectAddon, then rethrown wrapped in InvalidOperationException with the original as
            // inner exception.
            try
            {
                Welvavia.Security.NmSignature.VerifyAddon(caller, definition.Id, definition.Version);
                // Providers and views must belong to the signed caller.
                if (definition.Draw.Method.DeclaringType?.Assembly != caller ||
                    (definition.DrawHome != null && definition.DrawHome.Method.DeclaringType?.Assembly != caller))
                    throw new InvalidDataException(CoreText.Get("api.unsignedview"));
                if ((definition.NameProvider != null && definition.NameProvider.Method.DeclaringType?.Assembly != caller) ||
                    (definition.DescriptionProvider != null && definition.DescriptionProvider.Method.DeclaringType?.Assembly != caller))
                    throw new InvalidDataException(CoreText.Get("api.provider"));
                // Set only after every check passed, just before the catalog stores the
                // definition.
                definition.VerifiedOwner = caller;
                return Runtime.Catalog.Register(definition);
            }
            catch (Exception exception) { Runtime.RejectAddon(definition.Id, exception); throw new InvalidOperationException(CoreText.Get("api.signature") + definition.Id + ": " + exception.Message, exception); }
        }
        /// <summary>
        /// Copies into a read-only array, so later registrations do not change a list already
        /// returned.
        /// </summary>
        public static IReadOnlyList<AddonDefinition> GetLoadedAddons() { Runtime.AssertMainThread(); return Array.AsReadOnly(Runtime.Catalog.Entries.Select(e => e.Definition).ToArray()); }
        public static IReadOnlyList<string> GetContextNotes(string topic, string key) { Runtime.AssertMainThread(); return Array.AsReadOnly(Runtime.Catalog.GetNotes(topic, key)); }
    }

    /// <summary>Automatic, persisted and immediately refreshed Core language selection.</summary>
    internal sealed class CoreLanguageService : IDisposable
    {
        private readonly ConfigEntry<CoreLanguage> selection;
        private LocalizationManager manager;
        private LocaleAsset locale;
        private float nextCheck;
        /// <summary>
        /// Null means the active game locale has not been matched to a code yet.
        /// </summary>
        private string gameCode;

        internal CoreLanguageService(ConfigFile config)
        {
            // The constructor's Tick always refreshes, because nextCheck starts at zero and
            // gameCode is still null.
            selection = config.Bind("Bedienung", "Sprache", CoreLanguage.Automatic, CoreText.Help("language.config"));
            selection.SettingChanged += SelectionChanged;
            Tick();
        }

        internal void Tick()
        {
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.5f;
            LocalizationManager current = LocalizationManager.instance;
            // When the manager instance changes, the refresh callback moves to the new one and the
            // text is reselected at once.
            if (!ReferenceEquals(manager, current)) { if (manager) manager.RemoveLocalizationChangedCallback(Refresh); manager = current; if (manager) manager.AddLocalizationChangedCallback(Refresh); Refresh(); return; }
            // Also refreshes when the active locale changed or no code was found, so with no
            // manager this repeats every half second.
            if (!ReferenceEquals(locale, manager ? manager.ActiveLocale : null) || gameCode == null) Refresh();
        }
        private void SelectionChanged(object sender, EventArgs e) { CoreText.Select(selection.Value, gameCode); }
        private void Refresh()
        {
            locale = manager ? manager.ActiveLocale : null;
            gameCode = null;
            // Finds the key of the active locale by identity in the manager's locale map.
            if (manager && locale) foreach (var pair in manager.Locales) if (ReferenceEquals(pair.Value, locale)) { gameCode = pair.Key; break; }
            CoreText.Select(selection.Value, gameCode);
        }

        internal void Draw(AddonUi ui)
        {
            GUILayout.Label(CoreText.Get("language.title"), ui.Heading);
            GUILayout.BeginHorizontal();
            // finally keeps BeginHorizontal and EndHorizontal paired even if a Pick throws.
            try { Pick(CoreLanguage.Automatic, CoreText.Get("language.auto"), ui); Pick(CoreLanguage.Deutsch, "Deutsch", ui); Pick(CoreLanguage.English, "English", ui); }
            finally { GUILayout.EndHorizontal(); }
            GUILayout.Label(CoreText.Format("language.active", CoreText.Language == "de" ? "Deutsch" : "English"), ui.Small);
            GUILayout.Label(CoreText.Get("language.help"), ui.Small);
            GUILayout.Space(12);
        }
        private void Pick(CoreLanguage value, string label, AddonUi ui)
        {
            // The current choice is marked and drawn selected; clicking it does nothing, and a new
            // value fires SettingChanged, which reselects the text.
            if (GUILayout.Button((selection.Value == value ? "✓ " : "") + label, selection.Value == value ? ui.Selected : ui.Button, GUILayout.Width(190)) && selection.Value != value) selection.Value = value;
        }
        public void Dispose()
        {
            selection.SettingChanged -= SelectionChanged;
            if (manager) manager.RemoveLocalizationChangedCallback(Refresh);
            // Leaves CoreText on automatic selection with no game code.
            manager = null; locale = null; CoreText.Select(CoreLanguage.Automatic, null);
        }
    }
}
