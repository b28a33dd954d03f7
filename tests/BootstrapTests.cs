/*
 * Runs the built Bootstrap.exe under mono with --verify-package and expects it to exit 0 within 60
 * seconds without writing its verification error file.
 */
using System;
using System.Diagnostics;
using System.IO;
using PdzInstaller;
using Xunit;

public class BootstrapTests {
  [Fact]
  public void BuiltBootstrapVerifiesItsPackage() {
    string folder = AppDomain.CurrentDomain.BaseDirectory, error = Path.Combine(folder, "package-verification-error.txt");
    // Removes a stale error file so only this run can make the final check fail.
    File.Delete(error);
    using (var process = Process.Start(new ProcessStartInfo("mono", Safe.Quote(Path.Combine(folder, "Bootstrap.exe")) + " --verify-package") { UseShellExecute = false })) {
      Assert.True(process.WaitForExit(60000));
      Assert.Equal(0, process.ExitCode);
    }
    Assert.False(File.Exists(error));
  }
}
