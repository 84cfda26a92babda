/*
 * Runs the image operations end to end on a synthetic 43 × 29 RGB48 raster inside a uniquely named
 * temporary folder. It covers the preview bitmap, 16- and 8-bit TIFF round trips with metadata,
 * profile and resolution, refusal to overwrite, and rejection of wrong sizes by verification. It
 * then renders a preview PNG and decodes TIFFs tagged with each non-identity orientation and a JPEG
 * tagged with orientation 6. The folder is deleted whether or not a check fails.
 */
using System.Collections.ObjectModel;

namespace Quavania.Imaging;

using Imaging = System.Windows.Media.Imaging;
using Media = System.Windows.Media;

public static class CodecTests
{
    public static void Run()
    {
        var folder = Path.Combine(Path.GetTempPath(), "QuavaniaCodecTests-" + Guid.NewGuid());
        Directory.CreateDirectory(folder);
        var passed = 0;
        try
        {
            var expected = Raster.Empty(43, 29);
            // Value i is (i × 37 + 113) mod 65536, so index 0 holds 113 and index 1 holds 150;
            // because 37 is odd, all 3741 values of 43 × 29 × 3 channels differ.
            for (var i = 0; i < expected.Pixels.Length; i++)
                expected.Pixels[i] = (ushort)((i * 37 + 113) % 65536);
            var profiles = new ReadOnlyCollection<Media.ColorContext>([new Media.ColorContext(Media.PixelFormats.Bgra32)]);
            var metadata = new Imaging.BitmapMetadata("tiff"); metadata.SetQuery("/ifd/{ushort=315}", "Codec test artist");
            var loaded = new LoadedImage(expected, metadata, profiles, 300, 300);
            var previewSource = ImageFiles.Bitmap(expected, loaded, display: true);
            Check(previewSource.Format == Media.PixelFormats.Bgra32 && previewSource.IsFrozen, "RGB48 source creates supported color-managed screen preview");
            // Bitmap must leave the source raster as it was filled above.
            Check(expected.Pixels[0] == 113, "Color-managed preview preserves original 16-bit pixel values");
            var tiff = Path.Combine(folder, "16-bit.tif");
            // Sixteen-bit saves are not reverified on write, so the exact comparison below is what
            // proves the data.
            ImageFiles.SaveTiff(expected, tiff, loaded, "Quavania codec tests", 16);
            var roundTrip = ImageFiles.Read(tiff);
            Check(roundTrip.Raster.Pixels.SequenceEqual(expected.Pixels), "16-bit TIFF exact pixel round trip");
            Check(roundTrip.Profiles is { Count: > 0 }, "TIFF retains color profile");
            Check(roundTrip.Metadata?.GetQuery("/ifd/{ushort=315}") is string s && s == "Codec test artist", "TIFF retains artist metadata");
            Check(roundTrip.Raster.Width == expected.Width && roundTrip.Raster.Height == expected.Height, "TIFF dimensions");
            Check(Math.Abs(roundTrip.DpiX - 300) < .1, "TIFF retains resolution");
            // A second save to the same path must fail, since the atomic writer never replaces an
            // existing file.
            var protectedOutput = false;
            try { ImageFiles.SaveTiff(expected, tiff, loaded, "test", 16); }
            catch (IOException) { protectedOutput = true; }
            Check(protectedOutput, "Existing output protected");
            var low = Path.Combine(folder, "8-bit.tif");
            ImageFiles.SaveTiff(expected, low, loaded, "Mirror It test", 8);
            // Each 8-bit value should read back multiplied by 257, so 255 becomes 65535.
            Check(ImageFiles.Read(low).Raster.Pixels.SequenceEqual(expected.ToRgb24Bytes().Select(v => (ushort)(v * 257))), "RGB8 TIFF decode uses exact managed expansion");
            ImageFiles.VerifyTiff(low, expected.Width, expected.Height, 24);
            // VerifyTiff throws on failure, so reaching this line is the pass condition.
            Check(true, "Mirror It verifies actual TIFF pixel decoding before publishing");
            var wrongDimensions = false;
            try { ImageFiles.VerifyTiff(low, expected.Width + 1, expected.Height, 24); }
            catch (IOException) { wrongDimensions = true; }
            Check(wrongDimensions, "TIFF verification rejects incorrect dimensions");
            using (var stream = File.OpenRead(low))
                Check(Imaging.BitmapDecoder.Create(stream, Imaging.BitmapCreateOptions.PreservePixelFormat, Imaging.BitmapCacheOption.OnLoad).Frames[0].Format.BitsPerPixel == 24, "Mirror It TIFF is 8-bit RGB");
            var preview = Path.Combine(folder, "preview.png");
            ImageFiles.SavePreview(expected, preview, loaded);
            var decodedPreview = ImageFiles.Read(preview);
            Check(decodedPreview.Raster.Width == 560 && decodedPreview.Raster.Height == 350, "Color-managed preview fixed canvas"); 
            Check(!Directory.EnumerateFiles(folder, "*.partial").Any(), "No unfinished files remain");
            foreach (var orientation in new[] { 2, 3, 4, 5, 6, 7, 8 })
            {
                var itsMetadata = new Imaging.BitmapMetadata("tiff");
                itsMetadata.SetQuery("/ifd/{ushort=274}", (ushort)orientation);
                var encoder = new Imaging.TiffBitmapEncoder();
                // These files are written straight through the encoder because SaveTiff would
                // reset the orientation tag to 1.
                encoder.Frames.Add(Imaging.BitmapFrame.Create(ImageFiles.Bitmap(expected), null, itsMetadata, profiles));
                var path = Path.Combine(folder, "orientation-" + orientation + ".tif");
                using (var output = File.Create(path)) encoder.Save(output);
                var decoded = ImageFiles.Read(path).Raster;
                var rotated = orientation >= 5;
                // Orientations 5 to 8 swap axes, so the 43 × 29 source must decode as 29 × 43;
                // orientations 2 to 4 keep its size.
                Check(decoded.Width == (rotated ? expected.Height : expected.Width) && decoded.Height == (rotated ? expected.Width : expected.Height), "EXIF orientation " + orientation + " normalized");
            }
            var jpegMetadata = new Imaging.BitmapMetadata("jpg");
            jpegMetadata.SetQuery("/app1/ifd/{ushort=274}", (ushort)6);
            var jpegEncoder = new Imaging.JpegBitmapEncoder();
            jpegEncoder.Frames.Add(Imaging.BitmapFrame.Create(ImageFiles.Bitmap(expected), null, jpegMetadata, null));
            var jpeg = Path.Combine(folder, "orientation-6.jpg");
            using (var output = File.Create(jpeg)) jpegEncoder.Save(output);
            var upright = ImageFiles.Read(jpeg).Raster;
            Check(upright.Width == expected.Height && upright.Height == expected.Width, "JPEG EXIF orientation 6 normalized");
            Console.WriteLine(passed + " Windows codec checks passed.");
        }
        finally { Directory.Delete(folder, recursive: true); }
        // Throws with the check's name, stopping at the first failure while the finally block
        // still removes the folder.
        void Check(bool condition, string name) { if (!condition) throw new Exception(name); Console.WriteLine("PASS " + name); passed++; }
    }
}
