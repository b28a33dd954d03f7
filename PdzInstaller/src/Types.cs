/*
 * Holds the installer's shared state: Selection carries the user's choices with English defaults,
 * Status reports progress, and Plan gathers opened sources, computed sizes and temporary folders
 * and releases them all on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace PdzInstaller {
public sealed class Selection{public string Game="";public string Update="";public string Bonus="";public string Target="";public string TextLanguage="english";public string Dub="english";public string UiLanguage="en";public bool UseSharedShaders=true;public List<string> Dlc=new List<string>();public List<string> LanguageSources=new List<string>();public List<string> TextLanguages=new List<string>();public List<string> Dubs=new List<string>();}
public sealed class Status{public string Stage;public string Detail;public long Done,Total;public double Seconds;}
public sealed class Plan : IDisposable {
 public Selection Choice;public Disc Game;public List<Disc> Languages=new List<Disc>();public List<Stfs> Updates=new List<Stfs>();public List<Stfs> Dlc=new List<Stfs>();public Disc BonusDisc;public PayloadFile[] Payload;public long Bytes,Free,ModBytes,BonusBytes,InstallBytes;public string Root;
 /// <summary>
 /// Throws NullReferenceException while Game is unset, so the game disc must be opened before this
 /// is read.
 /// </summary>
 public bool UsesTu3{get{return Game.IsRev1||Updates.Count>0;}}
 public List<string> TempFolders=new List<string>();
 /// <summary>
 /// Disposes every opened source, then deletes a temporary folder only when it sits directly inside
 /// the system temp path and its name starts with PDZ-source-; deletion errors are ignored so one
 /// locked folder does not stop the rest.
 /// </summary>
 public void Dispose(){if(Game!=null)Game.Dispose();if(BonusDisc!=null)BonusDisc.Dispose();foreach(var d in Languages)d.Dispose();foreach(var p in Updates.Concat(Dlc))p.Dispose();foreach(var f in TempFolders)try{string temp=Path.GetTempPath();if(Path.GetFullPath(f)==Safe.Child(temp,Path.GetFileName(f))&&Path.GetFileName(f).StartsWith("PDZ-source-"))Directory.Delete(f,true);}catch{}}
}
}
