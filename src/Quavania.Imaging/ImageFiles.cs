/*
 * Loads a single-frame image into an upright RGB raster with 8- or 16-bit channels, carrying its
 * metadata, color profiles and resolution in a LoadedImage. It writes rasters out as
 * Zip-compressed TIFF or a fixed 560 × 350 PNG preview. Reading applies the orientation tag to the
 * pixels; saving then resets that tag to 1 and rewrites the size tags. Every save goes through
 * AtomicWrite, which fills a .partial file beside the target, optionally verifies it and only then
 * renames it, never replacing an existing file.
 */
using System.Windows;
using System.Collections.ObjectModel;

namespace Quavania.Imaging;

using Imaging = System.Windows.Media.Imaging;
using Media = System.Windows.Media;

public sealed record LoadedImage(
    Raster Raster,
    Imaging.BitmapMetadata? Metadata,
    ReadOnlyCollection<Media.ColorContext> Profiles,
    double DpiX,
    double DpiY);

public static class ImageFiles
{
    /// <summary>
    /// Adds the file name to any failure, giving messages like "Could not load a.tif: Reading image
    /// metadata: …" when combined with ReadImage's phase prefix.
    /// </summary>
    public static LoadedImage Read(string path)
    {
        try
        {
            return ReadImage(path);
        }
        catch (Exception ex)
        {
            throw new IOException("Could not load " + Path.GetFileName(path) + ": " + ex.Message, ex);
        }
    }

    private static LoadedImage ReadImage(string path)
    {
        // phase names the current step so the final catch can prefix it to any exception that
        // escapes.
        var phase = "Opening the exported image";
        try
        {
        using var stream = File.OpenRead(path);
        // OnLoad caches the decoded image so the stream can be closed on return;
        // PreservePixelFormat keeps high-bit data intact for the depth test below.
        var decoder = Imaging.BitmapDecoder.Create(stream, Imaging.BitmapCreateOptions.PreservePixelFormat,
            Imaging.BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count != 1) throw new IOException("Choose a single-frame photo.");
        phase = "Reading image metadata";
        var frame = decoder.Frames[0];
        var meta = frame.Metadata as Imaging.BitmapMetadata;
        Imaging.BitmapSource source = frame;
        var orientation = 1;
        try
        {
            // TIFF and JPEG (EXIF in APP1) metadata are consulted; a NotSupportedException from
            // the query leaves the value at 1, which maps to no transform.
            if (meta is { Format: "tiff" } && meta.ContainsQuery("/ifd/{ushort=274}"))
                orientation = Convert.ToInt32(meta.GetQuery("/ifd/{ushort=274}"));
            else if (meta is { Format: "jpg" } && meta.ContainsQuery("/app1/ifd/{ushort=274}"))
                orientation = Convert.ToInt32(meta.GetQuery("/app1/ifd/{ushort=274}"));
        }
        catch (NotSupportedException) { }
        // The matrices for 5 and 7 swap x and y, so like rotations 6 and 8 they turn a 43 × 29
        // frame into 29 × 43.
        Media.Transform? transform = orientation switch
        {
            2 => new Media.ScaleTransform(-1, 1),
            3 => new Media.RotateTransform(180),
            4 => new Media.ScaleTransform(1, -1),
            5 => new Media.MatrixTransform(0, 1, 1, 0, 0, 0),
            6 => new Media.RotateTransform(90),
            7 => new Media.MatrixTransform(0, -1, -1, 0, 0, 0),
            8 => new Media.RotateTransform(270),
            _ => null
        };
        phase = "Decoding " + frame.PixelWidth + " × " + frame.PixelHeight + " " + frame.Format + " pixels";
        if (transform is not null) source = new Imaging.TransformedBitmap(frame, transform);
        Raster raster;
        // Formats of at most 32 bits per pixel go through 8-bit RGB, except Gray16, Gray32Float
        // and Bgr101010, whose channels exceed 8 bits and so take the 16-bit path.
        if (source.Format.BitsPerPixel <= 32 && source.Format != Media.PixelFormats.Gray16
            && source.Format != Media.PixelFormats.Gray32Float && source.Format != Media.PixelFormats.Bgr101010)
        {
            var converted = source.Format == Media.PixelFormats.Rgb24 ? source
                : new Imaging.FormatConvertedBitmap(source, Media.PixelFormats.Rgb24, null, 0);
            var rgb = new byte[checked(converted.PixelWidth * converted.PixelHeight * 3)];
            converted.CopyPixels(rgb, converted.PixelWidth * 3, 0);
            raster = Raster.FromRgb24(converted.PixelWidth, converted.PixelHeight, rgb);
        }
        else
        {
            var converted = source.Format == Media.PixelFormats.Rgb48 ? source
                : new Imaging.FormatConvertedBitmap(source, Media.PixelFormats.Rgb48, null, 0);
            var pixels = new ushort[checked(converted.PixelWidth * converted.PixelHeight * 3)];
            // CopyPixels takes the stride in bytes: six per pixel for three 16-bit channels, even
            // though the buffer holds ushorts.
            converted.CopyPixels(pixels, converted.PixelWidth * 6, 0);
            raster = new Raster(converted.PixelWidth, converted.PixelHeight, pixels);
        }
        phase = "Preserving metadata and color profile";
        var orientedMetadata = meta?.Clone();
        orientedMetadata?.Freeze();
        return new LoadedImage(raster, orientedMetadata, frame.ColorContexts, frame.DpiX, frame.DpiY);
        }
        catch (Exception ex) { throw new IOException(phase + ": " + ex.Message, ex); }
    }

