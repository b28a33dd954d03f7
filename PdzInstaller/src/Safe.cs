/*
 * Reads game sources for installation. Safe holds shared helpers for confining paths, bounded
 * reads, byte decoding, SHA-256 hashing and recursive file listing. Disc opens either an extracted
 * folder or an Xbox 360 ISO and flattens the ISO's directory trees into Entry records;
 * ValidateRetail or ValidateLanguage then check the executable before Copy streams files out. Stfs
 * parses a LIVE or PIRS package's header and file table, and verifies each data block against its
 * SHA-1 record while following block chains. Both readers keep one FileStream open until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
namespace PdzInstaller {
/// <summary>
/// Offset is an absolute byte position in the ISO and stays zero for folder sources and package
/// files, which are located by Name or by their block chain; Size is the length in bytes.
/// </summary>
public sealed class Entry { public string Name; public long Offset, Size; }
public static class Safe {
 /// <summary>
 /// Trailing dots or spaces and device names are rejected because Windows would strip or redirect
 /// them. The trailing directory separator on the root stops a sibling such as "C:\Game2" from
 /// passing as inside "C:\Game".
 /// </summary>
 public static string Child(string root,string name){ if(string.IsNullOrWhiteSpace(name)||Path.IsPathRooted(name)||name.Contains(":")) throw new InvalidDataException("Unsafe file name: "+name); var parts=name.Replace('\\','/').Split('/'); if(parts.Any(p=>p==".."||p=="."||p.Length==0||p.EndsWith(".")||p.EndsWith(" ")||p.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Regex.IsMatch(p,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])($|\\.)",RegexOptions.IgnoreCase))) throw new InvalidDataException("Unsafe file name: "+name); var full=Path.GetFullPath(Path.Combine(root,name)); var basis=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; if(!full.StartsWith(basis,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("File leaves installation folder."); return full; }
 /// <summary>
 /// Comparing offset with Length-count avoids the overflow that offset+count could reach.
 /// Stream.Read may return fewer bytes than asked, so the loop keeps reading until count bytes
 /// arrive or the stream ends, and a shortfall throws EndOfStreamException. The stream position
 /// moves, so callers sharing one stream must not interleave reads.
 /// </summary>
 public static byte[] Read(Stream stream,long offset,int count){ if(offset<0||count<0||offset>stream.Length-count) throw new InvalidDataException("Truncated source file.");stream.Position=offset;byte[] b=new byte[count];int n=0,r;while(n<count&&(r=stream.Read(b,n,count-n))>0)n+=r;if(n!=count)throw new EndOfStreamException();return b; }
 /// <summary>
 /// BE reads an unsigned 32-bit big-endian value at p, so bytes 12 34 56 78 give 0x12345678; LE24
 /// reads three little-endian bytes, so 01 02 03 gives 0x030201. Neither checks bounds, so an index
 /// past the array throws IndexOutOfRangeException.
 /// </summary>
 public static uint BE(byte[] b,int p){return ((uint)b[p]<<24)|((uint)b[p+1]<<16)|((uint)b[p+2]<<8)|b[p+3];} public static int LE24(byte[] b,int p){return b[p]|(b[p+1]<<8)|(b[p+2]<<16);}
 /// <summary>
 /// Returns the digest as 64 lowercase hex characters without separators, the form the Disc hash
 /// constants use, hashing from the stream's current position to its end.
 /// </summary>
 public static string Hash(Stream s){using(var a=SHA256.Create())return BitConverter.ToString(a.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// The path overload opens the file read-only and closes it afterwards; the buffer overload wraps
 /// the bytes in a MemoryStream; both delegate to the stream version.
 /// </summary>
 public static string Hash(string p){using(var f=File.OpenRead(p))return Hash(f);} public static string Hash(byte[] b){using(var m=new MemoryStream(b))return Hash(m);}
 /// <summary>
 /// Lists files depth-first, each folder's own files before its subfolders. Enumeration is lazy, so
 /// a reparse point such as a symbolic link or junction throws IOException only when iteration
 /// reaches it, after earlier files were already yielded; linked folders are refused before they
 /// are entered, keeping the recursion inside the real tree.
 /// </summary>
 public static IEnumerable<string> Files(string path){foreach(var file in Directory.GetFiles(path)){if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked source files are not supported.");yield return file;}foreach(var folder in Directory.GetDirectories(path)){if((File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked source folders are not supported.");foreach(var file in Files(folder))yield return file;}}
 /// <summary>
 /// Embedded quotes are removed rather than escaped, and trailing backslashes are doubled so they
 /// cannot escape the closing quote, so the result stays one argument. 1610612736 bytes gives
 /// "1.50 GB".
 /// </summary>
 public static string Quote(string s){s=s.Replace("\"","");return "\""+s+new string('\\',s.Length-s.TrimEnd('\\').Length)+"\"";} public static string Size(long n){return (n/1073741824.0).ToString("0.00")+" GB";}
 /// <summary>
 /// Creates any missing parent folders, then writes the text as UTF-8 without a byte-order mark,
 /// replacing an existing file.
 /// </summary>
 public static void Write(string p,string s){Directory.CreateDirectory(Path.GetDirectoryName(p));File.WriteAllText(p,s,new UTF8Encoding(false));}
}
/// <summary>
/// Holds either an extracted folder (IsFolder, no stream) or an ISO opened for the object's
/// lifetime; the constructor fills Entries and the Validate methods may then run. Copy and Bytes
/// move the single stream's position, so calls on one instance must not overlap.
/// </summary>
public sealed class Disc : IDisposable {
 /// <summary>
 /// SHA-256 digests of default.xex that ValidateRetail accepts, one for each supported release.
 /// </summary>
 public const string RetailHash="e50192f437bd1ff70a65fae8b5561aa822ab91052fe35fd500594689e130859e";
 public const string Rev1Hash="878618dcc302e4662596fea699e17248b0b1638637c3c64c05e42f03f9390e17";
 /// <summary>
 /// IsRev1 is set only by ValidateRetail, so ExecutableHash reports RetailHash until that call
 /// finds the Rev 1 executable.
 /// </summary>
 public string ExecutableHash{get{return IsRev1?Rev1Hash:RetailHash;}} public bool IsRev1{get;private set;}
 /// <summary>
 /// partition is the byte offset where the constructor found the volume descriptor; every sector
 /// number read from the ISO is relative to it.
 /// </summary>
 public readonly string PathName; public readonly bool IsFolder; public readonly List<Entry> Entries=new List<Entry>(); private FileStream stream; private long partition;
 /// <summary>
 /// Sectors of directory tables already walked; a second visit means the tree loops back on itself
 /// and is rejected.
 /// </summary>
 private HashSet<long> directories=new HashSet<long>();
 /// <summary>
 /// Folder mode makes each name relative with forward slashes and passes it through Safe.Child so
 /// an unusable name fails here, then returns without opening a stream. ISO mode tries each
 /// candidate offset in order until the 20-byte signature matches at 0x10000 bytes (sector 32) past
 /// it; bytes 20 and 24 of that descriptor give the root directory sector and length. Any failure
 /// after opening disposes the stream before rethrowing. Names are compared ignoring case because
 /// they would collide on a case-insensitive file system.
 /// </summary>
 public Disc(string path){PathName=Path.GetFullPath(path);IsFolder=Directory.Exists(path); if(IsFolder){foreach(var file in Safe.Files(PathName)){var name=file.Substring(PathName.TrimEnd(Path.DirectorySeparatorChar).Length+1).Replace('\\','/');Safe.Child(PathName,name);Entries.Add(new Entry(){Name=name,Size=new FileInfo(file).Length});}return;} stream=File.OpenRead(path);byte[] v=null;foreach(var off in new[]{0L,265879552L,34078720L}){if(stream.Length>=off+0x10800){var h=Safe.Read(stream,off+0x10000,0x800);if(Encoding.ASCII.GetString(h,0,20)=="MICROSOFT*XBOX*MEDIA"){partition=off;v=h;break;}}} if(v==null){Dispose();throw new InvalidDataException("This is not a supported Xbox 360 game ISO.");} try { Walk(BitConverter.ToUInt32(v,20),BitConverter.ToUInt32(v,24),"",0); if(Entries.Select(e=>e.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=Entries.Count)throw new InvalidDataException("Duplicate disc paths."); } catch{Dispose();throw;}}
 /// <summary>
 /// Each directory table is a binary tree of nodes: left and right child offsets at bytes 0 and 2
 /// are stored in 4-byte units (a stored 3 means byte 12), with 0 meaning no child; the start
 /// sector is at 4, the size at 8, attributes at 12, the name length at 13 and the name from 14.
 /// Bit 0x10 marks a subdirectory, walked recursively under a slash-joined prefix. An explicit
 /// stack replaces recursion within one table, and seen rejects revisited nodes. The Safe.Child
 /// call only validates the name; its result is discarded.
 /// </summary>
 private void Walk(uint sector,uint length,string prefix,int depth){if(length==0)return;if(depth>32||length>0x1000000||!directories.Add(sector))throw new InvalidDataException("Invalid disc directory.");if(length==0)return;byte[] d=Safe.Read(stream,partition+sector*2048L,(int)length);HashSet<int> seen=new HashSet<int>();var pending=new Stack<int>();pending.Push(0);while(pending.Count>0){int p=pending.Pop();if(p<0||p+14>d.Length||!seen.Add(p))throw new InvalidDataException("Invalid disc entry.");int left=BitConverter.ToUInt16(d,p)*4,right=BitConverter.ToUInt16(d,p+2)*4;int n=d[p+13];if(n==0||p+14+n>d.Length)throw new InvalidDataException("Invalid disc file name.");string name=Encoding.ASCII.GetString(d,p+14,n),full=prefix+name;Safe.Child(Path.GetTempPath(),full);uint s=BitConverter.ToUInt32(d,p+4),z=BitConverter.ToUInt32(d,p+8);const int Directory=0x10;if((d[p+12]&Directory)!=0)Walk(s,z,full+"/",depth+1);else {long o=partition+s*2048L;if(o>stream.Length-z)throw new InvalidDataException("Disc file is truncated.");Entries.Add(new Entry(){Name=full,Offset=o,Size=z});}if(left!=0)pending.Push(left);if(right!=0)pending.Push(right);if(Entries.Count>100000)throw new InvalidDataException("Too many disc files.");}}
 /// <summary>
 /// Loads a whole entry into memory for inspection; the 16 MiB cap keeps the int cast of Size in
 /// range. Folder entries are resolved again through Safe.Child.
 /// </summary>
 public byte[] Bytes(Entry e){if(e.Size>0x1000000)throw new InvalidDataException("Unexpectedly large metadata file.");return IsFolder?File.ReadAllBytes(Safe.Child(PathName,e.Name)):Safe.Read(stream,e.Offset,(int)e.Size);}
 /// <summary>
 /// Hashes default.xex, matched ignoring case, and sets IsRev1 before any other check; a missing
 /// executable throws the same error as a wrong hash, and SingleOrDefault throws if two entries
 /// share that name ignoring case.
 /// </summary>
 public void ValidateRetail(){var e=Entries.SingleOrDefault(x=>x.Name.Equals("default.xex",StringComparison.OrdinalIgnoreCase));var hash=e==null?"":Safe.Hash(Bytes(e));IsRev1=hash==Rev1Hash;if(hash!=RetailHash&&!IsRev1)throw new InvalidDataException("Select a clean US original or US Rev 1 Perfect Dark Zero ISO or extracted folder.");
  // Every name in the revision's index must exist, ignoring case, with exactly the same byte size;
  // contents are not hashed here and extra files on the source are accepted.
  string index=Path.Combine(Engine.Root,IsRev1?"rev1-index.json":"retail-index.json");if(!File.Exists(index))throw new IOException("The installer's disc file index is missing.");var manifest=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Entry[]>(File.ReadAllText(index));var m=Entries.ToDictionary(x=>x.Name,StringComparer.OrdinalIgnoreCase);foreach(var expected in manifest){Entry found;if(!m.TryGetValue(expected.Name,out found)||found.Size!=expected.Size)throw new InvalidDataException("The game source is incomplete or modified: "+expected.Name+". Select a clean US ISO or extraction.");}
  // A Rev 1 source carrying default.xexp beside the executable is refused even when every indexed
  // file matched.
  if(IsRev1 && Entries.Any(x=>x.Name.Equals("default.xexp",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Remove the separately added title-update patch from this Rev 1 extraction, or select the clean Rev 1 ISO.");}
 /// <summary>
 /// The big-endian count at offset 20 gives how many 8-byte key/value pairs follow from offset 24.
 /// For a pair whose key is 262150 the value is an offset into the file, and the 32-bit value 12
 /// bytes past it must equal the title ID that Stfs also requires. The loop stops at the count or
 /// the end of the data, whichever comes first, and one matching pair is enough.
 /// </summary>
 public void ValidateLanguage(){Entry e=Entries.SingleOrDefault(x=>x.Name.Equals("default.xex",StringComparison.OrdinalIgnoreCase));if(e==null)throw new InvalidDataException("No game executable found on this language disc.");byte[] d=Bytes(e);if(d.Length<24||Encoding.ASCII.GetString(d,0,4)!="XEX2")throw new InvalidDataException("Invalid language disc.");uint n=Safe.BE(d,20);bool found=false;for(uint i=0;i<n&&24+i*8+8<=d.Length;i++){int q=24+(int)i*8;if(Safe.BE(d,q)==262150){uint b=Safe.BE(d,q+4);if(b+16<=d.Length&&Safe.BE(d,(int)b+12)==1297287123)found=true;}}if(!found)throw new InvalidDataException("This language source is not Perfect Dark Zero.");}
 /// <summary>
 /// FileMode.CreateNew makes the copy fail when output already exists. ISO copies first seek the
 /// shared stream to the entry's offset, so two copies from one Disc must not run at once.
 /// </summary>
 public void Copy(Entry e,string output,Action<long> progress,System.Threading.CancellationToken token){Directory.CreateDirectory(Path.GetDirectoryName(output));using(var dest=new FileStream(output,FileMode.CreateNew,FileAccess.Write))if(IsFolder){using(var src=File.OpenRead(Safe.Child(PathName,e.Name)))CopyStream(src,dest,e.Size,progress,token);}else{stream.Position=e.Offset;CopyStream(stream,dest,e.Size,progress,token);}}
 /// <summary>
 /// Copies exactly length bytes in chunks of at most 1 MiB, checking cancellation before each chunk
 /// and passing each chunk's byte count to progress. A source that ends early throws
 /// EndOfStreamException; a cancelled or failed copy leaves the partial destination in place.
 /// </summary>
 public static void CopyStream(Stream src,Stream dest,long length,Action<long> progress,System.Threading.CancellationToken token){var b=new byte[1048576];long left=length;while(left>0){token.ThrowIfCancellationRequested();int n=src.Read(b,0,(int)Math.Min(left,b.Length));if(n==0)throw new EndOfStreamException();dest.Write(b,0,n);left-=n;progress(n);}}
 public void Dispose(){if(stream!=null)stream.Dispose();}
}
/// <summary>
/// Every data read, whether for extraction, in-memory loading or verification, goes through Block,
/// so each block is hash-checked before use.
/// </summary>
public sealed class Stfs : IDisposable {
 public string Name; public string DisplayName; public uint TitleId; public uint ContentType; public readonly List<Entry> Entries=new List<Entry>(); private FileStream stream;
 /// <summary>
 /// Byte offset of the block area: the header size rounded up to a 4096-byte boundary, so 0x971A
 /// becomes 0xA000.
 /// </summary>
 private long start;
 /// <summary>
 /// starts[i] is the first block of Entries[i], so both lists must keep the same order.
 /// </summary>
 private List<int> starts=new List<int>();
 /// <summary>
 /// Reads the first 0xA000 bytes and requires the LIVE or PIRS magic, the low bit of byte 891 set,
 /// and the expected title ID. The display name is up to 128 UTF-16 big-endian characters, cut at
 /// the first NUL. The file table starts at the 24-bit little-endian block number at 0x37E and
 /// spans the 16-bit count at 0x37C, capped at 4096 blocks. Any exception disposes the stream
 /// before rethrowing.
 /// </summary>
 public Stfs(string path){Name=Path.GetFileName(path);stream=File.OpenRead(path);try{var h=Safe.Read(stream,0,0xA000);string id=Encoding.ASCII.GetString(h,0,4);if((id!="LIVE"&&id!="PIRS")||(h[891]&1)==0)throw new InvalidDataException("Unsupported add-on package.");TitleId=Safe.BE(h,0x360);ContentType=Safe.BE(h,0x344);if(TitleId!=1297287123)throw new InvalidDataException("This add-on belongs to a different game.");DisplayName=Encoding.BigEndianUnicode.GetString(h,0x411,256).Split('\0')[0];start=(Safe.BE(h,0x340)+0xFFFL)&~0xFFFL;int t=Safe.LE24(h,0x37E);int tableBlocks=h[0x37C]|(h[0x37D]<<8);if(tableBlocks>4096)throw new InvalidDataException("Invalid package table.");var names=new List<string>(); var seen=new HashSet<int>();
 // Table blocks are followed through each block's next link, and seen rejects a chain that
 // revisits a block. A zero first byte ends a block's 64-byte records; byte 0x28 holds the name
 // length in its low six bits (1 to 40) and bit 0x80 for folders, 0x32 the big-endian parent
 // record index (0xFFFF for the root), 0x2F the first block and 0x34 the size. Folders enter names
 // but not Entries, and a parent must be an earlier record.
 for(int b=0;b<tableBlocks;b++){if(!seen.Add(t))throw new InvalidDataException("Cyclic package table.");int next;var block=Block(t,out next);t=next;for(int p=0;p<0x1000;p+=0x40){if(block[p]==0)break;int size=block[p+0x28]&0x3F;if(size>40||size==0)throw new InvalidDataException("Invalid package name.");string n=Encoding.UTF8.GetString(block,p,size);int parent=(block[p+0x32]<<8)|block[p+0x33];if(parent!=0xFFFF && parent>=names.Count)throw new InvalidDataException("Invalid package parent.");string full=(parent==0xFFFF?"":names[parent]+"/")+n;Safe.Child(Path.GetTempPath(),full);names.Add(full);if((block[p+0x28]&0x80)==0){Entries.Add(new Entry(){Name=full,Size=Safe.BE(block,p+0x34)});starts.Add(Safe.LE24(block,p+0x2F));}}} if(Entries.Select(e=>e.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=Entries.Count)throw new InvalidDataException("Duplicate package files.");}catch{Dispose();throw;}}
 /// <summary>
 /// Maps logical block i to a physical block by skipping the hash-table blocks placed before each
 /// run of 170 data blocks, plus higher-level tables every 28900. The block's SHA-1 must match the
 /// first 20 bytes of its 24-byte record, whose last three bytes give the next block. For i=5:
 /// level=5+1=6 and table=0. For i=170: level=170+2+1=173 and table=171+0+1+0=172, just before it.
 /// </summary>
 private byte[] Block(int i,out int next){if(i<0||i>=0xFFFFFF)throw new InvalidDataException("Invalid package block.");long level=i,cap=0xAAL;for(int h=0;h<3;h++){level+=(i+cap)/cap;if(i<cap)break;cap*=0xAAL;}var b=Safe.Read(stream,start+level*4096,4096);long table=i<170?0:i/170*171+i/28900+1+(i<28900?0:1);var r=Safe.Read(stream,start+table*4096+(i%170)*24,24);using(var sha=SHA1.Create()){if(!sha.ComputeHash(b).SequenceEqual(r.Take(20)))throw new InvalidDataException("Damaged add-on: block "+i+" failed verification. Select a clean copy.");}next=(int)Safe.BE(r,20)&0xFFFFFF;return b;}
 /// <summary>
 /// Each block supplies 4096 bytes except the last, which gives only what remains of Size.
 /// CreateNew makes an existing output file stop extraction; cancellation is checked per block and
 /// seen rejects a looping chain.
 /// </summary>
 public void Extract(string folder,Action<long> progress,System.Threading.CancellationToken token){for(int f=0;f<Entries.Count;f++){var e=Entries[f];string p=Safe.Child(folder,e.Name);Directory.CreateDirectory(Path.GetDirectoryName(p));using(var d=new FileStream(p,FileMode.CreateNew)){long left=e.Size;int block=starts[f];var seen=new HashSet<int>();while(left>0){token.ThrowIfCancellationRequested();if(!seen.Add(block))throw new InvalidDataException("Cyclic package file.");int next;var bytes=Block(block,out next);int n=(int)Math.Min(0x1000,left);d.Write(bytes,0,n);progress(n);left-=n;block=next;}}}}
 /// <summary>
 /// Entries.IndexOf compares by reference because Entry does not override equality, so e must come
 /// from this package's own Entries; any other Entry gives -1 and indexing starts then throws
 /// ArgumentOutOfRangeException.
 /// </summary>
 public byte[] Bytes(Entry e){if(e.Size>0x1000000)throw new InvalidDataException("Metadata too large.");using(var m=new MemoryStream()){long left=e.Size;int block=starts[Entries.IndexOf(e)];var seen=new HashSet<int>();while(left>0){if(!seen.Add(block))throw new InvalidDataException("Cyclic package file.");int next;var b=Block(block,out next);int n=(int)Math.Min(0x1000,left);m.Write(b,0,n);left-=n;block=next;}return m.ToArray();}}
 /// <summary>
 /// Walks every file's chain and hash-checks each block without keeping the data, so a damaged
 /// package is refused before anything is written.
 /// </summary>
 public void Verify(){for(int i=0;i<Entries.Count;i++){long left=Entries[i].Size;int block=starts[i];var seen=new HashSet<int>();while(left>0){if(!seen.Add(block))throw new InvalidDataException("Cyclic package file.");int next;Block(block,out next);left-=Math.Min(0x1000,left);block=next;}}}
 public void Dispose(){if(stream!=null)stream.Dispose();}
}
}
