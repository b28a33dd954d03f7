using System;
using System.IO;
using System.Security.Cryptography;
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

  /// <summary>
  /// A LIVE add-on package holding one file, maps.bin: the header, whose volume descriptor names a
  /// one-block file table at block 1, then from 0xA000 the hash-table block (SHA-1 and next block of
  /// each data block), block 0 with the file's bytes and block 1 with the file table.
  /// </summary>
  public static string Package(string folder, uint titleId, byte[] data) {
    var package = new byte[0xA000 + 3 * 4096];
    Encoding.ASCII.GetBytes("LIVE").CopyTo(package, 0); package[891] = 1;
    BigEndian(package, 0x340, 0xA000); BigEndian(package, 0x344, 2); BigEndian(package, 0x360, titleId);
    Encoding.BigEndianUnicode.GetBytes("Map Pack").CopyTo(package, 0x411);
    package[0x37C] = 1; package[0x37E] = 1;
    int first = 0xA000 + 4096, table = first + 4096;
    Encoding.ASCII.GetBytes("maps.bin").CopyTo(package, table); package[table + 0x28] = 8;
    package[table + 0x32] = package[table + 0x33] = 0xFF; BigEndian(package, table + 0x34, (uint)data.Length);
    data.CopyTo(package, first);
    using (var sha = SHA1.Create()) for (int block = 0; block < 2; block++) sha.ComputeHash(package, first + block * 4096, 4096).CopyTo(package, 0xA000 + block * 24);
    string path = Path.Combine(folder, "maps.live"); File.WriteAllBytes(path, package); return path;
  }

  /// <summary>An XEX2 header whose execution-info record (key 262150) names the title id.</summary>
  public static byte[] Xex(uint titleId) {
    var xex = new byte[48];
    Encoding.ASCII.GetBytes("XEX2").CopyTo(xex, 0); BigEndian(xex, 20, 1); BigEndian(xex, 24, 262150); BigEndian(xex, 28, 32); BigEndian(xex, 44, titleId);
    return xex;
  }

  static void BigEndian(byte[] bytes, int position, uint value) { for (int i = 0; i < 4; i++) bytes[position + i] = (byte)(value >> (24 - 8 * i)); }

  static void Entry(byte[] image, int p, int right, int sector, int size, byte attributes, string name) {
    BitConverter.GetBytes((ushort)right).CopyTo(image, p + 2); BitConverter.GetBytes(sector).CopyTo(image, p + 4); BitConverter.GetBytes(size).CopyTo(image, p + 8);
    image[p + 12] = attributes; image[p + 13] = (byte)name.Length; Encoding.ASCII.GetBytes(name).CopyTo(image, p + 14);
  }
}
