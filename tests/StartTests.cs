/*
 * Checks start-up: loading logs the ready line and writes the settings file with the toggle key
 * under its section. Values from the legacy settings file fill only the keys that the current file
 * lacks.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Stubs;
using Xunit;

namespace Welvavia.REPO.Core.Tests;

public class StartTests : PluginTest
{
    [Fact]
    public void LoadingLogsReadyAndWritesSettings()
    {
        Load();
        Assert.Contains("[Info   :NM_Core_REPO] NM_Core_REPO API v1 ready. F7 opens the addon menu.", Loader.Log);
        var lines = File.ReadAllLines(Path.Combine(ConfigFolder, "welvavia.repo.core.cfg")).ToList();
        Assert.True(lines.IndexOf("[Bedienung]") < lines.IndexOf("Taste = F7"));
    }

    [Fact]
    public void LegacySettingsFillOnlyMissingKeys()
    {
        File.WriteAllText(Path.Combine(ConfigFolder, "zenvito.repo.statwatch.cfg"), "[Bedienung]\nTaste = F8\n");
        Load();
        Assert.Equal("F8", CoreApi.ToggleKey);
        // The legacy file with F8 is still present, so F9 winning shows that the current file's
        // value takes priority.
        Engine.Reset();
        File.WriteAllText(Path.Combine(ConfigFolder, "welvavia.repo.core.cfg"), "[Bedienung]\nTaste = F9\n");
        Load();
        Assert.Equal("F9", CoreApi.ToggleKey);
        var config = new ConfigFile(Path.Combine(ConfigFolder, "other.cfg"), false);
        // A legacy name containing a relative path part is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => ConfigurationMigration.BindWithLegacy(config, "../zenvito", () => { }));
    }
}
