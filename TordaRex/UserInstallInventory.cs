/*
 * Keeps a JSON inventory of the program files the installation owns, mapping each relative path to
 * its SHA-256. The inventory is used to record new files, commit a launcher swap and check
 * removal. Every path, whether supplied by a caller or read back from the file, passes through
 * Resolve. Resolve limits the path to a versions or Launcher location under the root and rejects
 * reparse points along the way. Record refuses to change a recorded digest, and CommitLauncher
 * moves one entry between two known digests. Writes replace the whole file through a flushed
 * temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace TordaRex {
  public static class UserInstallInventory {
    const string Name = "user-program-files.json";
    internal static Dictionary<string, string> OwnedEntries(string root) { return Read(root); }
    internal static string OwnedPath(string root, string relative) { return Resolve(root, relative); }
    static string Resolve(string root, string relative) {
      if (relative == null || relative.Length > 240 || relative.Contains("\\") || relative.Contains(":")) throw new SecurityException("Invalid owned path");
      string[] p = relative.Split('/'); Version version; bool v = p.Length == 3 && p[0] == "versions" && Version.TryParse(p[1], out version) && version.Build >= 0 && version.ToString() == p[1]; bool l = p.Length == 2 && p[0] == "Launcher"; string f = p[p.Length-1];
      if ((!v && !l) || !Regex.IsMatch(f, @"\A[A-Za-z0-9][A-Za-z0-9._-]*\.(?:exe|dll|ico|txt)\z", RegexOptions.CultureInvariant) || f.Contains("..")) throw new SecurityException("Unowned program path");
      // The stem is everything before the first dot, so names such as "nul.txt" or "com1.dll" are
      // rejected as device names.
      string stem = f.Split('.')[0].ToUpperInvariant(); if (stem=="CON"||stem=="PRN"||stem=="AUX"||stem=="NUL"||Regex.IsMatch(stem,@"\A(?:COM|LPT)[0-9]\z")) throw new SecurityException("Reserved owned path");
      // The Launcher folder may hold only these two file names.
      if (l && f != "TordaRex-Launcher.exe" && f != "IXDALIX.ico") throw new SecurityException("Unowned launcher file");
      // top ends in a separator, so with a root of C:\A a resolved path under C:\AB does not pass
      // the prefix test below.
      string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar))), top = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
      if (!full.StartsWith(top, StringComparison.OrdinalIgnoreCase)) throw new SecurityException("Owned file outside root");
      // The check climbs from the file up to the volume root, so a linked folder above the root is
      // rejected too.
      string x=full; while (x!=null) { if ((File.Exists(x)||Directory.Exists(x))&&(File.GetAttributes(x)&FileAttributes.ReparsePoint)!=0) throw new SecurityException("Linked owned path"); x=Path.GetDirectoryName(x); }
      return full;
    }
    static string Digest(string path) { using (FileStream f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)) using(SHA256 s=SHA256.Create()) return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant(); }
    /// <summary>
    /// A missing inventory reads as empty. Resolve runs on each key only to reject paths it would
    /// refuse, and its result is discarded. The result dictionary ignores case, so two stored keys
    /// that differ only in case make Add throw.
    /// </summary>
    static Dictionary<string,string> Read(string root) { string path=Path.Combine(root,Name); var r=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); if(!File.Exists(path)) return r; if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new SecurityException("Linked inventory"); using(FileStream f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)) { if(f.Length>524288) throw new SecurityException("Inventory too large"); using(var reader=new StreamReader(f,new UTF8Encoding(false,true),false)) { var d=new JavaScriptSerializer{MaxJsonLength=524288,RecursionLimit=6}.DeserializeObject(reader.ReadToEnd()) as Dictionary<string,object>; if(d==null||d.Count!=2||!d.ContainsKey("format")||!Equals(d["format"],"tordarex-user-files/1")||!d.ContainsKey("files")) throw new SecurityException("Inventory format"); var files=d["files"] as Dictionary<string,object>; if(files==null||files.Count>2048) throw new SecurityException("Inventory entries"); foreach(var e in files) { Resolve(root,e.Key); string digest=e.Value as string; if(digest==null||!Regex.IsMatch(digest,@"\A[0-9a-f]{64}\z")) throw new SecurityException("Inventory digest"); r.Add(e.Key,digest);} }}
      return r;
    }
    public static void Record(string root, IEnumerable<string> relativePaths) {
      root=Path.GetFullPath(root); PrivateInstallDirectory.Ensure(root); var entries=Read(root); var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // Recording a file again with an unchanged digest is allowed. The 2048 cap is tested after
      // each insert, and nothing is written unless every path succeeds.
      foreach(string relative in relativePaths) { if(!seen.Add(relative)) throw new SecurityException("Duplicate owned path"); string full=Resolve(root,relative),digest=Digest(full); string old; if(entries.TryGetValue(relative,out old)&&old!=digest) throw new SecurityException("Owned file changed"); entries[relative]=digest; if(entries.Count>2048) throw new SecurityException("Inventory full"); }
      Write(root,entries);
    }
    internal static void CompleteRemoval(string root) {
      // Removal counts as complete only when no entry still exists as a file or folder; the
      // folders that held them are collected for cleanup.
      root=Path.GetFullPath(root); PrivateInstallDirectory.Ensure(root); var entries=Read(root); var parents=new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach(var e in entries) { string p=Resolve(root,e.Key); if(File.Exists(p)||Directory.Exists(p)) throw new SecurityException("Owned payload remains after removal"); parents.Add(Path.GetDirectoryName(p)); }
      // Each folder is re-validated by resolving an icon path inside it; for example,
      // root\versions\1.2.3 becomes "versions/1.2.3/IXDALIX.ico". Only empty folders are deleted,
      // non-recursively, and the versions folder itself is never touched.
      foreach(string dir in parents) { Resolve(root,dir.Substring(root.TrimEnd(Path.DirectorySeparatorChar).Length+1).Replace(Path.DirectorySeparatorChar,'/')+"/IXDALIX.ico"); if(Directory.Exists(dir)&&Directory.GetFileSystemEntries(dir).Length==0) Directory.Delete(dir,false); }
      // The inventory is emptied only after every check and folder cleanup has passed.
      Write(root,new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase));
    }
    internal static void CommitLauncher(string root,string previous,string expected) {
      // current stays null when there is no launcher entry, so a null previous covers the case
      // where none was recorded.
      var entries=Read(root); string current; entries.TryGetValue("Launcher/TordaRex-Launcher.exe",out current);
      // Accepting expected as well lets a repeated commit of the same launcher succeed.
      if(current!=previous&&current!=expected) throw new SecurityException("Launcher ownership transaction conflict");
      // The file on disk must already be the promoted launcher before the entry is changed.
      if(Digest(Resolve(root,"Launcher/TordaRex-Launcher.exe"))!=expected) throw new SecurityException("Promoted launcher changed");
      entries["Launcher/TordaRex-Launcher.exe"]=expected; Write(root,entries);
    }
    static void Write(string root,Dictionary<string,string> entries) {
      // An existing inventory is checked for a reparse point just before it is replaced.
      string path=Path.Combine(root,Name),tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp"; bool created=false; try { byte[] b=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string,object>{{"format","tordarex-user-files/1"},{"files",entries}})); using(FileStream f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { created=true; f.Write(b,0,b.Length); f.Flush(true); } if(File.Exists(path)) { if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new SecurityException("Linked inventory"); File.Replace(tmp,path,null);} else File.Move(tmp,path); } finally { if(created&&File.Exists(tmp)) File.Delete(tmp); }
    }
    public static string[] VerifyRemoval(string root) {
      root=Path.GetFullPath(root); if(!Directory.Exists(root)) throw new SecurityException("Installation root missing"); PrivateInstallDirectory.Ensure(root); if(!File.Exists(Path.Combine(root,Name))) throw new SecurityException("Ownership inventory missing");
      // Files no longer present are skipped. Any that remain must still match their recorded
      // digest, and the sorted result lists those retained unchanged files.
      var entries=Read(root); var changed=new List<string>(); foreach(var e in entries) { string p=Resolve(root,e.Key); if(!File.Exists(p)) continue; if(Digest(p)!=e.Value) throw new SecurityException("Changed owned file retained"); changed.Add(p); }
      changed.Sort(StringComparer.OrdinalIgnoreCase); return changed.ToArray();
    }
  }
}
