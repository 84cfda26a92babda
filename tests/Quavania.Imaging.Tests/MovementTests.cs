/*
 * Checks Movement.Render on single-spot rasters for every mode, for the directional angle and for
 * the unchanged copy, and checks the limits of MovementSettings.Validate. The settings' positional
 * values are mode, strength, angle, blend and a last value.
 */
using Quavania.Imaging;

namespace Quavania.Imaging.Tests;

public class MovementTests
{
    // A black 33 × 33 raster with one white pixel at (x, y).
    static Raster Spot(int x, int y)
    {
        var raster = Raster.Empty(33, 33);
        for (var c = 0; c < 3; c++) raster.Pixels[(y * 33 + x) * 3 + c] = 65535;
        return raster;
    }

    static bool Lit(Raster r, int x, int y) => r.Pixels[(y * r.Width + x) * 3] > 0;

    [Theory]
    [InlineData("directional")]
    [InlineData("rotation")]
    [InlineData("zoom")]
    [InlineData("jcurve")]
    [InlineData("scurve")]
    public void EachModeSpreadsABrightSpot(string mode)
    {
        // The spot sits away from the centre (16, 16). To pass, more than three pixels must be lit
        // and the spot itself must be dimmed below 65535.
        var result = Movement.Render(Spot(24, 10), new MovementSettings(mode, 100, 30, 100, 64));

        var lit = Enumerable.Range(0, 33 * 33).Count(i => Lit(result, i % 33, i / 33));
        Assert.True(lit > 3, mode + " lit " + lit + " pixels");
        Assert.True(result.Pixels[(10 * 33 + 24) * 3] < 65535);
    }

    [Fact]
    public void DirectionalFollowsItsAngle()
    {
        // Angle 0 should light pixels three to each side along row 16 and none on column 16. Angle
        // 90 should do the reverse.
        var along = Movement.Render(Spot(16, 16), new MovementSettings("directional", 50, 0, 100, 32));
        var down = Movement.Render(Spot(16, 16), new MovementSettings("directional", 50, 90, 100, 32));

        Assert.True(Lit(along, 19, 16) && Lit(along, 13, 16));
        Assert.False(Lit(along, 16, 19) || Lit(along, 16, 13));
        Assert.True(Lit(down, 16, 19) && Lit(down, 16, 13));
        Assert.False(Lit(down, 19, 16) || Lit(down, 13, 16));
    }

    [Fact]
    public void NoStrengthOrNoBlendReturnsAnEqualCopy()
    {
        var input = Spot(5, 5);
        foreach (var settings in new[] { new MovementSettings("zoom", 0, 0, 100, 16), new MovementSettings("zoom", 100, 0, 0, 16) })
        {
            // Even at strength 0 or blend 0, Render must return a new raster over a new array with
            // equal values, so writing to the result leaves the input array alone.
            var result = Movement.Render(input, settings);
            Assert.NotSame(input, result);
            Assert.NotSame(input.Pixels, result.Pixels);
            Assert.Equal(input.Pixels, result.Pixels);
        }
    }

    [Fact]
    public void ValidateRefusesSettingsOutOfRange()
    {
        // Each entry breaks exactly one rule: an unknown mode, strength or blend outside 0–100, an
        // angle past 180, a last value of 15 or 257, or NaN.
        MovementSettings[] refused =
        [
            new("blur", 50, 0, 50, 32), new("zoom", 101, 0, 50, 32), new("zoom", -1, 0, 50, 32),
            new("zoom", 50, 181, 50, 32), new("zoom", 50, 0, 101, 32), new("zoom", 50, 0, 50, 15),
            new("zoom", 50, 0, 50, 257), new("zoom", double.NaN, 0, 50, 32), new("zoom", 50, double.NaN, 50, 32),
        ];
        foreach (var settings in refused) Assert.Throws<ArgumentException>(settings.Validate);
        // The boundary values 100, −180, 0 and 256 must pass, and a throw here fails the test.
        new MovementSettings("scurve", 100, -180, 0, 256).Validate();
    }
}
