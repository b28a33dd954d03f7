// Stand-in for the outside extract-xiso tool, which no registry here serves. It supports only what
// Engine.Install runs: extract-xiso -x [-s] -d <folder> <image>. -x extracts every file of the
// image into the folder, -s skips $SystemUpdate. The image is read by the installer's own Disc,
// from "PDZ Setup.exe" one folder up (this exe sits in tools/ and the package holds only one setup).
// On failure it writes a message on stderr and exits with 1.
using System;
using System.IO;
using System.Reflection;
using System.Threading;

static class ExtractXiso {
  static int Main(string[] args) {
    try {
      bool extract = false, skip = false; string folder = null, image = null;
      for (int i = 0; i < args.Length; i++) {
        if (args[i] == "-x") extract = true;
        else if (args[i] == "-s") skip = true;
        else if (args[i] == "-d" && i + 1 < args.Length) folder = args[++i];
        else image = args[i];
      }
      if (!extract || folder == null || image == null) throw new ArgumentException("Usage: extract-xiso -x [-s] -d <folder> <image>");
      var setup = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "PDZ Setup.exe"));
      using (dynamic disc = Activator.CreateInstance(setup.GetType("PdzInstaller.Disc", true), image))
        foreach (dynamic entry in disc.Entries) {
          string name = entry.Name;
          if (skip && name.StartsWith("$SystemUpdate", StringComparison.OrdinalIgnoreCase)) continue;
          disc.Copy(entry, Path.Combine(folder, name), (Action<long>)(n => {}), CancellationToken.None);
        }
      return 0;
    } catch (Exception error) {
      while (error is TargetInvocationException && error.InnerException != null) error = error.InnerException;
      Console.Error.WriteLine(error.Message);
      return 1;
    }
  }
}
