/*
 * Writes, checks and removes the per-user uninstall entry under HKCU for an installation root, and
 * tracks install phases in a JSON progress file. Values builds the full expected set of registry
 * values from a root and a version. Registration requires any existing entry to be compatible with
 * that set, and removal deletes the key only when it equals the set exactly. The registry is
 * reached through IUserUninstallRegistry, whose Windows implementation reads only string and DWORD
 * values. InstallProgress lets phases advance one at a time, in a fixed order, for a single
 * version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;

namespace TordaRex {
  internal static class UserUninstallRegistration {
    internal const string Key = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\TordaRex";
    internal static Dictionary<string,object> Values(string root, Version version) {
      if (version==null || version.Build<0) throw new ArgumentException("Three-part or legacy four-part version required");
      // Trimming and then comparing with the trimmed path root rejects a drive root: "C:\" becomes
      // "C:", which equals its own root. The uninstaller path is the same target that
      // MaintenanceInstall writes.
      string r=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar); if(r==Path.GetPathRoot(r).TrimEnd(Path.DirectorySeparatorChar)) throw new SecurityException("Private installation root required"); root=r; string uninstall=Path.Combine(root,"Maintenance","TordaRex-Uninstall.exe");
      // NoModify and NoRepair are ints, so Set stores them as DWORD; all other values are strings.
      return new Dictionary<string,object>(StringComparer.OrdinalIgnoreCase) { {"IXDALIXFormat","tordarex-uninstall/1"},{"IXDALIXRoot",root},{"DisplayName","TordaRex"},{"DisplayVersion",version.ToString()},{"Publisher","IXDALIX Profil"},{"InstallLocation",root},{"DisplayIcon",uninstall+",0"},{"UninstallString",BoundedProcess.Quote(uninstall)},{"NoModify",1},{"NoRepair",1} };
    }
    internal static void RequireCompatible(IDictionary<string,object> existing, IDictionary<string,object> proposed) {
      // A missing entry is compatible with anything. Every existing value must be one the proposal
      // also sets, and values the proposal adds are allowed. DisplayVersion may stay the same or
      // rise: 1.2.3 to 1.3.0 passes, but 1.3.0 to 1.2.3 fails. Every other value must be equal.
      if (existing == null) return; foreach (var e in existing) { object p; if(!proposed.TryGetValue(e.Key,out p)) throw new SecurityException("Unrecognized uninstall registration"); if(e.Key.Equals("DisplayVersion",StringComparison.OrdinalIgnoreCase)) { string old=e.Value as string; Version a,b; if(!Version.TryParse(old,out a)||a.Build<0||a.ToString()!=old||!Version.TryParse(proposed["DisplayVersion"] as string,out b)||a>b) throw new SecurityException("Invalid uninstall registration version"); } else if(!Equals(e.Value,p)) throw new SecurityException("Uninstall registration belongs to another installation"); }
    }
    internal static bool OwnedForRemoval(IDictionary<string,object> existing,string root) {
      // The recorded DisplayVersion is used to rebuild the values this root would have. The entry
      // counts as owned only if it holds exactly those values. A version with fewer than three
      // parts means the entry is not owned.
      if(existing==null||existing.Count==0) return false; object v; Version proposed; if(!existing.TryGetValue("DisplayVersion",out v)||!Version.TryParse(v as string,out proposed)||proposed.Build<0) return false; var expected=Values(root,proposed); if(existing.Count!=expected.Count) return false; foreach(var e in expected) { if(!existing.TryGetValue(e.Key,out v)||!Equals(e.Value,v)) return false; } return true;
    }
  }
  internal static class UserUninstallRegistry {
    internal static void Register(string root,Version version,IUserUninstallRegistry store) {
      var values=UserUninstallRegistration.Values(root,version); var before=store.Read(); UserUninstallRegistration.RequireCompatible(before,values);
      foreach(var e in values) store.Set(e.Key,e.Value);
      // The re-read compares the whole key, so a value added or changed during installation fails
      // the registration.
      if(!Same(store.Read(),values)) throw new SecurityException("Registration changed during installation");
    }
    internal static bool Remove(string root,IUserUninstallRegistry store) {
      // A key that Read rejects is left in place and reported as not removed; a missing key counts
      // as already removed.
      IDictionary<string,object> existing; try { existing=store.Read(); } catch(SecurityException) { return false; }
      if(existing==null) return true; if(!UserUninstallRegistration.OwnedForRemoval(existing,root)) return false;
      return store.DeleteMatching(existing);
    }
    internal static bool Same(IDictionary<string,object> left, IDictionary<string,object> right) {
      // Two nulls are equal, and one null is not. Otherwise the counts must match and each of
      // right's values must equal left's under Equals, so a boxed int 1 matches 1 but not "1".
      if(left==null||right==null) return left==right; if(left.Count!=right.Count) return false; foreach(var e in right) { object v; if(!left.TryGetValue(e.Key,out v)||!Equals(v,e.Value)) return false; }
      return true;
    }
  }
  internal sealed class WindowsUserUninstallRegistry : IUserUninstallRegistry {
    public IDictionary<string,object> Read() {
      using(var k=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UserUninstallRegistration.Key,false)) {
        // A missing key reads as null. Subkeys, more than 16 values, or any value type other than
        // string or DWORD are refused. Values are read without expanding environment names.
        if(k==null) return null; if(k.SubKeyCount!=0||k.ValueCount>16) throw new SecurityException("Unrecognized uninstall key"); var r=new Dictionary<string,object>(StringComparer.OrdinalIgnoreCase); foreach(string name in k.GetValueNames()) { var kind=k.GetValueKind(name); if(kind!=Microsoft.Win32.RegistryValueKind.String&&kind!=Microsoft.Win32.RegistryValueKind.DWord) throw new SecurityException("Unrecognized uninstall value type"); r.Add(name,k.GetValue(name,null,Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames)); } return r;
      }
    }
    /// <summary>
    /// CreateSubKey opens the key or creates it; the stored kind follows the value's runtime type.
    /// </summary>
    public void Set(string name,object value) { using(var k=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UserUninstallRegistration.Key)) { if(k==null) throw new SecurityException("Cannot write user registration"); k.SetValue(name,value,value is int ? Microsoft.Win32.RegistryValueKind.DWord : Microsoft.Win32.RegistryValueKind.String); k.Flush(); } }
    /// <summary>
    /// Deletes only if the key still holds exactly the expected values at this moment; a key that
    /// is already gone is not an error.
    /// </summary>
    public bool DeleteMatching(IDictionary<string,object> expected) { if(!UserUninstallRegistry.Same(Read(),expected)) return false; Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(UserUninstallRegistration.Key,false); return true; }
  }
  internal static class InstallProgress {
    /// <summary>
    /// The array order is the only sequence in which CompletedStage lets phases advance.
    /// </summary>
    static readonly string[] Phases = {"activated","launcher","maintenance","shortcut","registered","complete"};
    internal sealed class State { internal Version Version; internal string Phase; }
    /// <summary>
    /// Refuses a folder or a reparse point at the record path.
    /// </summary>
    static string PathAt(string root) { root=Path.GetFullPath(root); PrivateInstallDirectory.Ensure(root); string p=Path.Combine(root,"install-progress.json"); if(Directory.Exists(p)||(File.Exists(p)&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)) throw new SecurityException("Linked or invalid installation record"); return p; }
    internal static State Read(string root) {
      // The version must have at least three parts and print back exactly as stored, and the phase
      // must be one of Phases.
      string p=PathAt(root); if(!File.Exists(p)) return null; using(FileStream f=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read)) { if(f.Length>4096) throw new SecurityException("Installation record too large"); using(var r=new StreamReader(f,new System.Text.UTF8Encoding(false,true),false)) { var d=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=4096,RecursionLimit=4}.DeserializeObject(r.ReadToEnd()) as Dictionary<string,object>; if(d==null||d.Count!=3||!d.ContainsKey("format")||!Equals(d["format"],"tordarex-install-progress/1")||!d.ContainsKey("version")||!d.ContainsKey("phase")) throw new SecurityException("Invalid installation record"); Version v; string version=d["version"] as string, phase=d["phase"] as string; if(!Version.TryParse(version,out v)||v.Build<0||v.ToString()!=version||Array.IndexOf(Phases,phase)<0) throw new SecurityException("Invalid installation progress"); return new State { Version=v,Phase=phase}; } }
    }
    static void Write(string root,Version version,string phase,System.Threading.CancellationToken cancel) {
      // Cancellation is checked before and after the temporary write, and PathAt runs again just
      // before the swap.
      string p=PathAt(root),tmp=p+"."+Guid.NewGuid().ToString("N")+".tmp"; bool created=false; try { cancel.ThrowIfCancellationRequested(); byte[] b=System.Text.Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Dictionary<string,object>{{"format","tordarex-install-progress/1"},{"version",version.ToString()},{"phase",phase}})); using(FileStream f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { created=true; f.Write(b,0,b.Length); f.Flush(true); } cancel.ThrowIfCancellationRequested(); PathAt(root); if(File.Exists(p)) File.Replace(tmp,p,null); else File.Move(tmp,p); } finally { if(created&&File.Exists(tmp)) File.Delete(tmp); }
    }
    /// <summary>
    /// Restarts at "activated" for the same or a newer version; a recorded higher version blocks
    /// the start.
    /// </summary>
    internal static void Begin(string root,Version version,System.Threading.CancellationToken cancel) { if(version==null||version.Build<0) throw new ArgumentException("Three-part or legacy four-part version required"); cancel.ThrowIfCancellationRequested(); var state=Read(root); if(state!=null&&state.Version>version) throw new SecurityException("Installation progress would downgrade"); Write(root,version,Phases[0],cancel); }
    /// <summary>
    /// Accepts only the phase directly after the recorded one, for an equal version. For example,
    /// after "launcher" only "maintenance" passes. "activated" can never pass here, since index 0
    /// is never one past another index.
    /// </summary>
    internal static void CompletedStage(string root,Version version,string phase,System.Threading.CancellationToken cancel) { cancel.ThrowIfCancellationRequested(); var state=Read(root); if(state==null||state.Version!=version||Array.IndexOf(Phases,phase)!=Array.IndexOf(Phases,state.Phase)+1) throw new SecurityException("Unexpected installation stage"); Write(root,version,phase,cancel); }
  }
}
