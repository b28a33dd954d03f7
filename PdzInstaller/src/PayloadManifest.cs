/*
 * Plain field records describing a payload: a version string and its files, each with a source,
 * destination, group, SHA-256 hash and byte size.
 */
using System.Security.Cryptography;
using System.Web.Script.Serialization;
namespace PdzInstaller {
public sealed class PayloadFile { public string source,destination,group,sha256; public long size; }
public sealed class PayloadManifest { public string version; public PayloadFile[] files; }
}
