/*
 * Drives hearth marks through the shared host and reads the outcome from hover text, stored
 * values, component state and the console lines the host prints. Marks are placed on the x axis,
 * so with the default 15 m range, marks 10 or 15 m apart join one network and marks 100 m apart
 * stay separate. Output() and Banners() both drain the console, so each check sees only text
 * printed since the previous read.
 */
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

public class HearthMarkTests : HostTests
{
    public HearthMarkTests(HostFixture fixture) : base(fixture)
    {
    }

    [Fact]
    public void Hover_ShowsStateActionsDelayRangeAndConnections_AndTheDisabledHint()
    {
        // With the default 15 m range these two marks link, so the first mark's hover counts 2
        // connected marks.
        BrivovelHearthMark first = PlaceMark(0f, 0f);
        BrivovelHearthMark second = PlaceMark(10f, 0f);

        string hover = first.GetHoverText();
        foreach (string part in new[] { "Hearth mark <color=orange><b>(On)", "Set name", "] Disable", "Show area marker", "Set message delay : <color=yellow><b>10m", "Adjust range : <color=yellow><b>15/50m", "Connected marks: 2" })
            Assert.Contains(part, hover);

        // Shift-use switches the whole network off, as the shift-use test shows, so the first mark
        // loses its count as well.
        Use(second, shift: true);
        hover = second.GetHoverText();
        Assert.Contains("(Off)", hover);
        Assert.Contains("] Enable", hover);
        Assert.Contains("Switched off: shows no banner and joins no network.", hover);
        Assert.DoesNotContain("Connected marks", first.GetHoverText());
    }

    [Fact]
    public void InsideAnotherPlayersWard_HoverSaysNoAccess_AndUseDoesNothing()
    {
        // The guard stone at the origin covers the mark 5 m away. Both plain use and shift use
        // report handled, yet neither opens a prompt nor switches the mark off.
        Host.Place("guard_stone", 0f, 0f);
        BrivovelHearthMark mark = PlaceMark(5f, 0f);

        Assert.Equal("Hearth mark\nYou have no access here", mark.GetHoverText());
        Assert.True(Use(mark));
        Assert.True(Use(mark, shift: true));
        Assert.DoesNotContain("[Text box]", Output());
        Assert.True(mark.IsEnabled());
    }

    [Fact]
    public void Naming_StoresTheNameOnEveryConnectedEnabledMark()
    {
        // This mark is switched off and sits about 7.07 m from chain[0], inside its 15 m range, so
        // it shows that a disabled mark takes no name even when in reach.
        BrivovelHearthMark disabled = PlaceMark(5f, 5f);
        Use(disabled, shift: true);
        BrivovelHearthMark[] chain = { PlaceMark(0f, 0f), PlaceMark(10f, 0f), PlaceMark(20f, 0f) };

        Use(chain[0]);
        Assert.Contains("[Text box] Area name: ", Output());
        // The surrounding spaces are trimmed before the name is stored.
        Type(" Home ");

        Assert.All(chain, mark => Assert.Equal("Home", mark.GetZoneNameRaw()));
        Assert.Equal(string.Empty, disabled.GetZoneNameRaw());
        Assert.Contains("[Center] Name set: Home", Output());
    }

    [Fact]
    public void Naming_RefusesAnEmptyName_AndCutsALongOne()
    {
        BrivovelHearthMark mark = PlaceMark(0f, 0f);

        Use(mark);
        // Blank input counts as empty once trimmed, and a 70-character name is cut to its first
        // 64.
        Type("   ");
        Assert.Contains("[Center] The name cannot be empty", Output());
        Assert.Equal(string.Empty, mark.GetZoneNameRaw());

        Use(mark);
        Type(new string('x', 70));
        Assert.Equal(new string('x', 64), mark.GetZoneNameRaw());
    }

