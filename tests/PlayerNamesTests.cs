/*
 * Drives a name plate above another player through the F7 menu and checks when it stays shown. It
 * stays shown only when the always-show option is on, the player is within the typed range and the
 * current level is not the shop. Each check resets the plate's show timer to one second and lets
 * three seconds pass. The first assertion shows that a plate left alone is hidden by then.
 */
using Stubs;
using UnityEngine;
using Xunit;

namespace Welvavia.REPO.Core.Tests;

public class PlayerNamesTests : PluginTest
{
    [Fact]
    public void NamesStayShownWithinRangeOutsideTheShop()
    {
        // Separate Level objects keep the starting level apart from the shop; later assigning
        // levelShop to levelCurrent is what puts the run in the shop.
        var run = Spawn<RunManager>(); run.levelCurrent = new Level(); run.levelShop = new Level();
        Spawn<PlayerController>();
        // The other player sits 10 units away, which drives the range checks: a range of 20 keeps
        // it shown, 5 hides it, and 50 shows it again.
        var other = Spawn<PlayerAvatar>(); other.transform.position = new Vector3(0, 0, 10);
        var plate = Spawn<WorldSpaceUIPlayerName>(); plate.playerAvatar = other;
        Load(); Press(KeyCode.F7);
        bool ShownAfterSeconds() { plate.showTimer = 1; Engine.Run(3); return plate.shown; }
        Assert.False(ShownAfterSeconds());
        Click("Always show names above players");
        Assert.True(ShownAfterSeconds());
        // Typing letters into the range field still leaves 20 in the field after Apply, and the
        // name stays shown.
        Engine.Type("20", "abc"); Click("Apply"); Engine.Frame();
        Assert.True(Shows("20")); Assert.True(ShownAfterSeconds());
        Engine.Type("20", "5"); Click("Apply");
        Assert.False(ShownAfterSeconds());
        Engine.Type("5", "50"); Click("Apply");
        run.levelCurrent = run.levelShop;
        Assert.False(ShownAfterSeconds());
        run.levelCurrent = new Level();
        Assert.True(ShownAfterSeconds());
        Click("Always show names above players");
        Assert.False(ShownAfterSeconds());
    }
}
