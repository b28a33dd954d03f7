/*
 * Runs the installer's single window. The constructor lays out the input rows top to bottom, and
 * the inputs list tracks every control that must be locked while an install runs. Install reads
 * every input on the window's thread into one Selection, then hands it to a background thread that
 * calls Engine.Prepare and then Engine.Install. Progress, errors and the end of the run come back
 * to the window through Progress and BeginInvoke. The work token source exists only while a run is
 * active, and closing the window waits for that run to stop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace PdzInstaller {
/// <summary>
/// The setup window: it builds a Selection from its inputs, then runs Engine.Prepare and
/// Engine.Install on a worker thread with progress and cancellation.
/// </summary>
sealed class Setup : Form {
 /// <summary>
 /// Each text box comes from Row and each combo box from Choice, so each one's position follows
 /// from the order of the constructor's calls.
 /// </summary>
 readonly TextBox game, update, dlc, languages, bonus, target;
 readonly ComboBox text, voice;
 readonly CheckBox shaders;
 readonly Label status;
 readonly ProgressBar bar;
 readonly Button install, cancel;
 /// <summary>
 /// Everything disabled by Busy during a run; the cancel button, status label and bar are left out
 /// so they stay live.
 /// </summary>
 readonly List<Control> inputs = new List<Control>();
 /// <summary>
 /// Non-null exactly while a worker thread is running; the worker's last step on the window's
 /// thread disposes it and sets it back to null.
 /// </summary>
 CancellationTokenSource work;
 /// <summary>
 /// Set when the user closes during a run, so the worker's completion closes the window instead of
 /// re-enabling it.
 /// </summary>
 bool closing;
 /// <summary>
 /// Layout cursor in pixels: each row adds its height, so later controls sit below earlier ones.
 /// </summary>
 int top = 12;

 /// <summary>
 /// WinForms and the file dialogs need a single-threaded apartment on the UI thread.
 /// </summary>
 [STAThread] static void Main() { Application.EnableVisualStyles(); Application.Run(new Setup()); }

 Setup() {
  Text = "PDZ Setup"; StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
  game = Row("Game: ISO file or extracted folder", 1, "Game disc (*.iso)|*.iso|All files|*.*");
  update = Row("Title update (optional): package file, folder or ZIP", 1, "All files|*.*");
  dlc = Row("DLC (optional): one path a line", 3, "All files|*.*");
  languages = Row("Language discs (optional): one ISO or folder a line", 3, "Disc image (*.iso)|*.iso|All files|*.*");
  bonus = Row("Bonus disc (optional): ISO or ZIP", 1, "Bonus disc (*.iso;*.zip)|*.iso;*.zip|All files|*.*");
  target = Row("Installation folder (a new folder)", 1, null);
  text = Choice("Display language", Engine.TextIds.Keys.ToArray(), 12);
  // Choice does not move the cursor, so both combo boxes share one row; the 54 pixels cover the
  // 20-pixel caption plus the combo box.
  voice = Choice("Voice", Engine.DubNames, 322); top += 54;
  shaders = new CheckBox { Text = "Shared shaders", Checked = true, Left = 12, Top = top, Width = 300 }; Add(shaders); top += 34;
  status = new Label { Text = "Choose the game source and a new installation folder.", Left = 12, Top = top, Width = 600, Height = 36 }; Controls.Add(status); top += 40;
  bar = new ProgressBar { Left = 12, Top = top, Width = 600, Maximum = 1000 }; Controls.Add(bar); top += 36;
  install = new Button { Text = "Install", Left = 432, Top = top, Width = 86 }; Add(install);
  cancel = new Button { Text = "Cancel", Left = 526, Top = top, Width = 86, Enabled = false }; Controls.Add(cancel);
  // The final top already includes the button row's position, so 36 more pixels leave room for the
  // buttons.
  ClientSize = new Size(624, top + 36);
  install.Click += delegate { Install(); };
  // Cancelling only signals the token; the controls are re-enabled later, when the worker reports
  // back.
  cancel.Click += delegate { if (work != null) work.Cancel(); };
  // Closing while working cancels the install; the window closes once the worker has stopped.
  FormClosing += (s, e) => { if (work != null) { closing = true; work.Cancel(); e.Cancel = true; } };
 }

 /// <summary>
 /// Use for controls that must be locked during a run; plain Controls.Add for those that must not.
 /// </summary>
 void Add(Control control) { Controls.Add(control); inputs.Add(control); }

 /// <summary>
 /// A caption above a text box of the given number of lines, with a "..." file dialog button
 /// beside it when a filter is given. Several chosen files append one line each.
 /// </summary>
 TextBox Row(string caption, int lines, string filter) {
  // The caption takes 20 pixels; the box then adds its own height plus an 8-pixel gap.
  Controls.Add(new Label { Text = caption, Left = 12, Top = top, Width = 600, Height = 18 }); top += 20;
  // A box with a browse button is 560 wide, so the 34-pixel button at 578 ends at 612, the same
  // right edge as a 600-wide box without one.
  var box = new TextBox { Left = 12, Top = top, Width = filter == null ? 600 : 560, Multiline = lines > 1, Height = lines > 1 ? 56 : 24, ScrollBars = lines > 1 ? ScrollBars.Vertical : ScrollBars.None };
  Add(box); top += box.Height + 8;
  if (filter != null) {
   var browse = new Button { Text = "...", Left = 578, Top = box.Top, Width = 34, Height = 24 }; Add(browse);
   // Multi-line boxes keep their existing trimmed, non-empty lines and append the new files; blank
   // lines are dropped on the way.
   browse.Click += delegate {
    using (var dialog = new OpenFileDialog { Filter = filter, Multiselect = lines > 1 })
     if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = lines > 1 ? string.Join(Environment.NewLine, Lines(box).Concat(dialog.FileNames)) : dialog.FileName;
   };
  }
  return box;
 }

 /// <summary>
 /// Caption at the cursor, combo box 20 pixels below it; the caller advances top.
 /// </summary>
 ComboBox Choice(string caption, string[] items, int left) {
  Controls.Add(new Label { Text = caption, Left = left, Top = top, Width = 290, Height = 18 });
  var box = new ComboBox { Left = left, Top = top + 20, Width = 290, DropDownStyle = ComboBoxStyle.DropDownList };
  // Index 0 is selected so SelectedItem is never null later; this needs a non-empty items array,
  // since setting index 0 on an empty list throws.
  box.Items.AddRange(items); box.SelectedIndex = 0; Add(box);
  return box;
 }

 /// <summary>
 /// Trims each line and drops blank ones, so stray empty lines never become empty paths.
 /// </summary>
 static List<string> Lines(TextBox box) { return box.Lines.Select(l => l.Trim()).Where(l => l != "").ToList(); }

 void Busy(bool busy) { foreach (var control in inputs) control.Enabled = !busy; cancel.Enabled = busy; }

 void Install() {
  // All controls are read here, on the window's thread, because the worker thread must not touch
  // them.
  var choice = new Selection { Game = game.Text.Trim(), Update = update.Text.Trim(), Bonus = bonus.Text.Trim(), Target = target.Text.Trim(), TextLanguage = (string)text.SelectedItem, Dub = (string)voice.SelectedItem, UseSharedShaders = shaders.Checked, Dlc = Lines(dlc), LanguageSources = Lines(languages) };
  // The single chosen display language and voice also go into the TextLanguages and Dubs
  // collections.
  choice.TextLanguages.Add(choice.TextLanguage); choice.Dubs.Add(choice.Dub);
  // Progress is made here so its reports run on the window's thread.
  var progress = new Progress<Status>(s => {
   status.Text = s.Stage + (string.IsNullOrEmpty(s.Detail) ? "" : ": " + s.Detail) + "  (" + Safe.Size(s.Done) + " / " + Safe.Size(s.Total) + ")";
   // Scaled to 0 to 1000: Done 250 of Total 1000 gives 250. A zero Total gives 0 rather than
   // dividing by zero.
   bar.Value = s.Total > 0 ? (int)Math.Min(1000, s.Done * 1000 / s.Total) : 0;
  });
  // The token is copied into a local because the field is cleared on the window's thread when the
  // run ends.
  work = new CancellationTokenSource(); var token = work.Token;
  // Inputs are locked before the thread starts, so a second click cannot start a parallel run.
  Busy(true); bar.Value = 0; status.Text = "Checking the sources...";
  new Thread(delegate() {
   Exception failure = null;
   try {
    // The plan is disposed when Install returns or throws, before the window is told the run
    // ended.
    using (var plan = Engine.Prepare(choice, token)) {
     BeginInvoke((Action)delegate { status.Text = "Installing " + Safe.Size(plan.InstallBytes) + " (" + Safe.Size(plan.Free) + " free)."; });
     Engine.Install(plan, progress, token);
    }
   } catch (Exception error) { failure = error; }
   BeginInvoke((Action)delegate {
    // Clearing work first is what lets the FormClosing handler allow the Close below; otherwise it
    // would cancel the close again.
    work.Dispose(); work = null;
    if (closing) { Close(); return; }
    if (failure != null) { status.Text = failure.Message; MessageBox.Show(this, failure.Message, "PDZ Setup", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    Busy(false);
   });
  }) { IsBackground = true }.Start();
 }
}
}
