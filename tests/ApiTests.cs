/*
 * Exercises the core's public add-on surface through the PluginTest harness. Most tests call Load
 * to start the plugin, register add-ons with the Addon helper, and drive the menu with Press and
 * Click. They then check the results of CoreApi, CoreServices, CoreRuntime and CoreTraffic, the
 * drawn text through Shows, and the captured log through Logged. ChangeGate, CombatText and
 * NmSignature are called directly, with no plugin loaded.
 */
using System;
using System.IO;
using System.Linq;
using Stubs;
using UnityEngine;
using Welvavia.Security;
using Xunit;

namespace Welvavia.REPO.Core.Tests;

public class ApiTests : PluginTest
{
    /// <summary>
    /// Counts the captured log lines that contain the text, so a test can prove an add-on's
    /// exception is logged once even when the failing call repeats.
    /// </summary>
    static int Logged(string text) => Loader.Log.Count(line => line.Contains(text));

    [Fact]
    public void AddonApiChecksRegistersListsOpensAndRemoves()
    {
        Load();
        // A definition built directly, without the Addon helper, is refused. The rejection is also
        // kept and shown in the menu that F7 opens next.
        var unsigned = Assert.Throws<InvalidOperationException>(() => CoreApi.Register(new AddonDefinition("un.signed", "Unsigned", "1.0", "", _ => { })));
        Assert.StartsWith("NM Core: A signed add-on is required. un.signed: ", unsigned.Message);
        Press(KeyCode.F7);
        Assert.True(Shows("Registration rejected: un.signed"));

        // The add-ons are registered in reverse display order and alpha is lowercase, so the list
        // check below shows a name sort that ignores case: alpha comes before Zeta.
        var zeta = Addon("z.addon", "Zeta"); var alpha = Addon("a.addon", "alpha");
        // Ids collide regardless of case, so Z.ADDON is refused as a duplicate of z.addon.
        Assert.Throws<InvalidOperationException>(() => Addon("Z.ADDON", "Other"));
        // The trailing 2 is refused with NotSupportedException even though the owner is set to
        // this test assembly.
        Assert.Throws<NotSupportedException>(() => Plugin.Catalog.Register(new AddonDefinition("m.two", "Two", "1", "", _ => { }, 2) { VerifiedOwner = typeof(ApiTests).Assembly }));
        Assert.Throws<ArgumentException>(() => Addon("has space", "Space"));
        Assert.Equal(new[] { "alpha", "Zeta" }, CoreApi.GetLoadedAddons().Select(d => d.Name));

        // F7 toggles, so this press closes the menu opened above.
        Press(KeyCode.F7); Assert.False(CoreApi.IsOpen);
        // An unknown id returns false and leaves the menu closed, while a known id opens it with
        // that add-on's tab selected.
        Assert.False(CoreApi.OpenAddon("no.such")); Assert.False(CoreApi.IsOpen);
        Assert.True(CoreApi.OpenAddon("z.addon")); Assert.True(CoreApi.IsOpen);
        Assert.Equal("z.addon", Plugin.Selected);

        // Index 0 is alpha, the first entry in sorted order.
        var definition = CoreApi.GetLoadedAddons()[0];
        // A delegate bound to string.ToString is refused, while the lambda on the next line is
        // accepted and its result becomes the listed name.
        Assert.Throws<InvalidOperationException>(() => definition.NameProvider = "Foreign".ToString);
        definition.NameProvider = () => "Alpha Named";
        Assert.Equal("Alpha Named", CoreApi.GetLoadedAddons()[0].Name);

        // Zeta's provider returns only whitespace, alpha's returns a real note and b.addon's
        // throws. Only the non-blank note survives, so the result is the single entry "note k".
        zeta.SetContextProvider("topic.v1", key => " ");
        alpha.SetContextProvider("topic.v1", key => "note " + key);
        var broken = Addon("b.addon", "Broken"); broken.SetContextProvider("topic.v1", _ => throw new Exception("note failed"));
        Assert.Equal(new[] { "note k" }, CoreApi.GetContextNotes("topic.v1", "k"));
        // The repeat query calls the failing provider again, yet the log count stays at 1.
        CoreApi.GetContextNotes("topic.v1", "k");
        Assert.Equal(1, Logged("Addon b.addon: System.Exception: note failed"));

        // Disposing unregisters the add-on. Disposing the same stale handle after z.addon is
        // registered again leaves the new Zeta 2 entry in place.
        zeta.Dispose();
        Assert.Null(Plugin.Catalog.Find("z.addon"));
        Addon("z.addon", "Zeta 2"); zeta.Dispose();
        Assert.Equal("Zeta 2", Plugin.Catalog.Find("z.addon").Definition.Name);
    }

