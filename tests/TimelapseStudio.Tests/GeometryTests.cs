using TimelapseStudio.Core;
using Xunit;

namespace TimelapseStudio.Tests;

public class GeometryTests
{
    [Fact]
    public void OutputSize_holds_the_short_edge_and_caps_at_4K()
    {
        Assert.Equal((1920, 1080), Geometry.OutputSize(16.0 / 9.0, 1080));
        Assert.Equal((1080, 1920), Geometry.OutputSize(9.0 / 16.0, 1080));
        Assert.Equal((3840, 2160), Geometry.OutputSize(16.0 / 9.0, 2400));
        Assert.Equal((2160, 3840), Geometry.OutputSize(9.0 / 16.0, 2160));
    }

    [Fact]
    public void Fit_centres_with_bars_and_Fill_crops_where_asked()
    {
        // A 4:3 canvas in a 16:9 frame: Fit leaves bars left and right.
        var fit = Geometry.Place(1600, 1200, 1920, 1080, Framing.Fit, 0, 0);
        Assert.Equal(new Placement(1440, 1080, 240, 0, 0.9), fit);
        Assert.Equal((0, 0, 240, 0, 1440, 1080), Geometry.Visible(fit, 1920, 1080));

        // Fill scales to cover and crops the overflow; CropY 0 keeps the top, 1 the bottom.
        var top = Geometry.Place(1600, 1200, 1920, 1080, Framing.Fill, 0.5, 0);
        Assert.Equal(new Placement(1920, 1440, 0, 0, 1.2), top);
        var bottom = Geometry.Place(1600, 1200, 1920, 1080, Framing.Fill, 0.5, 1);
        Assert.Equal(-360, bottom.OffY);
        Assert.Equal((0, 360, 0, 0, 1920, 1080), Geometry.Visible(bottom, 1920, 1080));
    }
}
