/*
 * Loads a single-frame image, applies its EXIF orientation and converts it to a Raster of 16-bit
 * RGB samples, keeping metadata, color profiles and DPI in a LoadedImage. That LoadedImage later
 * feeds Bitmap, which builds either an Rgb48 bitmap for export or a Bgra32 bitmap for screen
 * display. SaveTiff and SavePreview both encode through AtomicWrite, which writes to a uniquely
 * named partial file and moves it into place only after the write finishes.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Quavania.Imaging;

public sealed record LoadedImage(Raster Raster,
BitmapMetadata? Metadata, ReadOnlyCollection<ColorContext>? Profiles,
double DpiX, double DpiY);

public static class ImageFiles
{
    /// <summary>
    /// Any failure from ReadImage becomes an IOException that names only the file name and keeps
    /// the original exception as its inner exception.
    /// </summary>
    public static LoadedImage Read(string path)
    {
        try
        {
            return ReadImage(path);
        }
        catch (Exception exception)
        {
            throw new IOException("Could not load " +
                Path.GetFileName(path) + ": " + exception.Message, exception);
        }
    }

    private static LoadedImage ReadImage(string path)
    {
        using var stream = File.OpenRead(path);
        // OnLoad caching decodes the pixels before the using stream is disposed when the method
        // returns, so the frame stays usable afterwards.
        var decoder = BitmapDecoder.Create(stream,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count != 1) throw new IOException(
            "Choose a single-frame photo.");
        var frame = decoder.Frames[0];
        var metadata = frame.Metadata as BitmapMetadata;
        BitmapSource oriented = frame;
        int orientation = 1;
        // Orientation tag 274 is read from the TIFF IFD or, for JPEG, from the APP1 IFD; a
        // NotSupportedException from the metadata query leaves orientation at 1.
        try { if (metadata?.Format == "tiff" && metadata.ContainsQuery(
               "/ifd/{ushort=274}")) orientation = Convert.ToInt32(
               metadata.GetQuery("/ifd/{ushort=274}"));
               else if (metadata?.Format == "jpg" && metadata.ContainsQuery(
               "/app1/ifd/{ushort=274}")) orientation = Convert.ToInt32(
               metadata.GetQuery("/app1/ifd/{ushort=274}")); }
        catch (NotSupportedException) { }
        // Values 2 to 8 map to mirror or rotate transforms, such as 6 becoming a 90 degree
        // rotation; 1 and any unknown value give null, so the frame is used unchanged.
        Transform? transform = orientation switch
        {
            2 => new ScaleTransform(-1, 1),
            3 => new RotateTransform(180),
            4 => new ScaleTransform(1, -1),
            5 => new MatrixTransform(0, 1, 1, 0, 0, 0),
            6 => new RotateTransform(90),
            7 => new MatrixTransform(0, -1, -1, 0, 0, 0),
            8 => new RotateTransform(270),
            _ => null
        };
        if (transform is not null) oriented =
            new TransformedBitmap(frame, transform);
        var converted = new FormatConvertedBitmap(oriented,
            PixelFormats.Rgb48, null, 0);
        // Each pixel takes three ushort samples, so a 4000×3000 image needs 36,000,000 entries;
        // checked makes an overflowing size throw instead of wrapping.
        var pixels = new ushort[checked(converted.PixelWidth *
            converted.PixelHeight * 3)];
        // The stride is 6 bytes per row pixel: three channels of two bytes each.
        converted.CopyPixels(pixels, checked(converted.PixelWidth * 6), 0);
        // The frozen clone gives the record its own read-only copy of the metadata.
        var metadataCopy = metadata?.Clone();
        metadataCopy?.Freeze();
        return new LoadedImage(new Raster(converted.PixelWidth,
            converted.PixelHeight, pixels), metadataCopy, frame.ColorContexts,
            frame.DpiX, frame.DpiY);
    }

    public static BitmapSource Bitmap(Raster image, LoadedImage? source = null,
        bool display = false)
    {
        // DPI falls back to 96 when there is no source or the stored value is not positive.
        double dpiX = source is not null && source.DpiX > 0 ? source.DpiX : 96;
        double dpiY = source is not null && source.DpiY > 0 ? source.DpiY : 96;
        if (!display)
        {
            var exported = BitmapSource.Create(image.Width, image.Height, dpiX,
                dpiY, PixelFormats.Rgb48, null, image.Pixels,
                image.Width * 6);
            exported.Freeze();
            return exported;
        }
        var staging = BitmapSource.Create(image.Width, image.Height, dpiX,
            dpiY, PixelFormats.Rgb24, null, image.ToRgb24Bytes(),
            image.Width * 3);
        staging.Freeze();
        // If the source has embedded profiles, the first one is used to color-convert into Bgra32;
        // otherwise only the pixel format changes.
        BitmapSource screen = source?.Profiles is { Count: > 0 } ?
            new ColorConvertedBitmap(staging, source.Profiles[0],
                new ColorContext(PixelFormats.Bgra32), PixelFormats.Bgra32) :
            new FormatConvertedBitmap(staging, PixelFormats.Bgra32, null, 0);
        screen.Freeze();
        return screen;
    }

    public static void SaveTiff(Raster image, string path,
        LoadedImage source, string product, int bits)
    {
        var pixels = Bitmap(image, source);
        // Only bits equal to 8 reduces the output to Rgb24; any other value keeps 16 bits per
        // channel.
        if (bits == 8) pixels = new FormatConvertedBitmap(pixels,
            PixelFormats.Rgb24, null, 0);
        // Source metadata is reused only when it is already TIFF metadata; other formats start
        // from empty TIFF metadata.
        var metadata = source.Metadata?.Format == "tiff"
            ? source.Metadata.Clone() : new BitmapMetadata("tiff");
        // Orientation is reset to 1 because the pixels were already rotated at load, and the size
        // tags are rewritten to match the raster.
        Set(metadata, "/ifd/{ushort=274}", (ushort)1);
        Set(metadata, "/ifd/{ushort=256}", (uint)image.Width);
        Set(metadata, "/ifd/{ushort=257}", (uint)image.Height);
        Set(metadata, "/ifd/{ushort=305}", product);
        // EXIF pixel dimensions are updated only if an EXIF block exists.
        if (metadata.ContainsQuery("/ifd/exif"))
        {
            Set(metadata, "/ifd/exif/{ushort=40962}", (uint)image.Width);
            Set(metadata, "/ifd/exif/{ushort=40963}", (uint)image.Height);
        }
        var encoder = new TiffBitmapEncoder
        { Compression = TiffCompressOption.Zip };
        encoder.Frames.Add(BitmapFrame.Create(pixels, null, metadata,
            source.Profiles));
        AtomicWrite(path, stream => encoder.Save(stream));
    }

    private static void Set(BitmapMetadata metadata, string query, object value)
    {
        // Removing first makes the query replace an existing entry.
        if (metadata.ContainsQuery(query)) metadata.RemoveQuery(query);
        metadata.SetQuery(query, value);
    }

    public static void SavePreview(Raster image, string path,
        LoadedImage? source)
    {
        var display = Bitmap(image, source, true);
        // The scale fits the image inside 560×350 and keeps its aspect ratio. For 4000×3000 it is
        // min(0.14, 0.1167) = 0.1167, which draws 466.7×350, centred about 46.7 pixels from the
        // left.
        double factor = Math.Min(560.0 / image.Width, 350.0 / image.Height);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(new SolidColorBrush(
                Color.FromRgb(9, 9, 9)), null, new(0, 0, 560, 350));
            context.DrawImage(display, new((560 - image.Width * factor) / 2,
                (350 - image.Height * factor) / 2,
                image.Width * factor, image.Height * factor));
        }
        var preview = new RenderTargetBitmap(560, 350, 96, 96,
            PixelFormats.Pbgra32);
        preview.Render(visual);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(preview));
        AtomicWrite(path, stream => png.Save(stream));
    }

    private static void AtomicWrite(string output, Action<Stream> write)
    {
        // An existing output is never replaced.
        if (File.Exists(output)) throw new IOException(
            "Output exists; refusing to overwrite it.");
        // The GUID makes the partial file name unique beside the target.
        string partial = output + "." + Guid.NewGuid() + ".partial";
        try
        {
            using (var stream = new FileStream(partial, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                write(stream);
                // Flush(true) pushes the data to disk before the file is moved into place.
                stream.Flush(true);
            }
            File.Move(partial, output, false);
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }
}
