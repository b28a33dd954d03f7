using System;
using System.IO;
using System.Text;

/// <summary>
/// Made-up disc images in the layout Disc reads: the media header at 0x10000 names the root
/// directory, whose entries form a tree; directories and file data sit in 2048-byte sectors.
/// </summary>
static class Images {
  public static string Iso(string folder, byte[] xex, byte[] file) {
    var image = new byte[38 * 2048];
    Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA").CopyTo(image, 0x10000);
    BitConverter.GetBytes(34).CopyTo(image, 0x10000 + 20); BitConverter.GetBytes(2048).CopyTo(image, 0x10000 + 24);
    Entry(image, 34 * 2048, 7, 36, xex.Length, 0, "default.xex");
    Entry(image, 34 * 2048 + 28, 0, 35, 2048, 0x10, "media");
    Entry(image, 35 * 2048, 0, 37, file.Length, 0, "a.bin");
    xex.CopyTo(image, 36 * 2048); file.CopyTo(image, 37 * 2048);
    string path = Path.Combine(folder, "game.iso"); File.WriteAllBytes(path, image); return path;
  }

  static void Entry(byte[] image, int p, int right, int sector, int size, byte attributes, string name) {
    BitConverter.GetBytes((ushort)right).CopyTo(image, p + 2); BitConverter.GetBytes(sector).CopyTo(image, p + 4); BitConverter.GetBytes(size).CopyTo(image, p + 8);
    image[p + 12] = attributes; image[p + 13] = (byte)name.Length; Encoding.ASCII.GetBytes(name).CopyTo(image, p + 14);
  }
}
