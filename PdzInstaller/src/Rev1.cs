/*
 * Converts a game executable to the Rev 1 form by running a bundled image reader and then applying
 * a binary delta through the Windows msdelta library. Normalize is the entry point: it checks the
 * bundled tools and the source file, runs the reader in a staging folder, and passes the image it
 * produced to Apply. Apply writes the patched bytes back over the assets copy. Every stage checks
 * a size or a hash and throws when that check fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows;

namespace PdzInstaller;

/// <summary>Applies the TU3 -> Rev 1 compatibility patch to the game executable.</summary>
public static class Rev1
{
    /// <summary>
    /// Hash that the extracted image must match before Apply will patch it.
    /// </summary>
    public const string ImageHash = "a3ef12d51bfba1c35127d5f9bb349beaf345de64a7133c25d0ff1023d0c1cb8e";
    public const string OutputHash = "f6fbe8935aaf164888e3e662344d8426316066684fd5ecec4b6a732599734916";
    /// <summary>
    /// Length of the buffer handed to msdelta, so the patched result must be exactly this many
    /// bytes.
    /// </summary>
    public const int OutputSize = 20856832;

    [DllImport("msdelta.dll", SetLastError = true)]
    static extern bool ApplyDeltaProvidedB(long flags, Input source, Input delta, IntPtr target, UIntPtr size);

    /// <summary>
    /// Sequential layout matches msdelta's input record: data pointer, size, then an int flag;
    /// Editable stays 0 here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Input { public IntPtr Data; public UIntPtr Size; public int Editable; }

    public static void ValidateTools()
    {
        var m = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<PayloadFile[]>(File.ReadAllText(Path.Combine(Engine.Root, "rev1-tools.json")));
        var expected = new HashSet<string>(new[] { "tools/rev1-image.exe", "tools/rexruntime.dll", "tools/rev1-tu3.delta" }, StringComparer.OrdinalIgnoreCase);
        // The manifest must hold exactly three entries, and HashSet.Remove fails on a repeat, so
        // listing tools/rexruntime.dll twice throws on the second copy even though the count is
        // right.
        if (m == null || m.Length != 3) throw new InvalidDataException("Incomplete Rev 1 tools manifest.");
        foreach (var f in m) if (f == null || !expected.Remove(f.source)) throw new InvalidDataException("Unexpected Rev 1 compatibility tool.");
        // The checks short-circuit in order, so a missing file never reaches FileInfo or hashing.
        foreach (var f in m)
            if (!File.Exists(Safe.Child(Engine.Root, f.source)) || new FileInfo(Safe.Child(Engine.Root, f.source)).Length != f.size ||
                Safe.Hash(Safe.Child(Engine.Root, f.source)) != f.sha256)
                throw new InvalidDataException("Rev 1 compatibility tool failed verification: " + f.source);
    }

    public static byte[] Apply(byte[] source, byte[] delta)
    {
        // The image is checked again here even though Normalize checks its length, because Apply
        // can be called on its own.
        if (source.Length != 20840448 || Safe.Hash(source) != ImageHash) throw new InvalidDataException("Rev 1 executable image failed verification.");
        if (delta.Length == 0 || delta.Length > 1024 * 1024) throw new InvalidDataException("Invalid Rev 1 compatibility patch.");
        var output = new byte[OutputSize];
        // Pinning keeps the GC from moving the three arrays while native code reads and writes
        // through their addresses; the finally block frees them in reverse order.
        var a = GCHandle.Alloc(source, GCHandleType.Pinned);
        var b = GCHandle.Alloc(delta, GCHandleType.Pinned);
        var c = GCHandle.Alloc(output, GCHandleType.Pinned);
        try
        {
            var input = new Input { Data = a.AddrOfPinnedObject(), Size = (UIntPtr)source.Length };
            var patch = new Input { Data = b.AddrOfPinnedObject(), Size = (UIntPtr)delta.Length };
            if (!ApplyDeltaProvidedB(0, input, patch, c.AddrOfPinnedObject(), (UIntPtr)output.Length))
                throw new InvalidDataException("Unable to apply Rev 1 compatibility patch.");
        }
        finally { c.Free(); b.Free(); a.Free(); }
        if (Safe.Hash(output) != OutputHash) throw new InvalidDataException("Rev 1 compatibility output failed verification.");
        return output;
    }

    public static void Normalize(string assets, string stage, System.Threading.CancellationToken token)
    {
        ValidateTools();
        // The assets copy must match a known source before it is replaced at the end of this
        // method.
        if (Safe.Hash(Path.Combine(assets, "default.xex")) != "878618dcc302e4662596fea699e17248b0b1638637c3c64c05e42f03f9390e17")
            throw new InvalidDataException("Rev 1 source failed verification.");
        var work = Safe.Child(stage, "rev1-conversion");
        Directory.CreateDirectory(work);
        foreach (var name in new[] { "rev1-image.exe", "rexruntime.dll" })
            File.Copy(Path.Combine(Engine.Root, "tools", name), Path.Combine(work, name));
        var bin = Path.Combine(work, "image.bin");
        var psi = new ProcessStartInfo(Path.Combine(work, "rev1-image.exe"), Safe.Quote(assets) + " " + Safe.Quote(bin)) {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = work,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using (var process = Process.Start(psi))
        {
            // The empty handlers drain the redirected pipes so the child process cannot stall on a
            // full output buffer.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
            var timer = Stopwatch.StartNew();
            while (!process.WaitForExit(200))
                if (token.IsCancellationRequested || timer.Elapsed.TotalSeconds > 120)
                {
                    // After killing the process, a cancellation surfaces as
                    // OperationCanceledException; only a real timeout past 120 seconds reaches the
                    // IOException.
                    process.Kill(); process.WaitForExit(); token.ThrowIfCancellationRequested();
                    throw new IOException("Rev 1 conversion timed out.");
                }
            // The parameterless wait lets the asynchronous output readers finish before ExitCode
            // is read.
            process.WaitForExit();
            if (process.ExitCode != 0) throw new IOException("Rev 1 image reader failed (" + process.ExitCode + ").");
        }
        token.ThrowIfCancellationRequested();
        if (!File.Exists(bin) || new FileInfo(bin).Length != 20840448) throw new InvalidDataException("Incomplete Rev 1 executable image.");
        var patched = Apply(File.ReadAllBytes(bin), File.ReadAllBytes(Path.Combine(Engine.Root, "tools/rev1-tu3.delta")));
        File.WriteAllBytes(Path.Combine(assets, "default.xex"), patched);
        // The recursive delete runs only when the work path still resolves to the staging child
        // path.
        if (Path.GetFullPath(work) != Safe.Child(stage, "rev1-conversion")) throw new IOException("Invalid conversion staging path.");
        Directory.Delete(work, true);
    }
}

/// <summary>
/// Plain holder with two public fields and no logic of its own.
/// </summary>
public sealed class ArtCatalog
{
    public Dictionary<string, string> roles;
    public string[] comics;
}