    [Fact]
    public void JoiningNetworks_TheNewestNameWins()
    {
        BrivovelHearthMark west = PlaceMark(0f, 0f);
        BrivovelHearthMark east = PlaceMark(30f, 0f);
        Use(west);
        Type("Old");
        // Gives East's naming a later moment than West's, so New is the newest name.
        Thread.Sleep(5);
        Use(east);
        Type("New");

        // The bridge sits 15 m from each mark, within both ranges, and joins the two networks.
        // West keeps Old as its stored name, but every mark displays New.
        BrivovelHearthMark bridge = PlaceMark(15f, 0f);

        Assert.Equal("Old", west.GetZoneNameRaw());
        Assert.All(new[] { west, east, bridge }, mark => Assert.Equal("New", mark.GetDisplayName()));
    }

    [Fact]
    public void ShiftUse_SwitchesTheWholeNetworkOff_AndAMarkOnAgain_WithVisualsAndEffects()
    {
        BrivovelHearthMark[] chain = { PlaceMark(0f, 0f), PlaceMark(10f, 0f), PlaceMark(20f, 0f) };
        // Effect clones are counted before and after. Switching off three marks adds three, while
        // re-enabling chain[1] turns on only that mark and adds one.
        int disableEffects = Clones("vfx_ward_deactivate(Clone)");
        int enableEffects = Clones("vfx_ward_activate(Clone)");

        Use(chain[0], shift: true);
        Assert.All(chain, mark => Assert.False(mark.IsEnabled()));
        Assert.All(chain, mark => Assert.False(mark.m_enabledVisual.activeSelf));
        Assert.All(chain, mark => Assert.True(mark.m_disabledVisual.activeSelf));
        Assert.Equal(disableEffects + 3, Clones("vfx_ward_deactivate(Clone)"));
        Assert.Contains("[Center] Hearth mark disabled", Output());

        Use(chain[1], shift: true);
        Assert.True(chain[1].IsEnabled());
        Assert.True(chain[1].m_enabledVisual.activeSelf);
        Assert.False(chain[0].IsEnabled());
        Assert.Equal(enableEffects + 1, Clones("vfx_ward_activate(Clone)"));
        Assert.Contains("[Center] Hearth mark enabled", Output());
    }

    [Fact]
    public void AltUse_ShowsAndHidesTheAreaMarker_WhichStaysSo()
    {
        BrivovelHearthMark mark = PlaceMark(0f, 0f);

        // Hovering shows the marker briefly, and six frames later it is hidden again.
        mark.GetHoverText();
        Assert.True(mark.m_areaMarker.gameObject.activeSelf);
        Host.Frames(6);
        Assert.False(mark.m_areaMarker.gameObject.activeSelf);

        // Alt-use keeps the marker shown after the hover lapses, and the other Alt key hides it at
        // once.
        Use(mark, KeyCode.LeftAlt);
        Assert.Contains("[Center] Area marker shown", Output());
        mark.GetHoverText();
        Host.Frames(10);
        Assert.True(mark.m_areaMarker.gameObject.activeSelf);
        Assert.Contains("Hide area marker", mark.GetHoverText());

        Use(mark, KeyCode.RightAlt);
        Assert.Contains("[Center] Area marker hidden", Output());
        Assert.False(mark.m_areaMarker.gameObject.activeSelf);
    }

    [Fact]
    public void CtrlUse_SetsTheNetworksMessageDelay_AndRefusesBadMinutes()
    {
        BrivovelHearthMark first = PlaceMark(0f, 0f);
        BrivovelHearthMark second = PlaceMark(10f, 0f);

        Use(first, KeyCode.LeftControl);
        // The prompt prefills the current 10 minutes. An answer of 5 is stored as 300 seconds on
        // both marks of the network.
        Assert.Contains("[Text box] Message delay in minutes (1-1440): 10", Output());
        Type("5");
        Assert.Contains("[Center] Message delay set: 5m", Output());
        Assert.Equal(300f, first.GetMessageCooldownSeconds());
        Assert.Equal(300f, second.GetMessageCooldownSeconds());

        Use(first, KeyCode.LeftControl);
        Type("soon");
        Assert.Contains("[Center] The delay must be a number", Output());
        // 0.5 is refused as out of range rather than as a non-number, and 1441 is one past the
        // maximum. Neither changes the stored 300 seconds.
        foreach (string minutes in new[] { "0.5", "1441" })
        {
            Use(first, KeyCode.RightControl);
            Type(minutes);
            Assert.Contains("[Center] The delay must be between 1 and 1440 minutes", Output());
        }

        Assert.Equal(300f, second.GetMessageCooldownSeconds());
    }

