/*
 * Unit tests for rules that need no loaded plug-in: building and cleaning lobby prefixes, the peer
 * mod-list text format, the retry schedule for peers with missing data, and the session
 * description text.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Welvavia.REPO.Core.Tests;

public class RuleTests
{
    [Fact]
    public void PrefixTextBuildsAndCleans()
    {
        // With the tag on, [NM] comes first, then the given extra prefixes, then the name.
        Assert.Equal("[NM] [GER] My Lobby", PrefixText.Build("My Lobby", new HashSet<string>(), true, new[] { "[GER]" }));
        // With the tag off, [NM] and the prefixes in the set are removed, but a prefix outside the
        // set such as [EU] is kept.
        Assert.Equal("[EU] My Lobby", PrefixText.Build("[EU] [NM] [GER] My Lobby", new HashSet<string> { "[NM]", "[GER]" }, false, new string[0]));
        // Building from an already-prefixed name gives the same text, so repeated builds don't
        // stack prefixes.
        Assert.Equal("[NM] [GER] My Lobby", PrefixText.Build("[NM] [GER] My Lobby", new HashSet<string> { "[NM]", "[GER]" }, true, new[] { "[GER]" }));
        // EU is still added although the name starts with EUROPE, and removing it below leaves
        // EUROPE intact.
        Assert.Equal("[NM] EU EUROPE Night", PrefixText.Build("EUROPE Night", new HashSet<string> { "EU" }, true, new[] { "EU" }));
        Assert.Equal("EUROPE Night", PrefixText.Build("[NM] EU EUROPE Night", new HashSet<string> { "EU" }, false, new string[0]));
        // Clean trims spaces and line breaks and drops angle brackets but keeps square brackets.
        Assert.Equal("[b]", PrefixText.Clean(" <[b]>\n "));
        // Cleaned text is cut to 80 characters: 100 x's come back as 80.
        Assert.Equal(80, PrefixText.Clean(new string('x', 100)).Length);
        Assert.Equal("", PrefixText.Clean(null));
    }

    [Fact]
    public void PeerProtocolRoundTripsAndRefusesMalformed()
    {
        var mods = new[] { new PeerMod { Id = "welvavia.repo.core", Name = "NM Core", Version = "2.10.1" }, new PeerMod { Id = "a.b", Name = "A", Version = "1" } };
        var back = PeerProtocol.Decode(PeerProtocol.Encode(mods));
        Assert.Equal(new[] { "welvavia.repo.core|NM Core|2.10.1", "a.b|A|1" }, back.Select(m => m.Id + "|" + m.Name + "|" + m.Version));
        // Decode returns null, not a partial list, for a record with only two fields, for an empty
        // first field and for empty input.
        Assert.Null(PeerProtocol.Decode("a\tb"));
        Assert.Null(PeerProtocol.Decode(" \tb\tc"));
        Assert.Null(PeerProtocol.Decode(""));
        // With 2.0 as the third version, 2.0 passes and 1.0 does not; with a null third version,
        // 1.0 passes.
        Assert.True(PeerProtocol.Current("2.0", "1.0", "2.0"));
        Assert.False(PeerProtocol.Current("1.0", "1.0", "2.0"));
        Assert.True(PeerProtocol.Current("1.0", "1.0", null));
    }

    [Fact]
    public void PeerRetryAsksOnceAfterTwoMinutesForMissingData()
    {
        var retry = new PeerRetry();
        // Actors 2 and 3 join at time 0 and actor 4 joins at 10; each becomes due 120 seconds
        // after its join.
        retry.Join(2, 0); retry.Join(3, 0); retry.Join(4, 10);
        Assert.Empty(retry.Due(119, _ => false));
        // At 120 only actor 2 is returned, because the check reports actor 3's data as present.
        // Neither actor comes back at 125, so each one is asked at most once.
        Assert.Equal(new[] { 2 }, retry.Due(120, actor => actor == 3));
        Assert.Empty(retry.Due(125, _ => false));
        // Actor 4 becomes due at 130, which is 120 seconds after its join at 10.
        Assert.Equal(new[] { 4 }, retry.Due(130, _ => false));
    }

    [Fact]
    public void SessionDescriptionFollowsRoleAndLanguage()
    {
        // A client's description names the host's Core version; with an empty version the host
        // shows as not confirmed.
        Assert.Equal("Client · Host with NM Core 2.10.1 · Shop", new SessionInfo("Mitspieler", "Shop", "Shop", "2.10.1", false, true, 1).Description);
        Assert.Equal("Client · Host Core not confirmed · Shop", new SessionInfo("Mitspieler", "Shop", "Shop", "", false, true, 1).Description);
        // Selecting a language changes the current session text; the finally block switches back
        // to Automatic so later tests see the default wording.
        CoreText.Select(CoreLanguage.Deutsch, null);
        try { Assert.Equal("Menü · Keine Map geladen", CoreSession.Current.Description); }
        finally { CoreText.Select(CoreLanguage.Automatic, null); }
    }
}
