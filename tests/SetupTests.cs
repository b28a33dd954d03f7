/*
 * Checks that Engine.Prepare refuses a fake game folder without creating the target. It also
 * refuses a blank target and a folder that already exists.
 */
using System.IO;
using System.Threading;
using PdzInstaller;
using Xunit;

public class SetupTests {
  [Fact]
  public void PrepareRefusesMadeUpGameAndBadTargets() {
    string root = Temp.Folder(), game = Path.Combine(root, "game"), target = Path.Combine(root, "new");
    Directory.CreateDirectory(Path.Combine(game, "media"));
    File.WriteAllText(Path.Combine(game, "default.xex"), "not the game");
    File.WriteAllText(Path.Combine(game, "media", "a.bin"), "data");
    // The folder has the expected layout but a fake executable, so only content checks can reject
    // it.
    var refused = Assert.Throws<InvalidDataException>(() => Engine.Prepare(new Selection { Game = game, Target = target }, CancellationToken.None));
    Assert.StartsWith("Select a clean US original or US Rev 1", refused.Message);
    Assert.False(Directory.Exists(target));
    Assert.Equal("Choose an installation folder.", Assert.Throws<IOException>(() => Engine.Prepare(new Selection { Game = game, Target = " " }, CancellationToken.None)).Message);
    // The temporary root already exists, so it is not a new installation folder.
    Assert.StartsWith("Choose a new installation folder.", Assert.Throws<IOException>(() => Engine.Prepare(new Selection { Game = game, Target = root }, CancellationToken.None)).Message);
  }
}
