/*
 * Tests the three readers: Disc on images and folders, language disc validation by title ID, and
 * Stfs packages. The package test reads, verifies and extracts a package, then corrupts one bit
 * and checks that verification fails. Images builds every input.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PdzInstaller;
using Xunit;

public class ReaderTests {
  const uint TitleId = 1297287123;

  [Fact]
  public void DiscReadsImagesAndFolders() {
    string root = Temp.Folder(), copy = Path.Combine(root, "copy.bin");
    // The executable is 10 bytes; the data file is 1500 bytes counting 0 to 255 and wrapping.
    byte[] xex = Encoding.ASCII.GetBytes("executable"), file = Enumerable.Range(0, 1500).Select(i => (byte)i).ToArray();
    using (var disc = new Disc(Images.Iso(root, xex, file))) {
      // Entry names use forward slashes and carry their sizes; they are ordered before comparing.
      Assert.Equal(new[] { "default.xex:10", "media/a.bin:1500" }, disc.Entries.Select(e => e.Name + ":" + e.Size).OrderBy(n => n));
      disc.Copy(disc.Entries.Single(e => e.Name == "media/a.bin"), copy, n => {}, CancellationToken.None);
      Assert.Equal(file, File.ReadAllBytes(copy));
    }
    // The copied data file is not an image, so opening it as one must fail.
    Assert.Equal("This is not a supported Xbox 360 game ISO.", Assert.Throws<InvalidDataException>(() => new Disc(copy)).Message);
    Directory.CreateDirectory(Path.Combine(root, "sub")); File.WriteAllText(Path.Combine(root, "sub", "x.txt"), "x");
    // A trailing separator must still yield names relative to the folder, including the image file
    // written into it.
    using (var folder = new Disc(root + Path.DirectorySeparatorChar))
      Assert.Equal(new[] { "copy.bin", "game.iso", "sub/x.txt" }, folder.Entries.Select(e => e.Name).OrderBy(n => n));
  }

  [Fact]
  public void LanguageDiscMustNameTheGame() {
    string root = Temp.Folder(), xex = Path.Combine(root, "default.xex");
    File.WriteAllBytes(xex, Images.Xex(TitleId));
    // A matching title ID passes; the next ID and a missing executable fail with different
    // messages.
    using (var disc = new Disc(root)) disc.ValidateLanguage();
    File.WriteAllBytes(xex, Images.Xex(TitleId + 1));
    using (var disc = new Disc(root)) Assert.StartsWith("This language source is not", Assert.Throws<InvalidDataException>(() => disc.ValidateLanguage()).Message);
    File.Delete(xex);
    using (var disc = new Disc(root)) Assert.Equal("No game executable found on this language disc.", Assert.Throws<InvalidDataException>(() => disc.ValidateLanguage()).Message);
  }

  [Fact]
  public void PackageReadsExtractsAndVerifies() {
    string root = Temp.Folder(), output = Path.Combine(root, "out");
    // 3000 bytes of i*7 cut to a byte, so a wrong block offset would show as a mismatch.
    byte[] data = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
    string path = Images.Package(root, TitleId, data);
    using (var package = new Stfs(path)) {
      Assert.Equal("maps.bin:3000", string.Join(",", package.Entries.Select(e => e.Name + ":" + e.Size)));
      Assert.Equal(new object[] { TitleId, 2u, "Map Pack" }, new object[] { package.TitleId, package.ContentType, package.DisplayName });
      package.Verify();
      package.Extract(output, n => {}, CancellationToken.None);
      Assert.Equal(data, File.ReadAllBytes(Path.Combine(output, "maps.bin")));
    }
    // Flips one bit at that offset, which the test expects verification to report as block 0.
    var bytes = File.ReadAllBytes(path); bytes[0xA000 + 4096 + 5] ^= 1; File.WriteAllBytes(path, bytes);
    using (var package = new Stfs(path))
      Assert.Equal("Damaged add-on: block 0 failed verification. Select a clean copy.", Assert.Throws<InvalidDataException>(() => package.Verify()).Message);
    // A foreign title ID is refused by the constructor itself, before Verify.
    Assert.Equal("This add-on belongs to a different game.", Assert.Throws<InvalidDataException>(() => new Stfs(Images.Package(root, TitleId + 1, data))).Message);
  }
}
