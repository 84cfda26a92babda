/*
 * Checks Raster framing: crops by zoom and centre, and thumbnails by a size limit. Each pixel's
 * red channel holds its own index, so every readback names the exact source pixel.
 */
using Quavania.Imaging;

namespace Quavania.Imaging.Tests;

public class FramingTests
{
    // A 20 × 10 raster whose red channel holds each pixel's index.
    static readonly Raster Photo = new(20, 10, Enumerable.Range(0, 600).Select(i => (ushort)(i % 3 == 0 ? i / 3 : 0)).ToArray());

    /// <summary>
    /// Red is the first of the three channels, so pixel (8, 2) of the 20-wide photo is read at
    /// index (2 × 20 + 8) × 3 = 144.
    /// </summary>
    static int At(Raster r, int x, int y) => r.Pixels[(y * r.Width + x) * 3];

    [Fact]
    public void SquareCropAtZoomTwoTakesTheCentre()
    {
        var crop = Photo.Crop(true, 2, .5, .5);

        Assert.Equal((5, 5), (crop.Width, crop.Height));
        for (var y = 0; y < 5; y++)
            for (var x = 0; x < 5; x++)
                Assert.Equal(At(Photo, 8 + x, 2 + y), At(crop, x, y));
    }

    [Fact]
    public void CentrePastTheEdgeIsClampedInsideTheImage()
    {
        // The centre (1.5, −1) lies past the right and top edges. The half-size 10 × 5 window is
        // therefore expected against the top right corner, at columns 10–19 and rows 0–4.
        var crop = Photo.Crop(false, 2, 1.5, -1);

        Assert.Equal((10, 5), (crop.Width, crop.Height));
        Assert.Equal(At(Photo, 10, 0), At(crop, 0, 0));
        Assert.Equal(At(Photo, 19, 4), At(crop, 9, 4));
    }

    [Fact]
    public void ZoomOutsideOneToTenIsRefused()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => Photo.Crop(false, .99, .5, .5));
        Assert.Throws<ArgumentOutOfRangeException>(() => Photo.Crop(false, 10.01, .5, .5));
    }

    [Fact]
    public void ThumbnailKeepsTheAspectAndLeavesSmallRasters()
    {
        var thumbnail = Raster.Empty(1800, 600).Thumbnail(1200);

        Assert.Equal((1200, 400), (thumbnail.Width, thumbnail.Height));
        // A raster already within the limit must come back as the very same instance, not a copy.
        Assert.Same(Photo, Photo.Thumbnail(1200));
    }
}
