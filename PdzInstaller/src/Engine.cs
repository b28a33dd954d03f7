/*
 * Validates a set of user-chosen game, language, update, DLC and bonus sources, then installs them
 * into a staging folder that is renamed onto the target only at the very end. Prepare must run
 * first: it fills a Plan with opened Disc and Stfs sources, the selected payload files and byte
 * totals, and disposes that plan if any check throws. Install consumes the plan in fixed phases,
 * feeding one shared progress counter whose total is plan.Bytes. Both stages select language files
 * through LanguageEntry, so the bytes counted and the files copied come from the same rule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Web.Script.Serialization;

namespace PdzInstaller {
public static class Engine {
 public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
 /// <summary>
 /// The array position of each name is the value written as pdz_dub_language, so reordering changes
 /// the written setting; for example "japanese" writes 2.
 /// </summary>
 public static readonly string[] DubNames = {"english","german","japanese","latam","spanish","french","italian"};
 /// <summary>
 /// Maps a display-language name to the number written as user_language; a TextLanguage missing
 /// here makes the settings step in Install throw on the dictionary lookup.
 /// </summary>
 public static readonly Dictionary<string,int> TextIds = new Dictionary<string,int>{{"english",1},{"japanese",2},{"german",3},{"french",4},{"spanish",5},{"italian",6},{"korean",7},{"chinese",8},{"latam",10}};
 /// <summary>
 /// Reads payload.json from the application folder on every call; Install calls it again only to
 /// record the version.
 /// </summary>
 public static PayloadManifest Manifest() { return new JavaScriptSerializer().Deserialize<PayloadManifest>(File.ReadAllText(Path.Combine(Root,"payload.json"))); }
 /// <summary>
 /// "common" is always included, and exactly one of "tu3" or "retail" depending on the flag.
 /// "bonus" is included only with a non-empty Bonus path, and "shaders-tu3" only when both tu3 and
 /// UseSharedShaders hold. Any other group is never selected.
 /// </summary>
 public static PayloadFile[] SelectPayload(PayloadManifest manifest, Selection choice, bool tu3) { return manifest.files.Where(f => f.group=="common" || f.group==(tu3?"tu3":"retail") || (f.group=="bonus" && choice.Bonus!="") || (f.group=="shaders-tu3" && tu3 && choice.UseSharedShaders)).ToArray(); }
 /// <summary>
 /// A folder yields every file whose first four bytes are LIVE or PIRS. A .zip yields matching
 /// entries extracted into a new temp folder recorded in plan.TempFolders. Any other path is
 /// returned as-is without a signature check.
 /// </summary>
 static IEnumerable<string> PackageFiles(string path, Plan plan) {
  if(Directory.Exists(path)) return Safe.Files(path).Where(IsPackage).ToArray();
  if(Path.GetExtension(path).Equals(".zip",StringComparison.OrdinalIgnoreCase)) { string folder=Path.Combine(Path.GetTempPath(),"PDZ-source-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); plan.TempFolders.Add(folder);
   // Entries outside 40 KiB to 1 GiB are skipped unopened. The four signature bytes already read
   // are written back before CopyTo, because the entry stream cannot be rewound. CreateNew throws
   // if two entries in different zip folders share a file name.
   var result=new List<string>(); using(var z=ZipFile.OpenRead(path)) foreach(var e in z.Entries) if(e.Length>=40*1024 && e.Length<=1024L*1024*1024) { using(var s=e.Open()){byte[] sig=new byte[4]; if(s.Read(sig,0,4)!=4) continue; string t=System.Text.Encoding.ASCII.GetString(sig); if(t!="LIVE" && t!="PIRS") continue; string output=Safe.Child(folder,Path.GetFileName(e.FullName)); using(var w=new FileStream(output,FileMode.CreateNew)){ w.Write(sig,0,4); s.CopyTo(w);} result.Add(output);} }
   return result; }
  return new[]{path}; }
 /// <summary>
 /// Any read error counts as "not a package", so one unreadable file does not stop a folder scan.
 /// </summary>
 static bool IsPackage(string path) { try { using(var s=File.OpenRead(path)){ var b=new byte[4]; return s.Read(b,0,4)==4 && (System.Text.Encoding.ASCII.GetString(b)=="LIVE" || System.Text.Encoding.ASCII.GetString(b)=="PIRS"); } } catch { return false; } }
/// <summary>
/// Dub mode matches the audio folder, and text mode matches the loc and font folders. The entry
/// name is lowercased and backslashes become slashes, but lang is not, so callers must pass
/// lowercase names; "chinese" is matched under "tchinese".
/// </summary>
public static bool LanguageEntry(Entry e, string lang, bool dub) {
 if(lang=="chinese") lang="tchinese"; string n=e.Name.ToLowerInvariant().Replace('\\','/');
 return dub ? n.StartsWith("pdz/assets/audio/"+lang+"/") : (n.StartsWith("pdz/assets/loc/"+lang+"/") || n.StartsWith("fonts"+lang+"/") || n.StartsWith("fonts/"+lang+"/") || n.StartsWith("pdz/assets/fonts/"+lang+"/")); }
/// <summary>
/// SingleOrDefault throws if the disc holds more than one default.xex. A missing executable or a
/// hash mismatch is reported as the wrong disc.
/// </summary>
public static void ValidateBonus(Disc disc) { var xex=disc.Entries.SingleOrDefault(x=>x.Name.Equals("default.xex",StringComparison.OrdinalIgnoreCase)); if(xex==null || Safe.Hash(disc.Bytes(xex))!="da7be0f9a446511630c1080078ecc6a68e4dab6e825ee6f6ed98b39e65fb2bde") throw new InvalidDataException("Select the Perfect Dark Zero Limited Edition Bonus DVD, not a game disc."); }
 public static Plan Prepare(Selection choice) { return Prepare(choice, CancellationToken.None); }
 /// <summary>
 /// Checks run from cheapest to costliest: target path, game disc, language coverage, update, DLC,
 /// bonus, sizes, free space, payload files. The catch disposes the partly filled plan and
 /// rethrows.
 /// </summary>
 public static Plan Prepare(Selection choice, CancellationToken token) {
  var plan=new Plan{ Choice=choice, Root=Root };
  try {
   if(string.IsNullOrWhiteSpace(choice.Target)) throw new IOException("Choose an installation folder.");
   // Trimming the trailing backslash lets the root check work: "C:\" becomes "C:", which equals
   // the trimmed path root and is rejected.
   choice.Target=Path.GetFullPath(choice.Target).TrimEnd('\\');
   if(choice.Target==Path.GetPathRoot(choice.Target).TrimEnd('\\') || File.Exists(choice.Target) || Directory.Exists(choice.Target)) throw new IOException("Choose a new installation folder. Existing installations and saves will not be replaced.");
   plan.Game=new Disc(choice.Game); plan.Game.ValidateRetail();
   if(plan.Game.IsRev1 && (choice.Update!="" || choice.Dlc.Count>0)) throw new InvalidDataException("US Rev 1 already supplies its disc DLC. Remove external DLC and Title Update 3; Reinstated compatibility is prepared automatically.");
   // Sources are de-duplicated case-insensitively. Each disc is added to the plan before it is
   // validated, so a disc that fails validation is still held by the plan the catch block
   // disposes.
   foreach(var source in choice.LanguageSources.Distinct(StringComparer.OrdinalIgnoreCase)) { var d=new Disc(source); plan.Languages.Add(d); d.ValidateLanguage(); }
   var discs=new[]{plan.Game}.Concat(plan.Languages).ToArray();
   // Each requested language must appear on at least one disc, counting the game disc itself.
   foreach(var lang in choice.TextLanguages) if(!discs.Any(d=>d.Entries.Any(e=>LanguageEntry(e,lang,false)))) throw new InvalidDataException("No "+lang+" display-language files found. Add the matching regional disc.");
   foreach(var lang in choice.Dubs) if(!discs.Any(d=>d.Entries.Any(e=>LanguageEntry(e,lang,true)))) throw new InvalidDataException("No "+lang+" voice files found. Add the matching regional disc.");
   // Every package found is opened, but only those containing default.xexp are kept and the rest
   // are disposed. Exactly one must remain, and its default.xexp must match a fixed hash.
   if(choice.Update!="" && !plan.Game.IsRev1) { foreach(var path in PackageFiles(choice.Update,plan)) { var package=new Stfs(path); if(package.Entries.Any(e=>e.Name.Equals("default.xexp",StringComparison.OrdinalIgnoreCase))) plan.Updates.Add(package); else package.Dispose(); } if(plan.Updates.Count!=1) throw new InvalidDataException("Select Perfect Dark Zero Title Update 3."); var upd=plan.Updates[0].Entries.Single(e=>e.Name.Equals("default.xexp",StringComparison.OrdinalIgnoreCase)); if(Safe.Hash(plan.Updates[0].Bytes(upd))!="2911caf084272fd22199956359e96055539e809e34550600ec73d6d06b0b2c78") throw new InvalidDataException("This title update does not match Title Update 3."); }
   // A package with a ContentType other than 2 aborts preparation. A package whose Name is already
   // in plan.Dlc is disposed rather than added, so the same DLC from two sources installs once.
   foreach(var dp in choice.Dlc) foreach(var path in PackageFiles(dp,plan)) { var package=new Stfs(path); if(package.ContentType!=2){package.Dispose();throw new InvalidDataException("The selected file is not a DLC package.");} if(plan.Dlc.Any(d=>d.Name==package.Name)) package.Dispose(); else plan.Dlc.Add(package); }
   if(choice.Dlc.Count>0 && plan.Dlc.Count==0) throw new InvalidDataException("No DLC packages found in the selected sources.");
   // Rewrapping prefixes the package's DisplayName to the verification message.
   foreach(var package in plan.Dlc) { try{package.Verify();}catch(Exception ex){throw new InvalidDataException(package.DisplayName+": "+ex.Message,ex);} }
   if(choice.Bonus!="") {
    string bonusPath=choice.Bonus;
    if(Path.GetExtension(bonusPath).Equals(".zip",StringComparison.OrdinalIgnoreCase)) {
     using(var zip=ZipFile.OpenRead(bonusPath)){
      var isos=zip.Entries.Where(e=>e.FullName.EndsWith(".iso",StringComparison.OrdinalIgnoreCase)).ToArray();
      if(isos.Length!=1) throw new InvalidDataException("The Bonus DVD ZIP must contain exactly one ISO.");
      // The temp drive needs the ISO size plus a 256 MiB margin; for example, a 7 GiB ISO needs
      // 7.25 GiB free.
      if(new DriveInfo(Path.GetPathRoot(Path.GetTempPath())).AvailableFreeSpace<isos[0].Length+256L*1024*1024) throw new IOException("The temporary drive needs "+Safe.Size(isos[0].Length+256L*1024*1024)+" to open the Bonus DVD ZIP. Select an ISO instead, or free space on that drive.");
      string folder=Path.Combine(Path.GetTempPath(),"PDZ-source-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); plan.TempFolders.Add(folder); bonusPath=Path.Combine(folder,"Bonus DVD.iso");
      // Progress is discarded here, but the token can still cancel the copy.
      using(var input=isos[0].Open()) using(var output=new FileStream(bonusPath,FileMode.CreateNew)) Disc.CopyStream(input,output,isos[0].Length,n=>{},token);
     }
    }
    plan.BonusDisc=new Disc(bonusPath); ValidateBonus(plan.BonusDisc); plan.BonusBytes=plan.BonusDisc.Entries.Sum(e=>e.Size);
   }
   // ModBytes leaves out bonus-group payload files, while plan.Bytes below counts all payload
   // files.
   plan.Payload=SelectPayload(Manifest(),choice,plan.UsesTu3); plan.ModBytes=plan.Payload.Where(f=>f.group!="bonus").Sum(f=>f.size);
   // Keys are destination-relative paths compared case-insensitively, so a file supplied by
   // several sources is counted once in InstallBytes. plan.Bytes separately tracks bytes actually
   // copied, which drives progress.
   var sizes=new Dictionary<string,long>(StringComparer.OrdinalIgnoreCase);
   // $SystemUpdate entries are left out here and in Install alike.
   foreach(var entry in plan.Game.Entries.Where(e=>!e.Name.StartsWith("$SystemUpdate",StringComparison.OrdinalIgnoreCase))) sizes["assets/"+entry.Name]=entry.Size;
   plan.Bytes=sizes.Values.Sum() + plan.Payload.Sum(f=>f.size) + plan.Updates.Concat(plan.Dlc).Sum(s=>s.Entries.Sum(e=>e.Size));
   foreach(var disc in plan.Languages) {
    foreach(var entry in disc.Entries.Where(e=>choice.TextLanguages.Any(l=>LanguageEntry(e,l,false))||choice.Dubs.Any(l=>LanguageEntry(e,l,true)))) {
     string logical="assets/"+entry.Name;
     // A language file already supplied by the game disc or an earlier language disc is not
     // counted again. This matches Install, which skips targets that already exist, so disc order
     // decides which copy is used.
     if(!sizes.ContainsKey(logical)) { sizes[logical]=entry.Size; plan.Bytes+=entry.Size; }
    }
   }
   // The update's default.xexp is extracted under update/ and then copied into assets, so its size
   // enters plan.Bytes twice; a 3 MB xexp counts as 6 MB.
   foreach(var package in plan.Updates) foreach(var entry in package.Entries) { sizes["update/"+entry.Name]=entry.Size; if(entry.Name.Equals("default.xexp",StringComparison.OrdinalIgnoreCase)) { sizes["assets/default.xexp"]=entry.Size; plan.Bytes+=entry.Size; } }
   // DLC bytes are already in plan.Bytes; this only records final sizes.
   foreach(var package in plan.Dlc) foreach(var entry in package.Entries) sizes["user/0000000000000000/4D5307D3/00000002/"+package.Name+"/"+entry.Name]=entry.Size;
   foreach(var file in plan.Payload) sizes[file.destination.Replace('\\','/')]=file.size;
   // For Rev 1, the default.xex size becomes Rev1.OutputSize and plan.Bytes grows by that size
   // plus a fixed extra amount. Rev1.ValidateTools runs now, so missing tools fail before any
   // copying.
   if(plan.Game.IsRev1) { sizes["assets/default.xex"]=Rev1.OutputSize; plan.Bytes+=Rev1.OutputSize+20840448L; Rev1.ValidateTools(); }
   plan.InstallBytes=sizes.Values.Sum()+plan.BonusBytes; plan.Bytes+=plan.BonusBytes;
   plan.Free=new DriveInfo(Path.GetPathRoot(choice.Target)).AvailableFreeSpace;
   // Requires a 256 MiB margin above plan.Bytes on the target drive.
   if(plan.Free < plan.Bytes + 256L*1024*1024) throw new IOException("Not enough free space. Needed: "+Safe.Size(plan.Bytes+256L*1024*1024)+". Available: "+Safe.Size(plan.Free)+".");
   // Each payload source must exist at its manifest size. Safe.Child on the target is called only
   // for its checks on the destination path; its result is discarded.
   foreach(var file in plan.Payload) { string source=Safe.Child(Root,file.source); if(!File.Exists(source) || new FileInfo(source).Length!=file.size) throw new IOException("Installer payload missing or incomplete: "+file.source); Safe.Child(choice.Target,file.destination); }
   return plan;
  } catch { plan.Dispose(); throw; }
 }
 public static void Install(Plan plan, IProgress<Status> report, CancellationToken token) {
  // Staging is a sibling of the target under the same parent, so the final Directory.Move stays on
  // one volume.
  string parent=Path.GetDirectoryName(plan.Choice.Target), staging=Path.Combine(parent,".pdz-install-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(parent); Directory.CreateDirectory(staging);
  var watch=Stopwatch.StartNew(); long done=0; string phase="Preparing installation", detail=""; DateTime last=DateTime.MinValue;
  // done grows on every call, but reports are throttled to one per 120 ms; the completion report
  // at the end sends the full totals.
  Action<long> progress=n=>{ done+=n; if((DateTime.UtcNow-last).TotalMilliseconds<120)return; last=DateTime.UtcNow; report.Report(new Status{Stage=phase,Detail=detail,Done=done,Total=plan.Bytes,Seconds=watch.Elapsed.TotalSeconds}); };
  // FileMode.Create overwrites an existing destination.
  Action<string,string> copy=delegate(string src, string dest){ Directory.CreateDirectory(Path.GetDirectoryName(dest)); using(var input=File.OpenRead(src)) using(var output=new FileStream(dest,FileMode.Create)) Disc.CopyStream(input,output,input.Length,progress,token); };
  // On any failure, the exception text is written to staging plus "-error.txt". Staging is deleted
  // only if it still resolves as a ".pdz-install-" child of parent, and the error is rethrown. The
  // target itself is never created before the final move.
  try {
   token.ThrowIfCancellationRequested();
   var assets=Path.Combine(staging,"assets");
   Directory.CreateDirectory(assets);
   phase="Extracting game files";
   if(!plan.Game.IsFolder) {
    string extractor=Path.Combine(Root,"tools/extract-xiso.exe"); if(!File.Exists(extractor)) throw new FileNotFoundException("The ISO extractor is missing.",extractor);
    var ps=new ProcessStartInfo(extractor,"-x -s -d "+Safe.Quote(assets)+" "+Safe.Quote(plan.Game.PathName)){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
    var errors=new System.Text.StringBuilder(); using(var p=Process.Start(ps)){
     // Standard output is drained so its pipe cannot fill and stall the extractor. Error text is
     // kept, capped near 8 KiB, for the failure message.
     p.OutputDataReceived+=(s,e)=>{}; p.ErrorDataReceived+=(s,e)=>{ if(e.Data!=null){lock(errors){ if(errors.Length<8192)errors.AppendLine(e.Data); }}};
     p.BeginOutputReadLine(); p.BeginErrorReadLine(); long previous=0;
     // Every 500 ms the assets folder size is measured and only the growth is passed to progress.
     // On cancellation the process is killed and waited for before throwing.
     while(!p.WaitForExit(500)) { if(token.IsCancellationRequested){p.Kill();p.WaitForExit();token.ThrowIfCancellationRequested();} long current=Safe.Files(assets).Sum(f=>new FileInfo(f).Length); progress(Math.Max(0,current-previous)); previous=current; }
     p.WaitForExit(); long finalSize=Safe.Files(assets).Sum(f=>new FileInfo(f).Length); progress(Math.Max(0,finalSize-previous)); if(p.ExitCode!=0) throw new IOException("ISO extraction failed: "+errors); }
    // Extraction is trusted only once every non-$SystemUpdate entry exists with its expected size.
    foreach(var entry in plan.Game.Entries.Where(e=>!e.Name.StartsWith("$SystemUpdate",StringComparison.OrdinalIgnoreCase))) { string path=Safe.Child(assets,entry.Name); if(!File.Exists(path)||new FileInfo(path).Length!=entry.Size) throw new IOException("ISO extraction incomplete: "+entry.Name); }
   } else { foreach(var entry in plan.Game.Entries.Where(e=>!e.Name.StartsWith("$SystemUpdate",StringComparison.OrdinalIgnoreCase))) {detail=entry.Name;plan.Game.Copy(entry,Safe.Child(assets,entry.Name),progress,token);} }
   // Checked before Rev 1 normalization, against the hash recorded for the source disc.
   if(Safe.Hash(Path.Combine(assets,"default.xex"))!=plan.Game.ExecutableHash) throw new InvalidDataException("The extracted executable failed verification.");
   if(plan.Game.IsRev1){phase="Preparing Rev 1 compatibility";progress(0);Rev1.Normalize(assets,staging,token);}
   phase="Installing title update";
   // Extraction stays in staging/update. The xexp is hashed again after extraction and then copied
   // into assets; Prepare guarantees there is at most one update.
   foreach(var update in plan.Updates) { string temp=Path.Combine(staging,"update"); update.Extract(temp,progress,token); string xexp=Path.Combine(temp,"default.xexp"); if(Safe.Hash(xexp)!="2911caf084272fd22199956359e96055539e809e34550600ec73d6d06b0b2c78") throw new InvalidDataException("This title update does not match the supported Title Update 3."); copy(xexp,Path.Combine(assets,"default.xexp")); }
   phase="Installing map packs"; foreach(var content in plan.Dlc) {detail=content.DisplayName;content.Extract(Safe.Child(staging,"user/0000000000000000/4D5307D3/00000002/"+content.Name),progress,token);}
   phase="Installing display and voice languages";
   // Existing targets are skipped: the same first-source-wins rule used when sizing.
   foreach(var disc in plan.Languages) foreach(var entry in disc.Entries.Where(e=>plan.Choice.TextLanguages.Any(l=>LanguageEntry(e,l,false)) || plan.Choice.Dubs.Any(l=>LanguageEntry(e,l,true)))) { detail=entry.Name; string target=Safe.Child(assets,entry.Name); if(!File.Exists(target)) disc.Copy(entry,target,progress,token); }
   phase="Installing and verifying the recomp mod";
   // Each payload file is hashed after copying, so a corrupted copy aborts before the move.
   foreach(var file in plan.Payload) { token.ThrowIfCancellationRequested(); detail=file.destination; string output=Safe.Child(staging,file.destination); copy(Safe.Child(Root,file.source),output); if(Safe.Hash(output)!=file.sha256) throw new InvalidDataException("Payload checksum failed: "+file.destination); }
   if(plan.BonusDisc!=null){phase="Installing Bonus DVD content";foreach(var entry in plan.BonusDisc.Entries){detail=entry.Name;plan.BonusDisc.Copy(entry,Safe.Child(staging,"bonus/contents/"+entry.Name),progress,token);}}
   phase="Finishing installation";detail="";
   token.ThrowIfCancellationRequested();
   // user_language comes from TextIds. pdz_dub_language is the Dub's index in DubNames, or -1 when
   // the name is absent.
   string hardware="gpu_plugin = \"xenos\"\npdz_unlock_all_missions = false\npdz_walk_speed = 20.0\npdz_cutscene_timing_fix = true"
    +"\nmnk_mode = true\nmnk_mouse = true\npdz_mouse_menu_navigation = true\nasync_shader_compilation = true\nasync_depth_only_pipelines = true\nshared_memory_skip_unchanged_uploads = true\nvulkan_hoist_shared_memory_uploads = true\nvulkan_max_frames_in_flight = 2\nvulkan_allow_present_mode_fifo_latest_ready = true\nvulkan_resolve_into_textures = true\nasync_pipeline_wait_ms = 0\npdz_pause_for_shaders = false\nvulkan_async_skip_incomplete_frames = false\nvsync = false\npresent_letterbox = false\npdz_cutscene_60fps = false"
    +"\nuser_language = "+TextIds[plan.Choice.TextLanguage]+"\npdz_dub_language = "+Array.IndexOf(DubNames,plan.Choice.Dub)
    +"\ndev_debug_runtime = false\n";
   Safe.Write(Path.Combine(staging,"settings/hardware.toml"),hardware);
   string bindings="keybind_a = \"E\"\r\nkeybind_b = \"WheelUp\"\r\nkeybind_back = \"Z,Tab\"\r\nkeybind_dpad_down = \"Down\"\r\nkeybind_dpad_left = \"Left\"\r\nkeybind_dpad_right = \"Right\"\r\nkeybind_dpad_up = \"Up\"\r\nkeybind_guide = \"\"\r\nkeybind_left_shoulder = \"MMB\"\r\nkeybind_left_trigger = \"Q,I\"\r\nkeybind_lstick_down = \"S\"\r\nkeybind_lstick_left = \"A\"\r\nkeybind_lstick_press = \"Control\"\r\nkeybind_lstick_right = \"D\"\r\nkeybind_lstick_up = \"W\"\r\nkeybind_right_shoulder = \"Space\"\r\nkeybind_right_trigger = \"LMB\"\r\nkeybind_rstick_down = \"Down\"\r\nkeybind_rstick_left = \"Left\"\r\nkeybind_rstick_press = \"K\"\r\nkeybind_rstick_right = \"Right\"\r\nkeybind_rstick_up = \"Up\"\r\nkeybind_start = \"Escape\"\r\nkeybind_walk = \"Shift\"\r\nkeybind_x = \"R\"\r\nkeybind_y = \"WheelDown\"\r\nbind_third_person = \"V\"\r\n";
   Safe.Write(Path.Combine(staging,"settings/keybindings.toml"),bindings);
   // Records the manifest version, update and Rev 1 flags, whether shared shaders were selected,
   // the chosen languages, and a UTC timestamp in round-trip format.
   Safe.Write(Path.Combine(staging,"installation.json"),new JavaScriptSerializer().Serialize(new{version=Manifest().version,tu3=plan.UsesTu3?3:0,rev1=plan.Game.IsRev1?1:0,sharedShaders=plan.Payload.Any(f=>f.group=="shaders-tu3"),textLanguage=plan.Choice.TextLanguage,dub=plan.Choice.Dub,created=DateTime.UtcNow.ToString("o")}));
   // Repeats Prepare's existence check, because the target could have appeared during the copy;
   // Directory.Move would otherwise fail or merge unexpectedly.
   if(Directory.Exists(plan.Choice.Target) || File.Exists(plan.Choice.Target)) throw new IOException("The destination was created by another application. No existing files were replaced.");
   // The vlc folder exists only if a payload or bonus file placed it there; it is hidden before
   // the move.
   string vlc=Path.Combine(staging,"bonus/vlc"); if(Directory.Exists(vlc)) File.SetAttributes(vlc,File.GetAttributes(vlc)|FileAttributes.Hidden);
   Directory.Move(staging,plan.Choice.Target);
   report.Report(new Status{Stage="Installation complete!",Detail=plan.Choice.Target,Done=plan.Bytes,Total=plan.Bytes,Seconds=watch.Elapsed.TotalSeconds});
  } catch(Exception exception) { try{Safe.Write(staging+"-error.txt",exception.ToString());string temp=Safe.Child(parent,Path.GetFileName(staging));if(Path.GetFullPath(staging)==temp&&Path.GetFileName(staging).StartsWith(".pdz-install-")&&Directory.Exists(staging))Directory.Delete(staging,true);}catch{} throw; }
 }
}
}
