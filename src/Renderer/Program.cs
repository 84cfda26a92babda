/*
 * Runs the codec self-tests, reports the left mouse button state, or renders one image: it checks
 * for seven or eight arguments, builds and validates movement settings, reads the source, requires
 * an ICC profile, renders, then writes a preview or a 16-bit TIFF. Any exception becomes a stderr
 * message and exit code 1.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Quavania.Imaging;

internal static class Program
{
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            if (args.Length == 1 && args[0] == "--self-test")
            {
                CodecTests.Run();
                return 0;
            }
            if (args.Length == 1 && args[0] == "--mouse-down")
            {
                // A set 0x8000 bit means the left button is down now, so the exit code is 0 while
                // pressed and 1 once released.
                return (GetAsyncKeyState(1) & 0x8000) == 0 ? 1 : 0;
            }
            if ((args.Length != 7 && args.Length != 8) || (args.Length == 8 && args[7] != "--preview"))
                throw new ArgumentException("Invalid renderer arguments");
            // Full paths are compared case-insensitively, so "a.tif" and "A.TIF" count as the same
            // file.
            if (string.Equals(Path.GetFullPath(args[0]), Path.GetFullPath(args[1]), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Input and output must differ");

            // Invariant culture makes "1.5" parse identically under every system locale.
            var culture = CultureInfo.InvariantCulture;
            var settings = new MovementSettings(
                args[2],
                double.Parse(args[3], culture),
                double.Parse(args[4], culture),
                double.Parse(args[5], culture),
                int.Parse(args[6], culture));
            settings.Validate();

            var source = ImageFiles.Read(args[0]);
            if (source.Profiles == null || source.Profiles.Count <= 0)
                throw new InvalidDataException("Source TIFF has no ICC profile. Export from Lightroom as Adobe RGB.");

            var rendered = Movement.Render(source.Raster, settings);
            if (args.Length == 8) ImageFiles.SavePreview(rendered, args[1], source);
            else ImageFiles.SaveTiff(rendered, args[1], source, "ICM Studio Windows preview 3 / 1.2.1", 16);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
