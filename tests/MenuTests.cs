/*
 * Drives the in-game menu through the PluginTest harness. Game components are spawned before Load
 * so the plugin can find them, and input goes through Press and Click. Engine.Frame and Engine.Run
 * advance time. Results are read from the drawn text, game component fields, the cursor state and
 * the saved config file.
 */
using System;
using System.IO;
using Photon.Realtime;
using Stubs;
using UnityEngine;
using Xunit;

namespace Welvavia.REPO.Core.Tests;

public class MenuTests : PluginTest
{
    [Fact]
    public void F7OpensAndHoldsInputEscapeClosesAndRestoresTheCursor()
    {
        // These components receive the input-blocking timers checked in the tuple below.
        var director = Spawn<GameDirector>(); var player = Spawn<PlayerController>(); var aim = Spawn<CameraAim>(); var cursor = Spawn<CursorManager>();
        Load(); Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
        // F7 is ignored while the game reports active text input, so typing in a game text field
        // cannot open the menu.
        Game.TextInputActive = true; Press(KeyCode.F7);
        Assert.False(CoreApi.IsOpen);
        Game.TextInputActive = false; Press(KeyCode.F7);
        Assert.True(CoreApi.IsOpen);
        // Opening sets every blocking timer to .15 and unlocks and shows the cursor. Escape closes
        // the menu and restores the locked, hidden state from before it opened.
        Assert.Equal((.15f, .15f, .15f, true, .15f), (director.disableInputTimer, director.disableEscMenuTimer, player.inputDisableTimer, aim.overrideAimStop, cursor.unlockTimer));
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
        Press(KeyCode.Escape);
        Assert.False(CoreApi.IsOpen);
        Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
    }

    [Fact]
    public void AddonTabPausesOnErrorAndFailingHomeSectionIsDropped()
    {
        Load();
        bool fail = false; int homeCalls = 0;
        // The page throws only while fail is set, which lets the test break the tab and then
        // recover it.
        Addon("a.alpha", "Alpha", ui => { if (fail) throw new InvalidOperationException("broken"); GUILayout.Label("Alpha page", ui.Body); });
        Addon("b.beta", "Beta");
        // DrawHome always throws. After one frame it has been called once, and the home page shows
        // an error note in its place.
        Plugin.Catalog.Find("b.beta").Definition.DrawHome = _ => { homeCalls++; throw new InvalidOperationException("home broken"); };
        Press(KeyCode.F7); Engine.Frame();
        Assert.Equal(1, homeCalls);
        Assert.True(Shows("NM_Core_REPO 2.10.1  ·  2 Add-ons"));
        Assert.True(Shows("This add-on reported a display error."));
        Click("Alpha"); Engine.Frame();
        Assert.True(Shows("Alpha page"));
        // Two frames with a throwing page pause the tab. Its text stays hidden until Retry display
        // is clicked with the fault cleared.
        fail = true; Engine.Frame(); Engine.Frame();
        Assert.True(Shows("Alpha: display paused")); Assert.False(Shows("Alpha page"));
        fail = false; Click("Retry display"); Engine.Frame();
        Assert.True(Shows("Alpha page"));
    }