    public static Imaging.BitmapSource Bitmap(Raster image, LoadedImage? source = null, bool display = false)
    {
        var dpiX = source?.DpiX is > 0 ? source!.DpiX : 96;
        var dpiY = source?.DpiY is > 0 ? source!.DpiY : 96;
        if (!display)
        {
            var high = Imaging.BitmapSource.Create(image.Width, image.Height, dpiX, dpiY,
                Media.PixelFormats.Rgb48, null, image.Pixels, image.Width * 6);
            high.Freeze();
            return high;
        }

        // The display path drops to 8-bit RGB, then converts from the first embedded profile to a
        // Bgra32 context, or only reformats to Bgra32 when there is no profile.
        var staging = Imaging.BitmapSource.Create(image.Width, image.Height, dpiX, dpiY,
            Media.PixelFormats.Rgb24, null, image.ToRgb24Bytes(), image.Width * 3);
        staging.Freeze();
        Imaging.BitmapSource converted;
        if (source?.Profiles is { Count: > 0 })
            converted = new Imaging.ColorConvertedBitmap(staging, source.Profiles[0], new Media.ColorContext(Media.PixelFormats.Bgra32), Media.PixelFormats.Bgra32);
        else converted = new Imaging.FormatConvertedBitmap(staging, Media.PixelFormats.Bgra32, null, 0);
        converted.Freeze();
        return converted;
    }

    public static void SaveTiff(Raster image, string path, LoadedImage source, string product, int bits)
    {
        var bitmap = Bitmap(image, source);
        // Any bits value other than 8 keeps RGB48; a value of 8 rebuilds the bitmap from 8-bit
        // bytes at the same resolution.
        if (bits == 8) bitmap = Imaging.BitmapSource.Create(image.Width, image.Height, bitmap.DpiX, bitmap.DpiY,
            Media.PixelFormats.Rgb24, null, image.ToRgb24Bytes(), image.Width * 3);
        // Cloning keeps the caller's frozen metadata untouched; non-TIFF metadata is dropped in
        // favour of an empty TIFF block.
        var metadata = source.Metadata?.Format == "tiff" ? source.Metadata.Clone() : new Imaging.BitmapMetadata("tiff");
        // Read already applied the orientation to the pixels, so 1 stops readers from rotating
        // them again.
        Set(metadata, "/ifd/{ushort=274}", (ushort)1);
        Set(metadata, "/ifd/{ushort=256}", (uint)image.Width);
        Set(metadata, "/ifd/{ushort=257}", (uint)image.Height);
        Set(metadata, "/ifd/{ushort=305}", product);
        if (metadata.ContainsQuery("/ifd/exif"))
        {
            Set(metadata, "/ifd/exif/{ushort=40962}", (uint)image.Width);
            Set(metadata, "/ifd/exif/{ushort=40963}", (uint)image.Height);
        }
        var encoder = new Imaging.TiffBitmapEncoder
        {
            Compression = Imaging.TiffCompressOption.Zip
        };
        encoder.Frames.Add(Imaging.BitmapFrame.Create(bitmap, null, metadata, source.Profiles));
        // Only 8-bit output is decoded again before publishing, expecting 24 bits per pixel;
        // 16-bit output is moved into place without that check.
        AtomicWrite(path, stream => encoder.Save(stream), bits == 8
            ? temporary => VerifyTiff(temporary, image.Width, image.Height, 24) : null);
    }

