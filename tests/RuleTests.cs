/*
 * Tests the rule helpers on synthetic input: language path matching, payload group selection, the
 * bonus disc check, safe child paths, short stream copies and the Rev 1 patch guard.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PdzInstaller;
using Xunit;

public class RuleTests {
  [Fact]
  public void LanguageEntryMatchesTextAndVoiceFolders() {
    Func<string, string, bool, bool> match = (name, language, voice) => Engine.LanguageEntry(new Entry { Name = name }, language, voice);
    // Matching ignores case and accepts either separator; text covers the loc and fonts folders,
    // even with fonts joined to the language name.
    Assert.True(match("PDZ\\Assets\\Loc\\French\\menu.txt", "french", false));
    Assert.True(match("fontsfrench/a.fnt", "french", false));
    Assert.True(match("fonts/french/a.fnt", "french", false));
    Assert.True(match("pdz/assets/fonts/french/a.fnt", "french", false));
    // The chinese choice matches the tchinese folder.
    Assert.True(match("pdz/assets/loc/tchinese/menu.txt", "chinese", false));
    // Audio folders count only when asking for voice, and loc folders only when not.
    Assert.False(match("pdz/assets/audio/french/a.wav", "french", false));
    Assert.True(match("pdz/assets/audio/french/a.wav", "french", true));
    Assert.False(match("pdz/assets/loc/french/menu.txt", "french", true));
  }

  [Fact]
  public void PayloadGroupsFollowTheChoice() {
    var manifest = new PayloadManifest { files = new[] { "common", "tu3", "retail", "bonus", "shaders-tu3" }.Select(g => new PayloadFile { group = g }).ToArray() };
    Func<Selection, bool, string> groups = (choice, tu3) => string.Join(",", Engine.SelectPayload(manifest, choice, tu3).Select(f => f.group));
    // A default Selection keeps the shared shaders group, so shared shaders default to on; retail
    // replaces tu3 when tu3 is false, and bonus needs a Bonus path.
    Assert.Equal("common,tu3,shaders-tu3", groups(new Selection(), true));
    Assert.Equal("common,tu3", groups(new Selection { UseSharedShaders = false }, true));
    Assert.Equal("common,retail,bonus", groups(new Selection { Bonus = "bonus.iso" }, false));
  }

  [Fact]
  public void BonusDiscMustBeTheBonusDisc() {
    string root = Temp.Folder();
    File.WriteAllText(Path.Combine(root, "default.xex"), "game");
    // A folder with a game executable is refused as a bonus disc.
    using (var disc = new Disc(root)) Assert.EndsWith("Bonus DVD, not a game disc.", Assert.Throws<InvalidDataException>(() => Engine.ValidateBonus(disc)).Message);
  }

  [Fact]
  public void ChildRefusesUnsafeNamesAndKeepsNestedOnesInside() {
    string root = Temp.Folder();
    // Refused: parent steps, rooted and drive-relative paths, device names even with an extension
    // or in a subfolder, trailing dot or space, empty segments and an empty name.
    foreach (var name in new[] { "../x", "a/../../x", "/etc/passwd", "C:x", "con", "LPT1.txt", "a/nul.txt", "name.", "name ", "a//b", "" })
      Assert.Throws<InvalidDataException>(() => Safe.Child(root, name));
    Assert.Equal(Path.Combine(root, "a", "b.txt"), Safe.Child(root, "a/b.txt"));
  }

  [Fact]
  public void CopyStreamThrowsOnShortSource() {
    // Asking for 11 bytes from a 10-byte source must throw rather than copy short.
    Assert.Throws<EndOfStreamException>(() => Disc.CopyStream(new MemoryStream(new byte[10]), new MemoryStream(), 11, n => {}, CancellationToken.None));
  }

  [Fact]
  public void Rev1RefusesAnotherImageBeforePatching() {
    // Both a tiny and a large all-zero image must be refused before the one-byte patch is applied.
    foreach (var image in new[] { new byte[10], new byte[20840448] })
      Assert.Equal("Rev 1 executable image failed verification.", Assert.Throws<InvalidDataException>(() => Rev1.Apply(image, new byte[1])).Message);
  }
}