    [Fact]
    public void ServicesOnlyForTheirAddonsAndPrefixRowShown()
    {
        Load();
        var other = Addon("some.addon", "Tagger");
        // Offset and upgrade-history services are refused for an add-on with an unrelated id. Only
        // the ids used below are accepted.
        Assert.Throws<InvalidOperationException>(() => CoreServices.RegisterOffsets(other, r => new OffsetResult(true, true, 1)));
        Assert.Throws<InvalidOperationException>(() => CoreServices.RegisterUpgradeHistory(other, _ => new UpgradeHistorySnapshot()));

        var host = Addon("welvavia.repo.hosttools", "Host Tools");
        // The provider adds the stat name's length to the actual value: 10 + "health".Length = 10
        // + 6 = 16.
        CoreServices.RegisterOffsets(host, r => new OffsetResult(true, true, r.Actual + r.Stat.Length));
        var result = CoreServices.GetOffset(new OffsetRequest("save", "player", "health", 10));
        Assert.True(result.Ready && result.Known); Assert.Equal(16, result.Offset);
        // Once the provider throws, requests come back not ready. The repeated call shows the
        // error is logged once, not once per call.
        CoreServices.RegisterOffsets(host, r => throw new Exception("offset failed"));
        Assert.False(CoreServices.GetOffset(new OffsetRequest("save", "player", "health", 10)).Ready);
        Assert.False(CoreServices.GetOffset(new OffsetRequest("save", "player", "health", 10)).Ready);
        Assert.Equal(1, Logged("Addon welvavia.repo.hosttools: System.Exception: offset failed"));

        var share = Addon("welvavia.repo.upgradeshare", "Upgrade Share");
        var snapshot = new UpgradeHistorySnapshot();
        // The snapshot is served only while the registering add-on lives; after Dispose the same
        // lookup returns null.
        CoreServices.RegisterUpgradeHistory(share, id => id == "player" ? snapshot : null);
        Assert.Same(snapshot, CoreServices.GetUpgradeHistory("player"));
        share.Dispose();
        Assert.Null(CoreServices.GetUpgradeHistory("player"));

        // Prefixes are not limited to particular ids. The menu draws the tag on the row right
        // after the add-on's name.
        CoreServices.RegisterLobbyPrefix(other, "[TAG]");
        Press(KeyCode.F7);
        var row = Engine.Drawn.IndexOf("[TAG]");
        Assert.Equal("Tagger", Engine.Drawn[row - 1]);
    }

    [Fact]
    public void FailingTaskIsPausedAndShown()
    {
        Load();
        int runs = 0;
        void Task() { runs++; throw new Exception("task failed"); }
        // Run returns false when the task throws. The second call also returns false without
        // running the task, so runs stays 1.
        Assert.False(CoreRuntime.Run("test.task", Task));
        Assert.False(CoreRuntime.Run("test.task", Task));
        Assert.Equal(1, runs);
        // A MissingMethodException is reported as an incompatible interface rather than as a
        // processing failure.
        CoreRuntime.Run("test.compat", () => throw new MissingMethodException("gone"));
        Press(KeyCode.F7);
        Assert.True(Shows("test.task: Processing failed. Feature paused until restart. task failed"));
        Assert.True(Shows("test.compat: Game/mod interface is incompatible"));
    }

