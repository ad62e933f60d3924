/*
 * Checks the stand sign through its name, radius and area-display switches, through names
 * spreading between overlapping zones, and through the messages shown on entering and leaving a
 * zone. Signs are placed on the x axis, so their distances decide which 15 m zones overlap: two
 * zones overlap when their signs are less than 30 m apart.
 */
using Xunit;

public class StandSignTests : HostTests
{
    public StandSignTests(HostFixture fixture) : base(fixture)
    {
    }

    [Fact]
    public void Switches_SetTheNameAndRadius_AndToggleTheDisplay_WithHoversAndMessages()
    {
        BuildPieceNamedZone sign = PlaceSign(0f, 0f);
        // The circle shows on placement and hides after six frames.
        Assert.True(sign.circleProjector.gameObject.activeSelf);
        Host.Frames(6);
        Assert.False(sign.circleProjector.gameObject.activeSelf);

        Assert.Equal("Stand sign: Stand sign\n[<color=yellow><b>$KEY_Use</b></color>] Set name", sign.m_nameSwitch.GetHoverText());
        Use(sign.m_nameSwitch);
        Assert.Contains("[Text box] Zone name: ", Output());
        Type("Camp");
        Assert.Contains("[Center] Name set: Camp", Output());
        Assert.StartsWith("Stand sign: Camp\n", sign.m_nameSwitch.GetHoverText());

        Use(sign.m_radiusSwitch);
        Assert.Contains("[Text box] Zone radius in metres (1-50): 15", Output());
        // Radius input must be a whole number from 1 to 50. The test refuses 12.5, 0 and 51 in
        // turn before it accepts 20.
        Type("12.5");
        Assert.Contains("[Center] The radius must be a whole number", Output());
        foreach (string radius in new[] { "0", "51" })
        {
            Use(sign.m_radiusSwitch);
            Type(radius);
            Assert.Contains("[Center] The radius must be between 1 and 50", Output());
        }

        Use(sign.m_radiusSwitch);
        Type("20");
        Assert.Contains("[Center] Radius set: 20m", Output());
        Assert.EndsWith("Radius: </b></color>20/50", sign.m_radiusSwitch.GetHoverText());
        Assert.Equal(20f, sign.m_triggerCollider.radius);
        // The sign stores its radius as an int, and a direct write to it still reaches the
        // collider within two frames.
        sign.GetComponent<ZNetView>().GetZDO().Set(BuildPieceNamedZone.ZdoKeyRadius, 25);
        Host.Frames(2);
        Assert.Equal(25f, sign.m_triggerCollider.radius);

        Assert.Contains("] Show area", sign.m_displaySwitch.GetHoverText());
        Use(sign.m_displaySwitch);
        Assert.Contains("[Center] Area display on", Output());
        Assert.True(sign.circleProjector.gameObject.activeSelf);
        Assert.Contains("] Hide area", sign.m_displaySwitch.GetHoverText());
        Use(sign.m_displaySwitch);
        Assert.Contains("[Center] Area display off", Output());
        Assert.False(sign.circleProjector.gameObject.activeSelf);
    }

    [Fact]
    public void ANameSpreadsToOverlappingZones_AndAnUnnamedZoneTakesItsNearestNamedNeighbours()
    {
        // The first two signs are 20 m apart, under 30, so they share the West name. East is 40 m
        // from the overlapping sign and stays separate.
        BuildPieceNamedZone west = PlaceSign(0f, 0f);
        BuildPieceNamedZone overlapping = PlaceSign(20f, 0f);
        BuildPieceNamedZone east = PlaceSign(60f, 0f);
        Use(west.m_nameSwitch);
        Type("West");
        Use(east.m_nameSwitch);
        Type("East");
        Assert.Equal("West", overlapping.GetZoneNameRaw());

        // At 45 m the new sign overlaps both the overlapping sign (25 m away) and east (15 m
        // away). It takes East from the nearer one, and the overlapping sign keeps West.
        BuildPieceNamedZone between = PlaceSign(45f, 0f);
        Host.Frames(6);

        Assert.Equal("East", between.GetZoneNameRaw());
        Assert.Equal("West", overlapping.GetZoneNameRaw());
    }

    [Fact]
    public void EnteringAZone_ShowsTheBanner_AndLeavingShowsTheLeaveMessage()
    {
        BuildPieceNamedZone sign = PlaceSign(0f, 0f);
        Use(sign.m_nameSwitch);
        Type("Camp");

        Walk(0f, 0f);
        Assert.Contains("[Banner] Camp", Output());
        Walk(1000f, 0f);
        Assert.Contains("[Center] You left: Camp", Output());
    }
}
