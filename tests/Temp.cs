using System;
using System.IO;

/// <summary>A new empty folder under the temp path for one test.</summary>
static class Temp {
  public static string Folder() { string path = Path.Combine(Path.GetTempPath(), "pdz-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
}