    [Fact]
    public void RangeKeys_WhileHovering_StepTheRadiusBetween1And50_AndTriggerMarkerAndConnectionsFollow_AsOnEveryClient()
    {
        BrivovelHearthMark mark = PlaceMark(0f, 0f);
        BrivovelHearthMark other = PlaceMark(17f, 0f);

        // Two up-steps take the radius from 15 to 17, which reaches the mark 17 m away, so the
        // network grows to two. One down-step to 16 drops it again.
        Press(mark, KeyCode.Equals);
        Press(mark, KeyCode.KeypadPlus);
        Assert.Contains("[Center] Range 17m", Output());
        Assert.Equal(17f, mark.m_triggerCollider.radius);
        Assert.Equal(17f, mark.m_areaMarker.m_radius);
        Assert.Equal(2, mark.GetConnectedAreas(true).Count);

        Press(mark, KeyCode.Minus);
        Assert.Single(mark.GetConnectedAreas(true));

        // After three frames without a hover, the key press leaves the radius at 16.
        Host.Frames(3);
        Input.Press(KeyCode.Equals);
        Host.Frames(1);
        Assert.Equal(16f, mark.GetRadius());

        // 16 plus 40 steps would be 56 but stops at 50, and 60 steps down stop at 1.
        for (int i = 0; i < 40; i++)
            Press(mark, KeyCode.Equals);
        Assert.Equal(50f, mark.GetRadius());
        for (int i = 0; i < 60; i++)
            Press(mark, KeyCode.KeypadMinus);
        Assert.Equal(1f, mark.GetRadius());
        Assert.Equal(1f, mark.m_triggerCollider.radius);

        // A radius written straight into the synced data must still resize the collider within two
        // frames.
        mark.GetComponent<ZNetView>().GetZDO().Set(BrivovelHearthMark.ZdoKeyRadius, 30f);
        Host.Frames(2);
        Assert.Equal(30f, mark.m_triggerCollider.radius);
    }

    [Fact]
    public void EnteringANamedArea_ShowsTheBannerOnce_EvenUnderALongDelay_HeldBackByTheDelays_AndNoneWhenDisabled()
    {
        BrivovelHearthMark home = PlaceMark(0f, 0f);
        BrivovelHearthMark away = PlaceMark(100f, 0f);
        BrivovelHearthMark off = PlaceMark(200f, 0f);
        foreach ((BrivovelHearthMark mark, string name) in new[] { (home, "Home"), (away, "Away"), (off, "Off") })
        {
            Use(mark);
            Type(name);
        }

        // The trailing Output() discards the prompt lines, so only banners from the walks remain.
        Use(off, shift: true);
        Use(home, KeyCode.LeftControl);
        Type("1440");
        Output();

        Walk(0f, 0f);
        Walk(100f, 0f);
        // Home shows on first entry despite its 1440-minute delay, while Away, entered right after
        // it, shows nothing yet.
        Assert.Equal(new[] { "[Banner] Home" }, Banners());

        // Each round leaves to 1000 m, waits 25 frames and re-enters. Away now shows, Home stays
        // held back and Off is disabled, so Away is the only banner.
        foreach (float x in new[] { 100f, 0f, 200f })
        {
            Walk(1000f, 0f);
            Host.Frames(25);
            Walk(x, 0f);
        }

        Assert.Equal(new[] { "[Banner] Away" }, Banners());
    }

    private string[] Banners() => Output().Split('\n').Select(line => line.Trim()).Where(line => line.StartsWith("[Banner]")).ToArray();

    /// <summary>
    /// Hovering first makes this mark the target of the key, and one frame lets the press be
    /// handled.
    /// </summary>
    private static void Press(BrivovelHearthMark mark, KeyCode key)
    {
        mark.GetHoverText();
        Input.Press(key);
        Host.Frames(1);
    }

    /// <summary>
    /// Counts every object with exactly this name, inactive ones included, so spawned effects can
    /// be compared as before-and-after numbers.
    /// </summary>
    private static int Clones(string name) => Resources.FindObjectsOfTypeAll<GameObject>().Count(gameObject => gameObject.name == name);
}