    [Fact]
    public void TrafficSummarySortedInActiveLanguage()
    {
        Load();
        // Recording without a byte count counts a message with 0 bytes. The two apitest.b calls
        // add up to 2 messages and 10 + 5 = 15 bytes, and apitest.a is listed first.
        CoreTraffic.Record("apitest.b", 10); CoreTraffic.Record("apitest.a"); CoreTraffic.Record("apitest.b", 5);
        Assert.Contains("apitest.a: 1 messages, 0 recorded payload bytes (excluding protocol overhead; 0 = not recorded); apitest.b: 2 messages, 15 recorded", CoreTraffic.Summary());
        // Choosing Deutsch in the menu switches the summary text as well.
        Press(KeyCode.F7); Click("Deutsch");
        Assert.Contains("apitest.b: 2 Nachrichten, 15 erfasste Nutzdaten-Bytes", CoreTraffic.Summary());
    }

    [Fact]
    public void HelpersGateCleanAndListPlugins()
    {
        // Values never sent are due. After Sent at time 10 with an interval of 5, equal values,
        // including the nested array, are held back at 14 but due again at 15, and also at 9,
        // before the send. Any changed element, top-level or nested, makes them due at once.
        var gate = new ChangeGate();
        Assert.True(gate.Due(new object[] { 1 }, 0, 5));
        gate.Sent(new object[] { 1, new object[] { "a" } }, 10);
        Assert.False(gate.Due(new object[] { 1, new object[] { "a" } }, 14, 5));
        Assert.True(gate.Due(new object[] { 1, new object[] { "b" } }, 14, 5));
        Assert.True(gate.Due(new object[] { 2, new object[] { "a" } }, 14, 5));
        Assert.True(gate.Due(new object[] { 1, new object[] { "a" } }, 15, 5));
        Assert.True(gate.Due(new object[] { 1, new object[] { "a" } }, 9, 5));

        // Clean trims whitespace and strips the angle brackets and the (Clone) suffix. It returns
        // the default for null, or the given fallback when nothing is left, and caps the result at
        // 100 characters.
        Assert.Equal("Huntsman", CombatText.Clean(" <Huntsman>(Clone)\n"));
        Assert.Equal("Unbekannt", CombatText.Clean(null));
        Assert.Equal("x", CombatText.Clean("(Clone)", "x"));
        Assert.Equal(100, CombatText.Clean(new string('a', 120)).Length);

        Load();
        // With nothing else loaded, the local plugin list holds only the core itself.
        var plugin = Assert.Single(CoreApi.GetLocalPlugins());
        Assert.Equal("welvavia.repo.core NM_Core_REPO 2.10.1", plugin.Id + " " + plugin.Name + " " + plugin.Version);
    }

    [Fact]
    public void SignatureRefusesMissingMalformedAndForgedSidecars()
    {
        // Verify is tried against three broken cases in turn: no sidecar, a sidecar of three
        // arbitrary lines, and a well-formed claim with a signature never made for it. Each throws
        // InvalidDataException with a different message.
        var dll = Path.Combine(Folder, "Addon.dll"); var sidecar = NmSignature.Sidecar(dll);
        File.WriteAllBytes(dll, new byte[] { 1, 2, 3 });
        Assert.Contains("fehlt", Assert.Throws<InvalidDataException>(() => NmSignature.Verify(dll)).Message);
        File.WriteAllText(sidecar, "a\nb\nc\n");
        Assert.Contains("format", Assert.Throws<InvalidDataException>(() => NmSignature.Verify(dll)).Message);
        var claim = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"Format\":1,\"PluginId\":\"a.b\"}"));
        File.WriteAllLines(sidecar, new[] { claim, Convert.ToBase64String(new byte[384]) });
        Assert.Contains("fehlgeschlagen", Assert.Throws<InvalidDataException>(() => NmSignature.Verify(dll)).Message);
    }
}
