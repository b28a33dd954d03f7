/*
 * Checks the bonus disc player end to end and through its window. One test runs the player's start
 * script on a generated video and polls a probe file until it reports playback. The other builds
 * the player window through reflection and checks what sits at its centre.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using PdzInstaller;
using Xunit;

public class BonusTests {
  [Fact]
  public void StartScriptPlaysAVideoInTheProbe() {
    string folder = Temp.Folder(), bin = AppDomain.CurrentDomain.BaseDirectory, probe = Path.Combine(bin, "bonus-probe.txt");
    // Renders a 20-second 160x120 test pattern as Trailer.wmv and waits for the encoder to finish.
    using (var ffmpeg = Process.Start("ffmpeg", "-loglevel error -f lavfi -i testsrc=duration=20:size=160x120:rate=25 -c:v wmv2 " + Safe.Quote(Path.Combine(folder, "Trailer.wmv")))) ffmpeg.WaitForExit();
    // Sorted first, and not a video: the player must leave it out of the menu to play the trailer.
    File.WriteAllText(Path.Combine(folder, "MSGS_A.wmv"), "");
    // A probe left by an earlier run would let the poll pass without any playback.
    File.Delete(probe);
    // The script path climbs four levels from the test output folder to reach the stubs folder.
    var start = new ProcessStartInfo("bash", Safe.Quote(Path.Combine(bin, "..", "..", "..", "..", "stubs", "bonus.sh")) + " " + Safe.Quote(folder) + " --probe") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
    start.EnvironmentVariables["PDZ_BONUS_BIN"] = bin;
    using (var player = Process.Start(start)) {
      // Both redirected streams are drained asynchronously so a full pipe cannot stall the child.
      player.BeginOutputReadLine(); player.BeginErrorReadLine();
      try {
        bool playing = false;
        // Polls every 250 ms for up to 15 seconds until the probe matches the expected state and a
        // non-zero length.
        for (var until = DateTime.UtcNow.AddSeconds(15); !playing && DateTime.UtcNow < until; Thread.Sleep(250))
          playing = File.Exists(probe) && Regex.IsMatch(File.ReadAllText(probe), @"state=3 .*length=[1-9]");
        Assert.True(playing);
      } finally { player.Kill(); player.WaitForExit(); }
    }
  }

  [Fact]
  public void MenuStandsInFrontOfTheVideoAtStart() {
    var type = Type.GetType("PdzBonus.Player, PdzBonus");
    // The Player constructor is non-public and takes an array of folders; one empty temporary
    // folder is passed.
    using (var player = (Form)Activator.CreateInstance(type, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new object[] { new[] { Temp.Folder() } }, null))
      Assert.IsType<ListBox>(player.GetChildAtPoint(new Point(player.ClientSize.Width / 2, player.ClientSize.Height / 2)));
  }
}
