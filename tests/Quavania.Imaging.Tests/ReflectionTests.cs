/*
 * Checks Reflection.Render for half mirrors, a four-segment kaleidoscope and water reflected
 * through a texture. It also checks the segment and slice limits of ReflectionSettings.Validate.
 */
using Quavania.Imaging;

namespace Quavania.Imaging.Tests;

public class ReflectionTests
{
    // A 16 × 16 raster in which every pixel of every channel holds a different value.
    static readonly Raster Photo = new(16, 16, Enumerable.Range(0, 768).Select(i => (ushort)(i * 80 + 100)).ToArray());

    static int At(Raster r, int x, int y, int c = 0) => r.Pixels[(y * r.Width + x) * 3 + c];

    [Fact]
    public void LeftRightKeepsTheChosenHalfAndMirrorsIt()
    {
        // Default settings are expected to keep the left half, columns 0–7, and copy column x to
        // 15 − x.
        var result = Reflection.Render(Photo, new ReflectionSettings());

        for (var y = 0; y < 16; y++)
            for (var x = 0; x < 8; x++)
            {
                Assert.Equal(At(Photo, x, y), At(result, x, y));
                Assert.Equal(At(Photo, x, y), At(result, 15 - x, y));
            }
    }

    [Fact]
    public void TopBottomWithTheFarHalfKeepsTheBottom()
    {
        // Checked on the blue channel: rows 8–15 stay, and row y reappears at 15 − y.
        var result = Reflection.Render(Photo, new ReflectionSettings(Horizontal: true, FarHalf: true));

        for (var y = 8; y < 16; y++)
            for (var x = 0; x < 16; x++)
            {
                Assert.Equal(At(Photo, x, y, 2), At(result, x, y, 2));
                Assert.Equal(At(Photo, x, y, 2), At(result, x, 15 - y, 2));
            }
    }

    [Fact]
    public void KaleidoscopeKeepsItsSliceAndMirrorsItAcrossTheWedgeEdge()
    {
        // With four segments, slice 2 spans six to nine o'clock: the lower left quarter.
        var result = Reflection.Render(Photo, new ReflectionSettings(4, Slice: 2));

        for (var y = 8; y < 16; y++)
            for (var x = 0; x < 8; x++)
            {
                // Channel values step by 80, so horizontal neighbours differ by 240 and vertical
                // neighbours by 3840. A tolerance of ±700 is under three columns' step and far
                // under one row's, while ±1 allows rounding in the mirrored copies.
                Assert.InRange(At(result, x, y) - At(Photo, x, y), -700, 700);
                Assert.InRange(At(result, 15 - x, y) - At(result, x, y), -1, 1);
                Assert.InRange(At(result, x, 15 - y) - At(result, x, y), -1, 1);
            }
    }

    [Fact]
    public void WaterMirrorsTheTopBelowThroughTheTexture()
    {
        var input = Raster.Empty(16, 16);
        // The first 384 values are rows 0–7 set to 40000. The bottom half stays black, so any
        // value found there came from the reflection.
        for (var i = 0; i < 16 * 8 * 3; i++) input.Pixels[i] = 40000;
        // A uniform mid-grey 8 × 4 texture, smaller than the 16 × 16 raster, which Render is
        // expected to accept.
        var grey = new Raster(8, 4, Enumerable.Repeat((ushort)32768, 96).ToArray());
        var settings = new ReflectionSettings(Horizontal: true, Water: true);

        var result = Reflection.Render(input, settings, grey);

        Assert.Equal(input.Pixels[..(16 * 8 * 3)], result.Pixels[..(16 * 8 * 3)]);
        Assert.All(result.Pixels[(16 * 8 * 3)..], v => Assert.InRange(v, 30000, 45000));
        Assert.Equal("Water texture is missing", Assert.Throws<ArgumentException>(() => Reflection.Render(input, settings)).Message);
    }

    [Fact]
    public void ValidateRefusesOddOrOutOfRangeSegmentsAndSlicesPastThem()
    {
        // Refused: an odd count of 3, zero, 14 above the largest count of 12, slice 4 of 4
        // segments, and slice −1. Twelve segments with slice 11 must pass.
        ReflectionSettings[] refused = [new(3), new(0), new(14), new(4, Slice: 4), new(2, Slice: -1)];
        foreach (var settings in refused) Assert.Throws<ArgumentException>(settings.Validate);
        new ReflectionSettings(12, Slice: 11).Validate();
    }
}
