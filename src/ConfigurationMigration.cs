/*
 * Binds a plugin's config entries, then fills each entry missing from its current file with the
 * value from a legacy plugin's .cfg, saving once at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;

namespace Welvavia.REPO.Core
{
    /// <summary>Carries settings over from a legacy plugin configuration file for entries not yet present.</summary>
    public static class ConfigurationMigration
    {
        public static void BindWithLegacy(ConfigFile target, string legacyPluginGuid, Action bindDefinitions)
        {
            // Rejects any character other than letters, digits, '.', '_' and '-' before the GUID
            // becomes a file name.
            if (legacyPluginGuid.Any(c => !char.IsLetterOrDigit(c) && c != '.' && c != '_' && c != '-')) throw new ArgumentException("Expected a plugin GUID.", nameof(legacyPluginGuid));
            // Read before binding, so entries already saved in the target file stay untouched.
            Dictionary<string, string> current = IniValues.Read(target.ConfigFilePath);
            Dictionary<string, string> legacy = IniValues.Read(Path.Combine(Paths.ConfigPath, legacyPluginGuid + ".cfg"));
            // Turning autosave off avoids a file write per migrated value; finally restores the
            // caller's setting.
            bool oldSave = target.SaveOnConfigSet; target.SaveOnConfigSet = false;
            try
            {
                bindDefinitions();
                foreach (ConfigEntryBase entry in target.Select(pair => pair.Value).ToArray())
                {
                    string key = IniValues.Key(entry.Definition.Section, entry.Definition.Key);
                    // Legacy values apply only to keys absent from the current file and non-null
                    // in the legacy file.
                    if (!current.ContainsKey(key) && legacy.TryGetValue(key, out string value) && value != null) entry.SetSerializedValue(value);
                }
                target.Save();
            }
            finally { target.SaveOnConfigSet = oldSave; }
        }
    }
}