    [Fact]
    public void ToastsShowWhileClosedEvictTheOldestAndOpenTheirAddon()
    {
        Load();
        AddonHandle Make(string id, string name) => Addon(id, name, ui => GUILayout.Label(name + " page", ui.Body));
        var one = Make("a.one", "Alpha"); var two = Make("b.two", "Bravo"); var three = Make("c.three", "Charlie"); var four = Make("d.four", "Delta");
        // At most three toasts show at once. Brief note, given 1, is still visible after 1.5 s,
        // while Long note, given 60, outlasts it.
        one.Notify("First note"); two.Notify("Brief note", 1); three.Notify("Long note", 60); Engine.Run(1.5f);
        Assert.True(Shows("Alpha") && Shows("First note") && Shows("Brief note") && Shows("Long note"));
        // A fourth toast evicts the oldest one, First note.
        four.Notify("Fourth note"); Engine.Frame();
        Assert.False(Shows("First note")); Assert.True(Shows("Fourth note"));
        Engine.Run(1);
        Assert.False(Shows("Brief note")); Assert.True(Shows("Long note"));
        // The toast's View button opens the menu on Charlie, the add-on behind Long note.
        Click("View · F7"); Engine.Frame();
        Assert.True(CoreApi.IsOpen); Assert.True(Shows("Charlie page"));
        // Long note is no longer shown after closing the menu and 28 more seconds, although it was
        // given 60.
        Press(KeyCode.Escape); Engine.Run(28);
        Assert.False(Shows("Long note"));
    }

    [Fact]
    public void GameLocaleTurnsGermanAndEnglishOverridesAndIsSaved()
    {
        var manager = Spawn<LocalizationManager>();
        // The game's locale drives the menu language until a language is clicked. That choice is
        // saved as Sprache = English in the core's config file.
        manager.Locales["en"] = new LocaleAsset(); manager.Locales["de"] = new LocaleAsset(); manager.SetLocale("en");
        // The error is reported under English but shown in whatever language is active when it is
        // drawn.
        Load(); CoreRuntime.Report("test.task", new Exception("bad"));
        manager.SetLocale("de"); Press(KeyCode.F7);
        Assert.True(Shows("DEINE ADD-ONS"));
        Assert.True(Shows("test.task: Verarbeitung fehlgeschlagen. Funktion pausiert bis zum Neustart. bad"));
        Click("English"); Engine.Frame();
        Assert.True(Shows("YOUR ADD-ONS"));
        Assert.True(Shows("test.task: Processing failed. Feature paused until restart. bad"));
        Assert.Contains("Sprache = English", File.ReadAllLines(Path.Combine(ConfigFolder, "welvavia.repo.core.cfg")));
    }

    [Fact]
    public void SessionShowsRoleHostCoreAndMapAndCountsChanges()
    {
        var run = Spawn<RunManager>(); var game = Spawn<GameManager>();
        // Outside a level the session reads Menu · No map loaded, and the in-game line starting
        // "NM · " is not drawn.
        Load(); Engine.Run(.6f);
        Assert.Equal("Menu · No map loaded", CoreApi.Session.Description); Assert.False(Shows("NM · "));
        var context = CoreApi.Context;
        // Loading a level raises Context.Scene by one; joining a host as client raises
        // Context.Lobby by one.
        run.levelCurrent = new Level { NarrativeName = "Academy" }; Engine.LoadScene("Level"); Engine.Run(.6f);
        Assert.True(Shows("NM · Single player · Academy"));
        Assert.Equal(context.Scene + 1, CoreApi.Context.Scene);
        var master = new Player(5, "Host");
        // The host's presence property carries the encoded mod list, which supplies the host's
        // core version shown in the line.
        master.CustomProperties["nm.core.presence.v1"] = PeerProtocol.Encode(new[] { new PeerMod { Id = "welvavia.repo.core", Name = "NM Core", Version = "2.10.1" } });
        game.gameMode = 1; Cloud.JoinAsClient(master); Engine.Run(1.5f);
        Assert.True(Shows("NM · Client · Host with NM Core 2.10.1 · Academy"));
        Assert.Equal(context.Lobby + 1, CoreApi.Context.Lobby);
        Press(KeyCode.F7);
        // While the menu is open the in-game line is hidden and the same text appears inside the
        // menu. Clicking the option turns the in-game line off, so it stays hidden after closing.
        Assert.True(Shows("Client · Host with NM Core 2.10.1 · Academy")); Assert.False(Shows("NM · "));
        Click("Show role and map in game"); Press(KeyCode.Escape);
        Assert.False(Shows("NM · "));
    }
}
