using System.IO;
using System.Threading;
using PdzInstaller;
using Xunit;

public class SafeTests {
  [Fact]
  public void CopyStreamThrowsOnShortSource() {
    Assert.Throws<EndOfStreamException>(() => Disc.CopyStream(new MemoryStream(new byte[10]), new MemoryStream(), 11, n => {}, CancellationToken.None));
  }
}