    private static void Set(Imaging.BitmapMetadata metadata, string query, object value)
    {
        if (metadata.ContainsQuery(query)) metadata.RemoveQuery(query);
        metadata.SetQuery(query, value);
    }

    public static void SavePreview(Raster image, string path, LoadedImage source)
    {
        var bitmap = Bitmap(image, source, display: true);
        const int width = 560, height = 350;
        // Fits without distortion: a 43 × 29 raster scales by min(13.02, 12.07) = 12.07 to about
        // 519 × 350, centred with about 20.5 units left and right.
        var scale = Math.Min(width / (double)image.Width, height / (double)image.Height);
        var visual = new Media.DrawingVisual();
        using (var draw = visual.RenderOpen())
        {
            draw.DrawRectangle(new Media.SolidColorBrush(Media.Color.FromRgb(9, 9, 9)), null,
                new Rect(0, 0, width, height));
            draw.DrawImage(bitmap, new Rect((width - image.Width * scale) / 2d,
                (height - image.Height * scale) / 2d, image.Width * scale, image.Height * scale));
        }
        var rendered = new Imaging.RenderTargetBitmap(width, height, 96, 96,
            Media.PixelFormats.Pbgra32);
        rendered.Render(visual);
        var encoder = new Imaging.PngBitmapEncoder();
        encoder.Frames.Add(Imaging.BitmapFrame.Create(rendered));
        AtomicWrite(path, stream => encoder.Save(stream));
    }

    public static void VerifyTiff(string path, int width, int height, int bitsPerPixel)
    {
        using var stream = File.OpenRead(path);
        var decoder = new Imaging.TiffBitmapDecoder(stream,
            Imaging.BitmapCreateOptions.PreservePixelFormat, Imaging.BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count != 1) throw new IOException("The saved TIFF does not contain exactly one image.");
        var frame = decoder.Frames[0];
        if (frame.PixelWidth != width || frame.PixelHeight != height || frame.Format.BitsPerPixel != bitsPerPixel)
            throw new IOException("The saved TIFF has unexpected dimensions or bit depth.");
        // Bytes per row, rounded up: 43 pixels at 24 bits give (1032 + 7) / 8 = 129.
        var stride = checked(width * bitsPerPixel + 7) / 8;
        var row = new byte[stride];
        // Copying the first and last rows forces the compressed pixel data to be decoded, so
        // damaged data throws rather than only the header being checked; the buffer is reused
        // because its bytes are discarded.
        frame.CopyPixels(new Int32Rect(0, 0, width, 1), row, stride, 0);
        frame.CopyPixels(new Int32Rect(0, height - 1, width, 1), row, stride, 0);
    }

    private static void AtomicWrite(string output, Action<Stream> write, Action<string>? verify = null)
    {
        if (File.Exists(output)) throw new IOException("Output exists; refusing to overwrite it.");
        // The GUID keeps concurrent writers apart, and placing the file beside the output makes
        // the final move a rename within one folder.
        var temporary = output + "." + Guid.NewGuid() + ".partial";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(stream);
                stream.Flush(true);
            }
            verify?.Invoke(temporary);
            // overwrite: false also fails if the output appeared after the check above.
            File.Move(temporary, output, overwrite: false);
        }
        finally
        {
            // Removes the partial file after a failed write, verification or move; a successful
            // move has already taken it away.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
