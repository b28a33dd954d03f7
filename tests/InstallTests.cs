/*
 * Drives Engine.Install with a hand-built plan and expects it to reject a disc whose executable is
 * not the game. The failure must leave neither the target nor any other folder behind.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using PdzInstaller;
using Xunit;

public class InstallTests {
  [Fact]
  public void InstallExtractsIsoThenStopsAtExecutableCheck() {
    string root = Temp.Folder(), target = Path.Combine(root, "game");
    string iso = Images.Iso(root, Encoding.ASCII.GetBytes("not the game"), new byte[1500]);
    // Bytes 1512 is the two file sizes: the 12-byte executable text plus the 1500-byte data file.
    // Prepare is bypassed.
    using (var plan = new Plan { Choice = new Selection { Game = iso, Target = target }, Game = new Disc(iso), Payload = new PayloadFile[0], Root = Engine.Root, Bytes = 1512 }) {
      var refused = Assert.Throws<InvalidDataException>(() => Engine.Install(plan, new Progress<Status>(), CancellationToken.None));
      Assert.Equal("The extracted executable failed verification.", refused.Message);
    }
    Assert.False(Directory.Exists(target));
    // The root holds only the image file, so any directory here is leftover from the failed
    // install.
    Assert.Empty(Directory.GetDirectories(root));
  }
}
