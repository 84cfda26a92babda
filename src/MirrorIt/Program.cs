/*
 * Validates the three path arguments, runs the editor window as the WPF app, and on any failure
 * returns 1 after best-effort logs and a message box.
 */
using System;
using System.IO;
using System.Windows;
namespace MirrorIt
{
  internal static class Program
  {
    [STAThread]
    static int Main(string[] args)
    {
      string? status = null, input = null, output = null;
      try
      {
        status = Arg("--status", args); input = Arg("--input", args); output = Arg("--output", args);
        // Full paths are compared case-insensitively, so a relative or differently cased spelling
        // of the input is still refused.
        if (string.Equals(Path.GetFullPath(input), Path.GetFullPath(output), StringComparison.OrdinalIgnoreCase) || File.Exists(output))
          throw new IOException("Output already exists or matches the original.");
        var app = new Application();
        app.Run(new Editor(input, output, status));
        return 0;
      }
      catch (Exception ex)
      {
        // Write failures here are swallowed so the message box still appears.
        if (output != null) try { File.WriteAllText(output + ".error.log", "Mirror It Windows preview 5\nInput: " + input + "\nOutput: " + output + "\n" + ex.ToString()); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        if (status != null) try { File.WriteAllText(status, "error: " + ex.Message); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        MessageBox.Show(ex.Message, "Mirror It", MessageBoxButton.OK, MessageBoxImage.Error);
        return 1;
      }
    }
    static string Arg(string name, string[] a)
    {
      // Only the first occurrence of a flag counts; a flag in last position has no value and
      // throws.
      int i = Array.IndexOf(a, name);
      if (i < 0 || i + 1 >= a.Length) throw new ArgumentException("Mirror It is opened from Lightroom Classic.");
      return a[i + 1];
    }
  }
}
