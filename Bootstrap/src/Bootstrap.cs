/*
 * Extracts a zip embedded in the executable into a new temp folder, finds the one installer
 * executable inside it, and runs that installer while a small progress window is shown, returning
 * the installer's exit code. The work runs on a background thread started once the window appears.
 * That thread deletes the temp folder and closes the window when it finishes, which lets
 * Application.Run return. With --verify-package, it only checks the package layout and writes any
 * failure to a text file instead of showing a dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

static class Bootstrap {
  [STAThread]
  static int Main(string[] args) {
    // Verification mode applies only when "--verify-package" is the sole argument.
    bool verify = args.Length == 1 && args[0] == "--verify-package";
    string root = Path.Combine(Path.GetTempPath(), "PDZ-Setup-" + Guid.NewGuid().ToString("N"));
    // Stays 1 unless the worker sets another value before the window closes.
    int result = 1;
    Application.EnableVisualStyles();
    using (Form window = new Form()) {
      window.Text = "Perfect Dark Zero: Reinstated"; window.Width = 460; window.Height = 135; window.StartPosition = FormStartPosition.CenterScreen; window.FormBorderStyle = FormBorderStyle.FixedDialog; window.MaximizeBox = false; window.MinimizeBox = false; window.ControlBox = false;
      Label label = new Label { Text = "Preparing installer...", Left = 22, Top = 18, Width = 400 };
      ProgressBar progress = new ProgressBar { Left = 22, Top = 48, Width = 400, Style = ProgressBarStyle.Marquee };
      window.Controls.Add(label); window.Controls.Add(progress);
      // Starting the work on Shown ensures the window has a handle before the worker calls Invoke
      // and BeginInvoke on it.
      window.Shown += delegate {
        new System.Threading.Thread(delegate() {
          try {
            Directory.CreateDirectory(root);
            // The trailing separator makes the prefix check reject sibling folders whose names
            // merely begin with the root name.
            string rootPath = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using (ZipArchive archive = new ZipArchive(resource, ZipArchiveMode.Read))
              foreach (ZipArchiveEntry entry in archive.Entries) {
                // Each entry must sit under a top-level folder, and that folder is removed, so
                // "pkg/data/a.bin" extracts to "data/a.bin", and "pkg/" itself is skipped.
                int separator = entry.FullName.IndexOf('/'); if (separator < 0) throw new InvalidDataException("Package root missing.");
                string relative = entry.FullName.Substring(separator + 1); if (relative.Length == 0) continue;
                // Entries whose ".." segments resolve outside the temp root are refused.
                string destination = Path.GetFullPath(Path.Combine(root, relative)); if (!destination.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid package path.");
                // Names ending in "/" are directory entries; FileMode.CreateNew makes a second
                // entry with the same path fail.
                if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(destination);
                else { Directory.CreateDirectory(Path.GetDirectoryName(destination)); using (Stream source = entry.Open(), output = new FileStream(destination, FileMode.CreateNew)) source.CopyTo(output); }
              }
            string[] candidates = Directory.GetFiles(root, "PDZ Setup.exe", SearchOption.AllDirectories);
            // The folder holding the only match becomes the package root and the installer's
            // working directory.
            if (candidates.Length != 1) throw new InvalidDataException("Installer executable missing or ambiguous.");
            string packageRoot = Path.GetDirectoryName(candidates[0]);
            if (!File.Exists(Path.Combine(packageRoot, "payload.json"))) throw new InvalidDataException("Installer manifest missing.");
            if (!verify) {
              window.Invoke((Action)delegate { window.Hide(); });
              using (Process process = Process.Start(new ProcessStartInfo(candidates[0]) { WorkingDirectory = packageRoot, UseShellExecute = false })) { process.WaitForExit(); result = process.ExitCode; }
            } else result = 0;
          } catch (Exception error) {
            if (verify) File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "package-verification-error.txt"), error.ToString());
            if (!verify) MessageBox.Show(error.Message, "Unable to prepare PDZ installer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            result = 1;
          } finally { try { if (Directory.Exists(root)) Directory.Delete(root, true); } catch {} window.BeginInvoke((Action)delegate { window.Close(); }); }
        }).Start();
      };
      // Blocks until the worker's BeginInvoke closes the window, so result is final when Main
      // returns it.
      Application.Run(window);
    }
    return result;
  }
}
