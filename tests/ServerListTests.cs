/*
 * Loads the plug-in, hosts rooms through Cloud and checks the server-list marker. A visible room
 * gets the Core version under the key and lists that key in the lobby. The marker is removed when
 * the setting is off, and a hidden room never gets it. Listed rows whose room carries the key get
 * a colored [NM] tag before the name.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using Stubs;
using TMPro;
using Xunit;

namespace Welvavia.REPO.Core.Tests;

public class ServerListTests : PluginTest
{
    const string Key = "nm.core.server.v1";

    [Fact]
    public void PublicLobbyIsMarkedAndListedRowsShowIt()
    {
        Load();
        var room = Cloud.Host("My Lobby");
        // Each 1.5-second wait gives the plug-in time to update the room properties before the
        // assertion.
        Engine.Run(1.5f);
        Assert.Equal("2.10.1", room.CustomProperties[Key]);
        Assert.Contains(Key, room.PropertiesListedInLobby);
        Plugin.Config.Bind("Lobby", "ServerlisteMarkierung", true).Value = false;
        Engine.Run(1.5f);
        Assert.Null(room.CustomProperties[Key]);
        // The hidden room is created while marking is off and marking is turned on afterwards, so
        // a missing key comes from visibility alone.
        var hidden = Cloud.Host("Private", visible: false);
        Plugin.Config.Bind("Lobby", "ServerlisteMarkierung", true).Value = true;
        Engine.Run(1.5f);
        Assert.Null(hidden.CustomProperties[Key]);

        TextMeshProUGUI Row(string name) { var row = Spawn<MenuElementServer>(); row.roomName = name; row.textName = Spawn<TextMeshProUGUI>(); row.textName.text = name; return row.textName; }
        var marked = Row("A"); var plain = Row("B");
        Cloud.ListRooms(new RoomInfo("A", new Hashtable { [Key] = "2.10.1" }), new RoomInfo("B", null));
        Engine.Run(3);
        Assert.Equal("<color=#66F2D9>[NM]</color> A", marked.text);
        Assert.Equal("B", plain.text);
    }
}
