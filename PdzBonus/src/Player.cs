/*
 * Builds a windowed player that lists bonus media files found under a content folder and plays the
 * chosen one through libvlc inside a panel, driven by keyboard, mouse, on-screen buttons or an
 * XInput gamepad. The constructor lays out the controls. Start then runs once the form is shown:
 * it scans the files, loads the bundled VLC libraries and starts a 40 ms timer. Play and Back swap
 * between the menu and the video, and Release frees the per-feature native objects. Poll runs on
 * each timer tick, refreshing the seek bar, watching for playback end or error, and reading the
 * gamepad.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Collections.Generic;

namespace PdzBonus {
    /// <summary>
    /// The form owns three native handles. The libvlc instance lives from Start until the form
    /// closes, while the media and player handles are recreated for each feature and freed by
    /// Release.
    /// </summary>
    internal sealed class Player : Form {
        [DllImport("kernel32", CharSet=CharSet.Unicode)] static extern bool SetDllDirectory(string path);
        [DllImport("kernel32", CharSet=CharSet.Unicode)] static extern IntPtr LoadLibrary(string path);
        [DllImport("libvlc", CallingConvention=CallingConvention.Cdecl)] static extern IntPtr libvlc_new(int count, IntPtr args);
        [DllImport("libvlc", CallingConvention=CallingConvention.Cdecl)] static extern IntPtr libvlc_media_new_location(IntPtr lib, byte[] path);
        [DllImport("libvlc", CallingConvention=CallingConvention.Cdecl)] static extern IntPtr libvlc_media_new_path(IntPtr lib, byte[] path);
        [DllImport("libvlc", CallingConvention=CallingConvention.Cdecl)] static extern IntPtr libvlc_media_player_new_from_media(IntPtr media);
        [DllImport("libvlc", CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_media_add_option(IntPtr media, byte[] option);
        [DllImport("libvlc", CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_media_player_set_hwnd(IntPtr player, IntPtr window);
        [DllImport("libvlc", CallingConvention=CallingConvention.Cdecl)] static extern int libvlc_media_player_play(IntPtr player);
        [DllImport("libvlc", CallingConvention=CallingConvention.Cdecl)] static extern int libvlc_media_player_get_state(IntPtr player);
        [DllImport("libvlc", CallingConvention=CallingConvention.Cdecl)] static extern int libvlc_video_get_size(IntPtr player, uint num, out uint width, out uint height);
        [DllImport("libvlc", CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_media_player_navigate(IntPtr player, uint mode);
        [DllImport("libvlc", CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_media_player_pause(IntPtr player);
        [DllImport("libvlc", CallingConvention=CallingConvention.Cdecl)] static extern long libvlc_media_player_get_time(IntPtr player);
        [DllImport("libvlc", CallingConvention=CallingConvention.Cdecl)] static extern long libvlc_media_player_get_length(IntPtr player);
        [DllImport("libvlc", CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_media_player_set_time(IntPtr player, long milliseconds);
        [DllImport("libvlc", CallingConvention=CallingConvention.Cdecl)] static extern int libvlc_media_player_is_seekable(IntPtr player);
        [DllImport("libvlc", CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_media_player_stop(IntPtr player);
        [DllImport("libvlc", CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_media_player_release(IntPtr player);
        [DllImport("libvlc", CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_media_release(IntPtr media);
        [DllImport("libvlc", CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_release(IntPtr instance);
        [DllImport("libvlc", CallingConvention=CallingConvention.Cdecl)] static extern void libvlc_video_set_key_input(IntPtr player, uint value);

        /// <summary>
        /// A zero value means "not created". Every native call site checks the handle or the
        /// playing flag first.
        /// </summary>
        IntPtr instance, media, player;
        readonly Panel video;
        readonly Timer timer;
        /// <summary>
        /// Gamepad button mask from the previous poll, used to act only on buttons that have just
        /// gone down.
        /// </summary>
        ushort previous;
        /// <summary>
        /// Counts timer ticks so that slower work in Poll can run on every fifth or every 125th
        /// tick.
        /// </summary>
        int ticks;
        string source;
        /// <summary>
        /// The probe flag comes from a --probe argument. In that mode the first item plays at start
        /// and diagnostics are appended to bonus-probe.txt.
        /// </summary>
        bool probe, playing;
        string[] movies;
        readonly ListBox menu;
        readonly TrackBar seek;
        readonly Label elapsed;
        Button rewind, forward;
        bool seeking;
        /// <summary>
        /// requestedTime is the last clamped target passed to set_time. It stands in for the
        /// reported time while seekDisplayUntil is in the future.
        /// </summary>
        long duration, requestedTime;
        DateTime seekDisplayUntil;

        /// <summary>
        /// libvlc takes C strings, so the UTF-8 bytes get a terminating NUL.
        /// </summary>
        static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s + "\0"); }

        /// <summary>
        /// Sequential layout so the struct matches the XInput gamepad state that XInputGetState
        /// fills in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct Pad {
            public uint packet; public ushort buttons; public byte leftTrigger, rightTrigger;
            public short lx, ly, rx, ry;
        }
        [DllImport("xinput1_4.dll")] static extern uint XInputGetState(uint user, out Pad state);

        /// <summary>
        /// Any exception escaping the form is written in full to bonus-error.txt next to the
        /// executable, and its message is shown.
        /// </summary>
        [STAThread] static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try { Application.Run(new Player(args)); }
            catch (Exception e) {
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bonus-error.txt"), e.ToString());
                MessageBox.Show(e.Message, "PDZ Bonus DVD");
            }
        }

        Player(string[] args) {
            Text = "Perfect Dark Zero — Bonus DVD"; Width = 1100; Height = 760;
            MinimumSize = new Size(700, 500); StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            // A first argument that is not a -- switch is taken as the content folder. Otherwise
            // the default is bonus\contents under the executable's folder.
            source = args.Length > 0 && !args[0].StartsWith("--")
                ? Path.GetFullPath(args[0]) : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bonus", "contents");
            probe = Array.IndexOf(args, "--probe") >= 0;
            video = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
            // 40 ms gives 25 ticks a second, so five ticks are 200 ms and 125 ticks are 5 seconds.
            timer = new Timer { Interval = 40 };
            menu = new ListBox {
                Dock = DockStyle.Fill, BackColor = Color.FromArgb(3, 20, 8), ForeColor = Color.YellowGreen,
                Font = new Font("Segoe UI", 20), BorderStyle = BorderStyle.None, IntegralHeight = false
            };
            // The seek bar holds per-mille of the duration (0 to 1000), not milliseconds.
            seek = new TrackBar {
                Dock = DockStyle.Fill, Minimum = 0, Maximum = 1000, TickStyle = TickStyle.None,
                Enabled = false, AccessibleName = "Seek position", BackColor = Color.FromArgb(7, 20, 8)
            };
            elapsed = new Label {
                Dock = DockStyle.Right, Width = 160, Text = "00:00 / 00:00", TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.LightGreen, AccessibleName = "Playback time"
            };
            FlowLayoutPanel controls = new FlowLayoutPanel {
                Dock = DockStyle.Bottom, Height = 90, BackColor = Color.FromArgb(7, 20, 8), Padding = new Padding(8)
            };
            Label help = new Label {
                Text = "Up/Down: Move   A / Enter: Play   B / M: Menu   Start / Space: Pause\nLeft/Right or D-pad: Seek 10 seconds   Drag the seek bar to jump", ForeColor = Color.LightGreen,
                AutoSize = true, Margin = new Padding(5, 3, 15, 5)
            };
            controls.Controls.Add(help); controls.SetFlowBreak(help, true);
            // All five buttons share one handler that branches on the captured label text.
            foreach (string label in new [] { "Menu", "Pause / Play", "-10 seconds", "+10 seconds", "Exit" }) {
                Button b = new Button {
                    Text = label, AutoSize = true, BackColor = Color.FromArgb(25, 65, 20), ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat
                };
                // The Pause / Play button falls through to the last two branches: it toggles pause
                // while a feature is playing and starts the selected item otherwise.
                b.Click += delegate {
                    if (label == "Exit") Close();
                    else if (label == "Menu") Back(); else if (label == "-10 seconds") SeekBy(-10000);
                    else if (label == "+10 seconds") SeekBy(10000);
                    else if (playing) libvlc_media_player_pause(player);
                    else Play();
                };
                // The seek buttons are kept so that ResetSeek and UpdateSeek can enable them only
                // when the media is seekable.
                if (label == "-10 seconds") rewind = b;
                if (label == "+10 seconds") forward = b;
                controls.Controls.Add(b);
            }
            Panel seekPanel = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = Color.FromArgb(7, 20, 8), Padding = new Padding(12, 5, 12, 0) };
            seekPanel.Controls.Add(seek); seekPanel.Controls.Add(elapsed);
            // Capturing the mouse keeps MouseMove and MouseUp arriving even if the pointer leaves
            // the bar during a drag.
            seek.MouseDown += delegate(object s, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left && seek.Enabled) { seeking = true; seek.Capture = true; SeekPreview(e.X); }
            };
            seek.MouseMove += delegate(object s, MouseEventArgs e) { if (seeking) SeekPreview(e.X); };
            seek.MouseUp += delegate(object s, MouseEventArgs e) {
                // A drag only previews until release. Releasing at value 500 on a 120000 ms
                // feature seeks to 120000 * 500 / 1000 = 60000 ms.
                if (seeking && e.Button == MouseButtons.Left) { SeekPreview(e.X); seeking = false; SeekTo(duration * seek.Value / 1000); seek.Capture = false; }
            };
            // If capture is lost before MouseUp, the drag is still committed at the last previewed
            // value.
            seek.MouseCaptureChanged += delegate {
                if (!seek.Capture && seeking) { seeking = false; SeekTo(duration * seek.Value / 1000); }
            };
            // Scroll events outside a drag, such as from keys the form does not intercept, seek at
            // once. During a drag the commit happens on release instead.
            seek.Scroll += delegate { if (!seeking) SeekTo(duration * seek.Value / 1000); };
            Controls.Add(video); Controls.Add(menu); Controls.Add(seekPanel); Controls.Add(controls);
            // ResetSeek touches rewind and forward, so it must run after the button loop has
            // assigned them.
            ResetSeek();
            Label title = new Label {
                Text = "PERFECT DARK ZERO  /  BONUS DVD\nChoose a feature", Font = new Font("Segoe UI", 24, FontStyle.Bold),
                ForeColor = Color.Gold, BackColor = Color.FromArgb(3, 20, 8), Dock = DockStyle.Top, Height = 120, Padding = new Padding(20)
            };
            Controls.Add(title);
            // The menu shares its area with the video panel, added before it, so it is brought in
            // front as Back() does.
            menu.BringToFront();
            menu.DoubleClick += delegate { Play(); }; Shown += delegate { Start(); };
            timer.Tick += delegate { Poll(); };
            // The timer stops first so Poll cannot use a handle after it is freed. The player and
            // media are released before the instance that created them.
            FormClosed += delegate { timer.Stop(); Release(); if (instance != IntPtr.Zero) libvlc_release(instance); };
        }

        void Start() {
            try {
                // Runs from Shown rather than the constructor so error dialogs have a visible
                // owner and Close works.
                if (!Directory.Exists(source)) throw new IOException("The Bonus DVD content was not found. Install the Bonus DVD option first.");
                List<string> files = new List<string>();
                foreach (string path in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) {
                    string extension = Path.GetExtension(path).ToLowerInvariant();
                    // Only .wmv, .bik and .wma files are kept, found in all subfolders and
                    // skipping names starting with MSGS_.
                    if ((extension == ".wmv" || extension == ".bik" || extension == ".wma") &&
                        !Path.GetFileName(path).StartsWith("MSGS_")) files.Add(path);
                }
                // After sorting, movies[i] and menu.Items[i] describe the same file, and Play
                // relies on that index match.
                files.Sort(); movies = files.ToArray();
                foreach (string movie in movies) {
                    string label = Path.GetFileNameWithoutExtension(movie).Replace("_MASTER", "").Replace("_", " ");
                    if (label.Equals("puntercomplete", StringComparison.OrdinalIgnoreCase)) label = "Kameo Elements of Power Trailer";
                    if (label == "PDZBD Background") label = "Bonus disc background music";
                    menu.Items.Add(label);
                }
                // An empty folder is rejected only after the loop, which added nothing, so the
                // menu stays empty.
                if (movies.Length == 0) throw new IOException("No bonus videos found.");
                menu.SelectedIndex = 0;
                string vlcDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bonus", "vlc");
                if (!File.Exists(Path.Combine(vlcDir, "libvlc.dll"))) throw new IOException("The playback components are missing. Reinstall the Bonus DVD option.");
                // The bundled folder is added to the DLL search path and its plugin folder is
                // exported before libvlccore and libvlc are preloaded by full path, so the libvlc
                // imports resolve to these copies.
                SetDllDirectory(vlcDir);
                Environment.SetEnvironmentVariable("VLC_PLUGIN_PATH", Path.Combine(vlcDir, "plugins"));
                if (LoadLibrary(Path.Combine(vlcDir, "libvlccore.dll")) == IntPtr.Zero || LoadLibrary(Path.Combine(vlcDir, "libvlc.dll")) == IntPtr.Zero)
                    throw new IOException("Could not load the 64-bit DVD player.");
                instance = libvlc_new(0, IntPtr.Zero);
                if (instance == IntPtr.Zero) throw new IOException("Could not initialize DVD playback.");
                // The timer starts only after the instance exists, since Poll and Play both use
                // it.
                timer.Start(); menu.Focus(); if (probe) Play();
            } catch (Exception e) {
                // Any failure in the startup steps is shown and closes the form.
                MessageBox.Show(this, e.Message, "Bonus DVD", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// Safe to call when nothing is playing: each handle is checked and set back to zero, so
        /// repeated calls free nothing twice.
        /// </summary>
        void Release() {
            seeking = false; seek.Capture = false;
            // The player is stopped and released before the media it was built from.
            if (player != IntPtr.Zero) { libvlc_media_player_stop(player); libvlc_media_player_release(player); player = IntPtr.Zero; }
            if (media != IntPtr.Zero) { libvlc_media_release(media); media = IntPtr.Zero; }
            ResetSeek();
        }

        void ResetSeek() {
            // Returns the seek UI to its idle state. The display window is cleared so UpdateSeek
            // reads the live time again.
            duration = 0; seek.Value = 0; seek.Enabled = false; rewind.Enabled = forward.Enabled = false;
            elapsed.Text = "00:00 / 00:00"; seekDisplayUntil = DateTime.MinValue;
        }

        /// <summary>
        /// Negative input shows as zero. For example, 65000 ms gives 01:05 and 3725000 ms gives
        /// 1:02:05.
        /// </summary>
        static string Clock(long ms) {
            TimeSpan ts = TimeSpan.FromMilliseconds(Math.Max(0, ms));
            return ts.TotalHours >= 1 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"mm\:ss");
        }

        void SeekPreview(int x) {
            const int pad = 13;
            // The 13 px pad trims the track ends. On a 426 px bar the usable width is 400, so x =
            // 213 gives (213 - 13) * 1000 / 400 = 500, clamped to 0 to 1000.
            seek.Value = (int)Math.Max(0, Math.Min(1000, (x - pad) * 1000.0 / Math.Max(1, seek.ClientSize.Width - pad * 2)));
            elapsed.Text = Clock(duration * seek.Value / 1000) + " / " + Clock(duration);
        }

        void SeekTo(long time) {
            // Ignored unless a feature is playing with a known length and libvlc reports it as
            // seekable.
            if (!playing || player == IntPtr.Zero || duration <= 0 || libvlc_media_player_is_seekable(player) == 0) return;
            // Clamps to the range 0 to duration - 250. On a 120000 ms feature, a request of 125000
            // becomes 119750, keeping the target just short of the end.
            requestedTime = Math.Max(0, Math.Min(Math.Max(0, duration - 250), time));
            // For 800 ms the display and SeekBy use requestedTime, so repeated presses add up from
            // the target instead of the time libvlc reported before the seek took effect.
            seekDisplayUntil = DateTime.UtcNow.AddMilliseconds(800);
            libvlc_media_player_set_time(player, requestedTime);
            if (probe) File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bonus-probe.txt"), "seek=" + requestedTime + " state=" + libvlc_media_player_get_state(player) + Environment.NewLine);
            UpdateSeek();
        }

        void SeekBy(long delta) {
            if (player == IntPtr.Zero) return;
            // Inside the display window, +10 s is added to the pending target. Outside it, +10 s
            // is added to the player's current time.
            long now = DateTime.UtcNow < seekDisplayUntil ? requestedTime : Math.Max(0, libvlc_media_player_get_time(player));
            SeekTo(now + delta);
        }

        void UpdateSeek() {
            if (!playing || player == IntPtr.Zero) return;
            // The length is re-read on each call because it can be zero or negative until libvlc
            // knows it.
            duration = Math.Max(0, libvlc_media_player_get_length(player));
            bool seekable = duration > 0 && libvlc_media_player_is_seekable(player) != 0;
            seek.Enabled = seekable; rewind.Enabled = seekable; forward.Enabled = seekable;
            // While dragging, only the enabled state is refreshed so the preview value is not
            // overwritten.
            if (seeking) return;
            long time = DateTime.UtcNow < seekDisplayUntil ? requestedTime : Math.Max(0, libvlc_media_player_get_time(player));
            // A time of 30000 ms in a 120000 ms feature gives 1000 * 30000 / 120000 = 250.
            seek.Value = duration > 0 ? (int)Math.Max(0, Math.Min(1000, 1000.0 * time / duration)) : 0;
            elapsed.Text = Clock(time) + " / " + Clock(duration);
        }

        /// <summary>
        /// playing is cleared before Release, so any timer or seek code reached afterwards bails
        /// out early.
        /// </summary>
        void Back() { playing = false; Release(); menu.Visible = true; menu.BringToFront(); menu.Focus(); }
        void Navigate(int delta) {
            if (playing || menu.Items.Count == 0) return;
            // Wraps around the list: with 5 items, index 0 and delta -1 give (0 - 1 + 5) % 5 = 4.
            // Menu movement is ignored during playback.
            menu.SelectedIndex = (menu.SelectedIndex + delta + menu.Items.Count) % menu.Items.Count;
        }

        void Play() {
            // Nothing plays before Start has created the instance or when no item is selected.
            if (instance == IntPtr.Zero || menu.SelectedIndex < 0) return;
            // Any previous player and media are freed before new ones are created for the selected
            // file.
            Release(); media = libvlc_media_new_path(instance, Utf8(movies[menu.SelectedIndex]));
            libvlc_media_add_option(media, Utf8(":no-video-title-show"));
            player = libvlc_media_player_new_from_media(media);
            libvlc_media_player_set_hwnd(player, video.Handle);
            libvlc_video_set_key_input(player, 0); // Keep the menu's keyboard navigation active
            menu.Visible = false; playing = true;
            // The menu is hidden before play starts. If play reports an error, Back restores the
            // menu before the message appears.
            if (libvlc_media_player_play(player) < 0) { Back(); MessageBox.Show(this, "This bonus feature could not be played."); }
        }

        /// <summary>
        /// Runs before the focused control sees the keys, so the arrow keys, Home and End drive
        /// seeking and the menu instead of moving the list or the track bar.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys key) {
            if (key == Keys.Left) { SeekBy(-10000); return true; }
            if (key == Keys.Right) { SeekBy(10000); return true; }
            if (key == Keys.Home && playing) { SeekTo(0); return true; }
            // Jumps to the same end limit SeekTo clamps to, 250 ms before the reported duration.
            if (key == Keys.End && playing) { SeekTo(duration - 250); return true; }
            if (key == Keys.Up) { Navigate(-1); return true; }
            if (key == Keys.Down) { Navigate(1); return true; }
            // Enter is consumed even while playing, so it does nothing then.
            if (key == Keys.Return) { if (!playing) Play(); return true; }
            if (key == Keys.M || key == Keys.Back) { Back(); return true; }
            // Escape leaves playback first, and a second press closes the form.
            if (key == Keys.Escape) { if (playing) Back(); else Close(); return true; }
            if (key == Keys.Space) { if (playing) libvlc_media_player_pause(player); return true; }
            return base.ProcessCmdKey(ref msg, key);
        }

        void Poll() {
            ticks++;
            // The seek display refreshes every fifth tick, about every 200 ms.
            if (ticks % 5 == 0) UpdateSeek();
            // In probe mode a status line is written every 125 ticks, about every 5 seconds.
            if (playing && probe && ticks % 125 == 0) {
                uint w, h; libvlc_video_get_size(player, 0, out w, out h);
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bonus-probe.txt"),
                    "state=" + libvlc_media_player_get_state(player) + " time=" + libvlc_media_player_get_time(player)
                    + " length=" + duration + " seekable=" + libvlc_media_player_is_seekable(player)
                    + " video=" + w + "x" + h + Environment.NewLine);
            }
            // The libvlc state is checked on every tick. Values 6 and 7 return to the menu, and 7
            // also reports a decoding failure.
            if (playing) {
                int state = libvlc_media_player_get_state(player);
                if (state == 6) Back();             // ended
                else if (state == 7) { Back(); MessageBox.Show(this, "This bonus feature could not be decoded.", "Bonus DVD"); }
            }
            // Gamepad input is ignored while the form lacks focus. previous is cleared, so a
            // button still held on return counts as a new press.
            if (!ContainsFocus) { previous = 0; return; }
            Pad pad;
            // Only the first controller slot that returns success is read, and the loop stops
            // after it.
            for (uint user = 0; user < 4; user++) {
                if (XInputGetState(user, out pad) != 0) continue;
                // Bits set now but not on the last poll are new presses. Holding a button triggers
                // its action once.
                ushort press = (ushort)(pad.buttons & ~previous); previous = pad.buttons;
                // These are XInput's bits for D-pad up, down, left and right, A (0x1000), B
                // (0x2000) and Start (0x0010), matching the help text.
                if ((press & 0x0001) != 0) Navigate(-1);
                if ((press & 0x0002) != 0) Navigate(1);
                if ((press & 0x0004) != 0) SeekBy(-10000);
                if ((press & 0x0008) != 0) SeekBy(10000);
                if ((press & 0x1000) != 0 && !playing) Play();
                if ((press & 0x2000) != 0) Back();
                if ((press & 0x0010) != 0 && playing) libvlc_media_player_pause(player);
                break;
            }
        }
    }
}
