using Quavania.Imaging;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Quavania.Imaging;

public static class CodecTests
{
    public static void Run()
    {
        string directory = Path.Combine(Path.GetTempPath(),
            "QuavaniaCodecTests-" + Guid.NewGuid());
        Directory.CreateDirectory(directory);
        int passed = 0;
        try
        {
            var original = Raster.Empty(43, 29);
            for (int index = 0; index < original.Pixels.Length; index++)
                original.Pixels[index] = (ushort)((index * 37 + 113) % 65536);
            var contexts = new ReadOnlyCollection<ColorContext>(
                [new ColorContext(PixelFormats.Bgra32)]);
            var metadata = new BitmapMetadata("tiff");
            metadata.SetQuery("/ifd/{ushort=315}", "Codec test artist");
            var source = new LoadedImage(original, metadata, contexts,
                300, 300);
            var preview = ImageFiles.Bitmap(original, source, true);
            Check(preview.Format == PixelFormats.Bgra32 && preview.IsFrozen,
                "RGB48 source creates supported color-managed screen preview",
                ref passed);
            Check(original.Pixels[0] == 113, "Color-managed preview preserves " +
                "original 16-bit pixel values", ref passed);
            string tiff = Path.Combine(directory, "16-bit.tif");
            ImageFiles.SaveTiff(original, tiff, source, "Quavania codec tests",
                16);
            var reloaded = ImageFiles.Read(tiff);
            Check(reloaded.Raster.Pixels.SequenceEqual(original.Pixels),
                "16-bit TIFF exact pixel round trip", ref passed);
            Check(reloaded.Profiles is { Count: > 0 },
                "TIFF retains color profile", ref passed);
            Check(reloaded.Metadata?.GetQuery("/ifd/{ushort=315}") as string ==
                "Codec test artist", "TIFF retains artist metadata", ref passed);
            Check(reloaded.Raster.Width == 43 && reloaded.Raster.Height == 29,
                "TIFF dimensions", ref passed);
            Check(Math.Abs(reloaded.DpiX - 300) < .1, "TIFF retains resolution",
                ref passed);
            bool refused = false;
            try { ImageFiles.SaveTiff(original, tiff, source, "test", 16); }
            catch (IOException) { refused = true; }
            Check(refused, "Existing output protected", ref passed);
            ImageFiles.SaveTiff(original, Path.Combine(directory, "8-bit.tif"),
                source, "Mirror It test", 8);
            using (var stream = File.OpenRead(Path.Combine(
                directory, "8-bit.tif")))
            {
                var decoded = BitmapDecoder.Create(stream,
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad).Frames[0];
                Check(decoded.Format.BitsPerPixel == 24,
                    "Mirror It TIFF is 8-bit RGB", ref passed);
            }
            string png = Path.Combine(directory, "preview.png");
            ImageFiles.SavePreview(original, png, source);
            var rendered = ImageFiles.Read(png);
            Check(rendered.Raster.Width == 560 && rendered.Raster.Height == 350,
                "Color-managed preview fixed canvas", ref passed);
            Check(!Directory.EnumerateFiles(directory, "*.partial").Any(),
                "No unfinished files remain", ref passed);
            foreach (int orientation in new[] { 2, 3, 4, 5, 6, 7, 8 })
            {
                var orientedMetadata = new BitmapMetadata("tiff");
                orientedMetadata.SetQuery("/ifd/{ushort=274}",
                    (ushort)orientation);
                var encoder = new TiffBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(
                    ImageFiles.Bitmap(original), null,
                    orientedMetadata, contexts));
                string output = Path.Combine(directory,
                    "orientation-" + orientation + ".tif");
                using (var stream = File.Create(output)) encoder.Save(stream);
                var orientedRaster = ImageFiles.Read(output).Raster;
                Check(orientedRaster.Width == (orientation >= 5 ? 29 : 43) &&
                    orientedRaster.Height == (orientation >= 5 ? 43 : 29),
                    "EXIF orientation " + orientation + " normalized",
                    ref passed);
            }
            Console.WriteLine(passed + " Windows codec checks passed.");
        }
        finally { Directory.Delete(directory, true); }
    }

    private static void Check(bool condition, string name, ref int passed)
    {
        if (!condition) throw new Exception(name);
        Console.WriteLine("PASS " + name); passed++;
    }
}
