/*
 * Applies a per-user Windows cursor scheme and keeps the state needed to undo it. Settings and
 * generated cursor files live in a per-profile data folder. Apply prepares one file per role,
 * captures the current `Control Panel\Cursors` values into a backup snapshot on first use, writes
 * new values and a scheme entry, then reloads the live cursors and records the written state in
 * `applied.xml`. When keep-after-restart is off, the registry is rewritten from the backup right
 * after the live cursors change. When it is on, a Run entry starts the program with `--startup` to
 * reapply the saved state. Mutating operations capture prior state first and roll registry,
 * startup entry and files back before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace NeonCursor {
 public sealed class CursorService {
  public const string SchemeName="NeonCursor Portable";
  /// <summary>
  /// `Root` is the full program folder path. `DataRoot` is per profile: under LocalApplicationData
  /// (or the given folder) when an `installed.mode` file exists in `Root`, otherwise
  /// `Root\Data\&lt;profile&gt;`.
  /// </summary>
  public readonly string Root,Profile,DataRoot;
  public readonly bool Installed;
  public Settings Settings{get;private set;}
  public string StartupWarning{get;private set;}
  public string SettingsPath{get{return Path.Combine(DataRoot,"settings.xml");}}
  public string BackupPath{get{return Path.Combine(DataRoot,"original.xml");}}
  public CursorService(string root,string installedDataRoot=null){
   Root=Path.GetFullPath(root);Profile=Storage.ProfileId();Installed=File.Exists(Path.Combine(Root,"installed.mode"));DataRoot=Installed?Path.Combine(installedDataRoot??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"NeonCursor","Data"),Profile):Path.Combine(Root,"Data",Profile);
   // A read failure, an out-of-range size or a null custom list all fall back to defaults.
   // `Applied` is taken from whether a backup exists, so Restore stays reachable.
   try{Settings=File.Exists(SettingsPath)?Storage.Read<Settings>(SettingsPath):new Settings();ValidateSize(Settings.Size);if(Settings.Custom==null)throw new InvalidDataException();}catch{Settings=new Settings{Applied=File.Exists(BackupPath)};StartupWarning="설정 파일을 읽지 못해 기본값으로 열었습니다. 이전 설정 복구는 계속 사용할 수 있습니다.";}
  }
  /// <summary>
  /// Accepted sizes are 32, 48, 64, 80, 96, 112 and 128; for example 40 fails because 40 % 16 is 8.
  /// </summary>
  public static void ValidateSize(int n){if(n<32||n>128||n%16!=0)throw new InvalidDataException("커서 크기는 32~128픽셀, 16픽셀 간격으로 선택해 주세요.");}
  public string Asset(CursorRole role){return Path.Combine(Root,"Assets","cursors",role.File);}
  public CustomCursor Custom(CursorRole role){return Settings.Custom.FirstOrDefault(x=>x.Role==role.Key);}
  public string ResolveCustom(CustomCursor custom){
   // The trailing separator on the root stops a sibling folder sharing the prefix from passing. A
   // relative path such as `..\x.cur` resolves outside `DataRoot` and throws.
   string p=Path.GetFullPath(Path.Combine(DataRoot,custom.RelativePath)),r=Path.GetFullPath(DataRoot)+Path.DirectorySeparatorChar;
   if(!p.StartsWith(r,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid custom cursor path.");
   return p;
  }
  public string PreviewPath(CursorRole role){var c=Custom(role);return c==null?Asset(role):ResolveCustom(c);}
  public void Import(CursorRole role,string path){
   string ext=Path.GetExtension(path).ToLowerInvariant();
   if(ext!=".png"&&ext!=".cur"&&ext!=".ani") throw new InvalidDataException("PNG, CUR, ANI 파일을 선택해 주세요.");
   // The limit is 8 × 1024 × 1024 = 8,388,608 bytes.
   if(new FileInfo(path).Length>8*1024*1024)throw new InvalidDataException("파일은 8MB 이하로 선택해 주세요.");
   Directory.CreateDirectory(Path.Combine(DataRoot,"Custom"));
   string name=role.Key+"-"+Guid.NewGuid().ToString("N")+ext,dest=Path.Combine(DataRoot,"Custom",name);
   // A PNG is normalized and re-saved as PNG. A CUR or ANI file is loaded once at the current size
   // and released before being copied in.
   if(ext==".png"){using(var b=CursorImage.NormalizePng(path))b.Save(dest,ImageFormat.Png);}
   else{IntPtr h=Native.Load(path,Settings.Size);Native.DestroyCursor(h);File.Copy(path,dest);}
   // The hotspot is (4,3) for Arrow and (32,32) for every other role; Prepare uses it when
   // encoding a PNG into a cursor.
   var c=new CustomCursor{Role=role.Key,RelativePath=Path.Combine("Custom",name),OriginalName=Path.GetFileName(path),HotX=role.Key=="Arrow"?4:32,HotY=role.Key=="Arrow"?3:32};
   // Removing before adding keeps at most one custom entry per role.
   Settings.Custom.RemoveAll(x=>x.Role==role.Key);Settings.Custom.Add(c);Save();
  }
  public void ClearCustom(CursorRole role){Settings.Custom.RemoveAll(x=>x.Role==role.Key);Save();}
  public void Save(){ValidateSize(Settings.Size);Storage.Write(SettingsPath,Settings);}
  /// <summary>
  /// In portable mode the bundled asset is used in place. When installed, the asset is copied into
  /// `Generated` under a name containing its SHA-256 hash, so unchanged content reuses one copy and
  /// the registry points into the data folder.
  /// </summary>
  private string PersistentAsset(CursorRole role){
   string s=Asset(role);
   if(!Installed) return s;
   string h;using(var a=SHA256.Create())using(var f=File.OpenRead(s))h=BitConverter.ToString(a.ComputeHash(f)).Replace("-","").ToLowerInvariant();
   string d=Path.Combine(DataRoot,"Generated");Directory.CreateDirectory(d);
   string p=Path.Combine(d,role.Key+"-"+h+Path.GetExtension(s));
   if(!File.Exists(p))File.Copy(s,p);
   return p;
  }
  /// <summary>
  /// A custom CUR or ANI is used where it is stored. A custom PNG is encoded into a new uniquely
  /// named `.cur` on every call.
  /// </summary>
  public string Prepare(CursorRole role){
   var c=Custom(role);if(c==null)return PersistentAsset(role);
   string path=ResolveCustom(c);
   if(Path.GetExtension(path).ToLowerInvariant()!=".png")return path;
   Directory.CreateDirectory(Path.Combine(DataRoot,"Generated"));
   string output=Path.Combine(DataRoot,"Generated",role.Key+"-"+Guid.NewGuid().ToString("N")+".cur");
   using(var image=CursorImage.NormalizePng(path))File.WriteAllBytes(output,CursorImage.Encode(image,c.HotX,c.HotY));
   return output;
  }
  private static SavedValue ReadValue(RegistryKey key,string name){
   // A missing key or value yields `Exists=false`, which WriteValue turns into a deletion, so
   // restoring removes values that did not exist at capture time.
   bool exists=key!=null&&key.GetValueNames().Contains(name);var v=new SavedValue{Name=name,Exists=exists};
   if(!exists)return v;
   var kind=key.GetValueKind(name);v.Kind=kind.ToString();
   // `DoNotExpandEnvironmentNames` keeps variable references unexpanded, so writing the text back
   // preserves them.
   var raw=key.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames);
   if(kind==RegistryValueKind.DWord)v.Number=Convert.ToInt32(raw);
   else if(kind==RegistryValueKind.String||kind==RegistryValueKind.ExpandString)v.Text=(string)raw;
   else throw new InvalidDataException("Unsupported cursor registry value: "+name);
   return v;
  }
  private static void WriteValue(RegistryKey key,SavedValue v){
   if(!v.Exists){key.DeleteValue(v.Name,false);return;}
   // The kind is stored as its enum name, for example "ExpandString", and parsed back here.
   var kind=(RegistryValueKind)Enum.Parse(typeof(RegistryValueKind),v.Kind);
   key.SetValue(v.Name,kind==RegistryValueKind.DWord?(object)v.Number:v.Text,kind);
  }
  internal Snapshot Capture(){
   var s=new Snapshot{Profile=Profile,BaseSize=Native.BaseSize()};
   using(var key=Registry.CurrentUser.OpenSubKey(@"Control Panel\Cursors"))
    foreach(var name in Roles.All.Select(x=>x.Key).Concat(new[]{"","CursorBaseSize","Scheme Source"})) s.Values.Add(ReadValue(key,name));
   using(var key=Registry.CurrentUser.OpenSubKey(@"Control Panel\Cursors\Schemes"))s.Scheme=ReadValue(key,SchemeName);
   return s;
  }
  private void WriteSnapshotRegistry(Snapshot backup){
   if(backup.Profile!=Profile)throw new InvalidDataException("다른 사용자 또는 컴퓨터의 백업은 복구할 수 없습니다.");
   // Every role file named in the snapshot is checked before any write, so a missing file aborts
   // without a partial registry change. Empty text is not checked.
   foreach(var v in backup.Values.Where(x=>Roles.All.Any(r=>r.Key==x.Name)))
    if(v.Exists&&!string.IsNullOrEmpty(v.Text)&&!File.Exists(Environment.ExpandEnvironmentVariables(v.Text)))
     throw new FileNotFoundException("복구할 커서 파일이 없습니다. 원래 위치에 파일을 복원해 주세요.",v.Text);
   using(var key=Registry.CurrentUser.CreateSubKey(@"Control Panel\Cursors"))
    foreach(var v in backup.Values)WriteValue(key,v);
   using(var key=Registry.CurrentUser.CreateSubKey(@"Control Panel\Cursors\Schemes"))WriteValue(key,backup.Scheme);
  }
  /// <summary>
  /// Writes the registry, sets the size and reloads, then sets each role's file live. Roles with no
  /// value or a missing file keep what the reload gave them.
  /// </summary>
  private void ApplySnapshot(Snapshot backup){
   WriteSnapshotRegistry(backup);
   Native.SetSize(backup.BaseSize);
   Native.Reload();
   foreach(var role in Roles.All){
    // `First` throws if a snapshot has no entry for a role.
    var value=backup.Values.First(x=>x.Name==role.Key);
    if(!value.Exists||string.IsNullOrEmpty(value.Text))continue;
    string p=Environment.ExpandEnvironmentVariables(value.Text);
    if(File.Exists(p))Native.Apply(p,role.Id,backup.BaseSize);
   }
  }
  public void Apply(){
   ValidateSize(Settings.Size);
   var paths=new Dictionary<string,string>();
   foreach(var role in Roles.All){
    // Every file is prepared and test-loaded before the backup or registry is touched.
    string p=Prepare(role);var h=Native.Load(p,Settings.Size);Native.DestroyCursor(h);paths.Add(role.Key,p);
   }
   var previous=Capture();bool was=Settings.Applied;string previousStartup=StartupRegistration.Read();
   byte[] previousActive=File.Exists(AppliedPath)?File.ReadAllBytes(AppliedPath):null;
   // The backup is written only on first apply or when missing, so reapplying keeps the pre-apply
   // state rather than this program's own scheme.
   if(!Settings.Applied||!File.Exists(BackupPath))Storage.Write(BackupPath,previous);
   try{
    using(var key=Registry.CurrentUser.CreateSubKey(@"Control Panel\Cursors")){
     foreach(var role in Roles.All)key.SetValue(role.Key,paths[role.Key],RegistryValueKind.String);
     key.SetValue("",SchemeName,RegistryValueKind.String);key.SetValue("Scheme Source",1,RegistryValueKind.DWord);key.SetValue("CursorBaseSize",Settings.Size,RegistryValueKind.DWord);
    }
    using(var key=Registry.CurrentUser.CreateSubKey(@"Control Panel\Cursors\Schemes")){
     // The scheme value is the role paths joined with commas in `Roles.All` order.
     key.SetValue(SchemeName,string.Join(",",Roles.All.Select(x=>paths[x.Key])),RegistryValueKind.String);
    }
    Native.SetSize(Settings.Size);Native.Reload();
    foreach(var role in Roles.All)Native.Apply(paths[role.Key],role.Id,Settings.Size);
    // Captured after writing, so `applied.xml` holds exactly the values just set.
    Storage.Write(AppliedPath,Capture());
    // With keep-after-restart off, the stored registry returns to the backup while the loaded
    // cursors stay changed.
    if(!Settings.KeepAfterRestart)WriteSnapshotRegistry(Storage.Read<Snapshot>(BackupPath));
    StartupRegistration.Set(Settings.KeepAfterRestart?StartupCommand:null);
    Settings.Applied=true;Save();
   }catch{
    // Rollback restores the applied flag, the startup entry, the previous `applied.xml` bytes (or
    // deletes it), and the previous registry and live cursors.
    Settings.Applied=was;StartupRegistration.Set(previousStartup);
    if(previousActive==null)File.Delete(AppliedPath);else File.WriteAllBytes(AppliedPath,previousActive);
    ApplySnapshot(previous);throw;
   }
  }
  public void Restore(){
   if(!File.Exists(BackupPath))throw new InvalidOperationException("아직 저장된 이전 설정이 없습니다. 먼저 커서를 적용해 주세요.");
   var active=Capture();bool was=Settings.Applied;string previousStartup=StartupRegistration.Read();
   // The Run entry is deleted only if it matches this program's own command.
   try{ApplySnapshot(Storage.Read<Snapshot>(BackupPath));RemoveOwnedStartup();Settings.Applied=false;Save();}
   catch{Settings.Applied=was;StartupRegistration.Set(previousStartup);ApplySnapshot(active);throw;}
  }
  public void PrepareForUninstall(){
   if(Installed)RemoveOwnedStartup();
   if(!Installed||!Settings.Applied||!File.Exists(BackupPath))return;
   var active=Capture();string owned=Path.GetFullPath(DataRoot)+Path.DirectorySeparatorChar;
   // Restores only when every role currently points inside `DataRoot`, so a scheme the user has
   // since changed is left alone.
   if(Roles.All.All(role=>{var v=active.Values.First(x=>x.Name==role.Key);return v.Exists&&!string.IsNullOrEmpty(v.Text)&&Path.GetFullPath(Environment.ExpandEnvironmentVariables(v.Text)).StartsWith(owned,StringComparison.OrdinalIgnoreCase);}))Restore();
  }
  public string AppliedPath{get{return Path.Combine(DataRoot,"applied.xml");}}
  internal string StartupCommand{get{return "\""+Path.Combine(Root,"NeonCursor.exe")+"\" --startup";}}
  private void RemoveOwnedStartup(){if(string.Equals(StartupRegistration.Read(),StartupCommand,StringComparison.OrdinalIgnoreCase))StartupRegistration.Set(null);}
  /// <summary>
  /// True only when every role value exists, is non-empty, and resolves under `DataRoot` or
  /// `Root\Assets`.
  /// </summary>
  private bool OwnsSnapshot(Snapshot snapshot){
   return Roles.All.All(role=>{var value=snapshot.Values.FirstOrDefault(x=>x.Name==role.Key);if(value==null||!value.Exists||string.IsNullOrEmpty(value.Text))return false;string path=Path.GetFullPath(Environment.ExpandEnvironmentVariables(value.Text));return path.StartsWith(DataRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||path.StartsWith(Path.Combine(Root,"Assets")+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);});
  }
  public void InitializeStartup(){
   // Records the current state only when applied, keep-after-restart is on, and no applied
   // snapshot exists yet.
   if(!Settings.Applied||!Settings.KeepAfterRestart||File.Exists(AppliedPath))return;
   try{
    var current=Capture();
    if(!OwnsSnapshot(current))return;
    StartupRegistration.Set(StartupCommand);
    Storage.Write(AppliedPath,current);
   }catch(Exception ex){StartupWarning="재시작 유지 설정을 확인해 주세요: "+ex.Message;}
  }
  public void SetKeepAfterRestart(bool enabled){
   bool previous=Settings.KeepAfterRestart;string previousStartup=StartupRegistration.Read();var current=Capture();
   try{
    if(Settings.Applied){
     if(!File.Exists(AppliedPath)){
      if(!OwnsSnapshot(current))throw new InvalidOperationException("먼저 원하는 커서를 적용해 주세요.");
      Storage.Write(AppliedPath,current);
     }
     // Enabling writes the applied state so the next sign-in loads it; disabling writes the
     // backup. The live cursors are not reloaded either way.
     WriteSnapshotRegistry(Storage.Read<Snapshot>(enabled?AppliedPath:BackupPath));
     StartupRegistration.Set(enabled?StartupCommand:null);
    }
    Settings.KeepAfterRestart=enabled;Save();
   }catch{Settings.KeepAfterRestart=previous;WriteSnapshotRegistry(current);StartupRegistration.Set(previousStartup);throw;}
  }
  public bool ApplyAtStartup(){
   // The Run entry must equal this folder's command (case-insensitive), so a copy in another
   // folder does not act on it.
   if(!Settings.Applied||!Settings.KeepAfterRestart||!string.Equals(StartupRegistration.Read(),StartupCommand,StringComparison.OrdinalIgnoreCase))return false;
   ApplyLast();return true;
  }
  internal void ApplyLast(){
   if(!Settings.Applied||!File.Exists(AppliedPath))return;
   Snapshot saved=Storage.Read<Snapshot>(AppliedPath);
   // Refuses a saved state whose paths lead outside the data or asset folders.
   if(!OwnsSnapshot(saved))throw new InvalidDataException("저장된 적용 상태의 경로를 확인해 주세요.");
   var previous=Capture();
   try{ApplySnapshot(saved);if(!Settings.KeepAfterRestart)WriteSnapshotRegistry(Storage.Read<Snapshot>(BackupPath));}
   catch{ApplySnapshot(previous);throw;}
  }
 }
 internal static class StartupRegistration {
  internal const string KeyPath=@"Software\Microsoft\Windows\CurrentVersion\Run",ValueName="NeonCursor";
  /// <summary>
  /// Returns null when the key is missing or the value is not a string.
  /// </summary>
  internal static string Read(){using(var key=Registry.CurrentUser.OpenSubKey(KeyPath)) return key==null?null:key.GetValue(ValueName) as string;}
  internal static void Set(string command){
   using(var key=Registry.CurrentUser.CreateSubKey(KeyPath)){
    if(command==null)key.DeleteValue(ValueName,false);
    else{if(command.Length>260)throw new InvalidOperationException("자동 시작을 등록하려면 더 짧은 경로에 폴더를 보관해 주세요.");key.SetValue(ValueName,command,RegistryValueKind.String);}
   }
  }
 }
 public class BuildInfo {public string version;public int count;public string commit;}
 public class DownloadInfo {public string path;public string sha256;public int bytes;}
 /// <summary>
 /// Adds downloads keyed by string on top of the build fields.
 /// </summary>
 public class ReleaseInfo:BuildInfo {public Dictionary<string,DownloadInfo> downloads;}
 public class UpdatePlan {public string TargetRoot,Package;public bool Installed;public ReleaseInfo Release;public int ParentId;public long ParentStarted;}
}
