/*
 * Self-checks for the cursor service, settings storage, update logic and main UI, each writing a
 * PASS or FAIL text file under the given root and returning 0 or 1. Integration works on the live
 * cursor state. It records the starting state as XML from Capture, backs up three service files
 * and the startup registration, then applies, restores and compares snapshots, and its finally
 * block puts everything back. Run works mostly in a temporary folder, covers loading, encoding,
 * validation, storage and data-root layout, then calls UpdateTests.Run and checks preview click
 * mapping and form bounds. Any failed Assert throws, which ends the run with that message in the
 * result file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace NeonCursor {
static class SelfTest {
 /// <summary>
 /// Turning a Snapshot into XML text lets two captures be compared with one string equality that
 /// covers every serialized field.
 /// </summary>
 static string SnapshotText(Snapshot value) {
  using(var writer=new StringWriter()){ new System.Xml.Serialization.XmlSerializer(typeof(Snapshot)).Serialize(writer,value); return writer.ToString();}
 }
 public static int Integration(string root) {
  // changedSystem is true only while applied cursors may differ from the starting state, and the
  // finally block uses it to decide whether Restore must still run.
  var service=new CursorService(root,null); string beforeText=SnapshotText(service.Capture()); bool changedSystem=false;
  string beforeStartup=StartupRegistration.Read(); var backups=new Dictionary<string,byte[]>();
  // A file that did not exist is stored as null, so cleanup can delete a copy the test created
  // instead of writing one back.
  foreach(var path in new[]{service.SettingsPath,service.BackupPath,service.AppliedPath})backups[path]=File.Exists(path)?File.ReadAllBytes(path):null;
  try{
   // Starts from known settings (no custom cursors, keep after restart on, not applied, size 48)
   // so the later checks do not depend on the user's own configuration.
   service.Settings.Custom.Clear();service.Settings.KeepAfterRestart=true;service.Settings.Applied=false;service.Settings.Size=48;
   service.Apply();changedSystem=true;
   Assert(Native.BaseSize()==48,"Applied native size");
   Assert(StartupRegistration.Read()==service.StartupCommand,"Default startup registration");
   var original=File.ReadAllBytes(service.BackupPath);
   // The size 128 is saved but never applied, and the runtime size is set to 32. Startup must
   // bring back 48, the last applied size, and ignore the saved draft.
   service.Settings.Size=128;service.Save();Native.SetSize(32);
   // A new service reads only what was persisted to disk, which is what a real login would see.
   Assert(new CursorService(root,null).ApplyAtStartup() && Native.BaseSize()==48,"Startup restores last applied size, not draft size");
   // Compares the backup bytes to show that applying at startup did not overwrite the backup taken
   // by the first Apply.
   Assert(File.ReadAllBytes(service.BackupPath).SequenceEqual(original),"Startup preserves original backup");
   service.SetKeepAfterRestart(false);
   Assert(StartupRegistration.Read()==null && Native.BaseSize()==48,"Opt out removes startup without changing runtime size");
   Assert(!new CursorService(root,null).ApplyAtStartup(),"Disabled startup does nothing");
   // The runtime size stays 48 after opting out, so BaseSize is taken from the backup; the rest of
   // the capture must then match the starting snapshot exactly.
   var opted=service.Capture();opted.BaseSize=Storage.Read<Snapshot>(service.BackupPath).BaseSize;
   Assert(SnapshotText(opted)==beforeText,"Opt out persists original settings for next login");
   service.SetKeepAfterRestart(true);
   Assert(StartupRegistration.Read()==service.StartupCommand,"Opt back in registers startup");
   service.Settings.Size=48;
   var active=service.Capture();
   // Each role's captured value must equal the path Prepare returns for that role.
   Assert(Roles.All.All(r=>active.Values.First(v=>v.Name==r.Key).Text==service.Prepare(r)),"All 17 roles applied");
   // The 64x64 image has one lime pixel at (7,11). The GUID name keeps it from clashing with an
   // existing file, and the finally block deletes it whether or not Import throws.
   using(var bitmap=new Bitmap(64,64)){bitmap.SetPixel(7,11,Color.Lime);var source=Path.Combine(service.DataRoot,"integration-"+Guid.NewGuid().ToString("N")+".png");bitmap.Save(source,System.Drawing.Imaging.ImageFormat.Png);try{service.Import(Roles.All[0],source);}finally{File.Delete(source);}}
   // The click point is set on the entry returned by Custom, and the next Apply must carry it into
   // the generated cursor.
   var custom=service.Custom(Roles.All[0]);custom.HotX=7;custom.HotY=11;
   service.Settings.Size=32;service.Apply();
   var generated=service.Capture().Values.First(v=>v.Name=="Arrow").Text;
   Assert(Native.Hotspot(generated)==new Point(7,11),"Applied PNG hotspot");
   // Applying a second time must produce a new file path and leave the previous file on disk.
   service.Apply();
   var second=service.Capture().Values.First(v=>v.Name=="Arrow").Text;
   Assert(generated!=second && File.Exists(generated),"Previous generated cursor preserved for rollback");
   // changedSystem is cleared right after Restore so the finally block does not restore a second
   // time.
   service.Restore();changedSystem=false;
   Assert(SnapshotText(service.Capture())==beforeText,"Exact registry values, types, scheme and runtime size restored");
   Assert(StartupRegistration.Read()==null && !service.ApplyAtStartup(),"Restore cancels automatic application");
   // Runs only for an installed copy, where PrepareForUninstall must also bring back the starting
   // snapshot.
   if(service.Installed) {
    service.Apply(); changedSystem=true;
    service.PrepareForUninstall(); changedSystem=false;
    Assert(SnapshotText(service.Capture())==beforeText,"Installer removal restores active owned cursors");
   }
   File.WriteAllText(Path.Combine(root,"integration-result.txt"),"PASS: native size, 17 roles, custom PNG, repeated apply and exact original-state restoration.");return 0;
  }catch(Exception ex){File.WriteAllText(Path.Combine(root,"integration-result.txt"),"FAIL: "+ex);return 1;}
  finally{
   // The nested finally makes the startup registration and the backed-up files come back even if
   // Restore throws.
   try{if(changedSystem)service.Restore();}finally{
    StartupRegistration.Set(beforeStartup);
    foreach(var pair in backups){
     if(pair.Value==null)File.Delete(pair.Key);else File.WriteAllBytes(pair.Key,pair.Value);
   }
  }
 }
}
 public static int Run(string root) {
  Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
  var temporary=Path.Combine(Path.GetTempPath(),"neoncursor-check-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temporary);
  try {
   // Loads each role's shipped cursor at five sizes and destroys each handle immediately, so only
   // loading is exercised and no handles are kept.
   foreach(var role in Roles.All)foreach(var size in new[]{32,48,64,96,128}){var handle=Native.Load(Path.Combine(root,"Assets","cursors",role.File),size);Native.DestroyCursor(handle);}
   using(var bitmap=new Bitmap(64,64)) {
    bitmap.SetPixel(7,11,Color.Lime);
    // The image is encoded with click point (7,11), and Hotspot must read the same point back from
    // the written file.
    var file=Path.Combine(temporary,"alpha.cur");File.WriteAllBytes(file, CursorImage.Encode(bitmap,7,11));
    Point spot=Native.Hotspot(file);Assert(spot==new Point(7,11),"PNG hotspot round trip");
    // In the CUR layout a 6-byte header (type at byte 2, where 2 means cursor) comes before the
    // first directory entry, whose click point X and Y sit at bytes 10 and 12.
    var bytes=File.ReadAllBytes(file);Assert(bytes[2]==2 && bytes[10]==7 && bytes[12]==11,"CUR binary header");
   }
   // Each of these sizes must make ValidateSize throw, and any exception type counts as a
   // rejection.
   foreach(var size in new[]{0,31,33,144}){
    bool rejected=false;
    try{CursorService.ValidateSize(size);}catch{rejected=true;}
    Assert(rejected,"Invalid size rejection");
   }
   var settings=new Settings{Size=48,Applied=true};settings.Custom.Add(new CustomCursor{Role="Arrow",RelativePath="Custom/example.png",HotX=7,HotY=11});
   var path=Path.Combine(temporary,"settings.xml");Storage.Write(path,settings);
   var loaded=Storage.Read<Settings>(path);Assert(loaded.Custom[0].HotY==11 && loaded.Size==48,"Settings serialization");
   settings.Size=64;Storage.Write(path,settings);Assert(Storage.Read<Settings>(path).Size==64,"Atomic settings replacement");
   // This XML has no KeepAfterRestart element, so it models a settings file that lacks the field,
   // and reading it must yield true.
   File.WriteAllText(path,"<Settings><Size>32</Size><Applied>false</Applied><Custom /></Settings>");
   Assert(Storage.Read<Settings>(path).KeepAfterRestart,"Old settings default to keep after restart");
   settings.KeepAfterRestart=false;Storage.Write(path,settings);
   Assert(!Storage.Read<Settings>(path).KeepAfterRestart,"Restart opt out survives reopening");
   var service=new CursorService(root,null);
   // A relative path that climbs out with ../ segments must make ResolveCustom throw.
   bool contained=false;try{service.ResolveCustom(new CustomCursor{RelativePath="../../outside.png"});}catch{contained=true;}
   Assert(contained,"Custom path containment");
   // Builds a minimal installed layout (the installed.mode marker and one cursor file) and gives
   // the service a separate user-data root.
   string installed=Path.Combine(temporary,"installed");Directory.CreateDirectory(installed);
   File.WriteAllText(Path.Combine(installed,"installed.mode"),"test");Directory.CreateDirectory(Path.Combine(installed,"Assets","cursors"));
   File.Copy(Path.Combine(root,"Assets","cursors","Arrow.cur"),Path.Combine(installed,"Assets","cursors","Arrow.cur"));
   var installedService=new CursorService(installed,Path.Combine(temporary,"user-data"));
   // The separator is appended so that a sibling folder whose name merely begins with the install
   // path is not counted as inside it.
   Assert(installedService.Installed && !installedService.DataRoot.StartsWith(installed+Path.DirectorySeparatorChar),"Installed settings separate from application files");
   installedService.Settings.Size=48;installedService.Save();string preservedCursor=installedService.Prepare(Roles.All[0]);
   Assert(File.Exists(preservedCursor) && preservedCursor.StartsWith(installedService.DataRoot+Path.DirectorySeparatorChar),
    "Installed cursor remains outside removed application files");
   // A second service on the same folders stands in for reopening after an upgrade; it must load
   // size 48 and prepare the same cursor path.
   var upgraded=new CursorService(installed,Path.Combine(temporary,"user-data"));
   Assert(upgraded.Settings.Size==48 && upgraded.Prepare(Roles.All[0])==preservedCursor,"Installed upgrade preserves settings and cursor paths");
   // With no marker and a null data root, data goes to Data/<ProfileId> next to the program.
   Assert(new CursorService(temporary,null).DataRoot==Path.Combine(temporary,"Data",Storage.ProfileId()),"Portable keeps adjacent Data folder");
   UpdateTests.Run(temporary);
   using(var panel=new PreviewPanel{Size=new Size(300,280),EditHotspot=true})
   using(var picture=new Bitmap(64,64))
   using(var painted=new Bitmap(300,280)) {
    picture.SetPixel(7,11,Color.Lime);panel.Image=picture;panel.DrawToBitmap(painted,new Rectangle(0,0,300,280));
    // Scans pixels in row-major order, where index i maps to (i%300, i/300), for example 601 to
    // (1,2). It keeps the last lime one, the bottom-right pixel of the enlarged source pixel, so
    // the check also covers the far edge of the scaled cell.
    var lime=Enumerable.Range(0,300*280).Select(i=>new Point(i%300,i/300)).Last(p=>painted.GetPixel(p.X,p.Y).ToArgb()==Color.Lime.ToArgb());
    Point clicked=Point.Empty;panel.HotspotChanged+=delegate(int x,int y){clicked=new Point(x,y);};
    // OnMouseClick is protected, so reflection calls it directly with the found coordinates
    // without a real mouse or shown window.
    typeof(Control).GetMethod("OnMouseClick",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).Invoke(panel,new object[]{new MouseEventArgs(MouseButtons.Left,1,lime.X,lime.Y,0)});
    Assert(clicked==new Point(7,11),"Preview click sets the painted pixel as click point");
   }
   using(var form=new MainForm(service,false))
   using(var image=new Bitmap(form.Width,form.Height)) {
    // Shown with zero opacity and no taskbar entry so layout and painting really run; DoEvents
    // processes pending messages before the form is drawn.
    form.ShowInTaskbar=false;form.Opacity=0;form.Show();form.PerformLayout();Application.DoEvents();
    form.DrawToBitmap(image,new Rectangle(0,0,image.Width,image.Height));CheckBounds(form);
    image.Save(Path.Combine(root,"ui-check.png"));form.Close();
   }
   var result="PASS: 85 native cursor loads, PNG hotspot, XML settings, startup defaults, update metadata/hash/archive validation, portable replacement/rollback/Data preservation and UI bounds.";File.WriteAllText(Path.Combine(root,"self-test-result.txt"),result);return 0;
  }catch(Exception ex){File.WriteAllText(Path.Combine(root,"self-test-result.txt"),"FAIL: "+ex);return 1;}
 }
 /// <summary>
 /// Throws InvalidOperationException, which the catch in Run or Integration writes out as FAIL with
 /// this message.
 /// </summary>
 static void Assert(bool condition,string message){if(!condition)throw new InvalidOperationException(message);}
 /// <summary>
 /// Recurses through visible controls only, skipping hidden ones and their children, and allows 2
 /// pixels of overhang before counting a control as clipped.
 /// </summary>
 static void CheckBounds(Control parent){foreach(Control child in parent.Controls){if(!child.Visible)continue;Assert(child.Right<=parent.ClientSize.Width+2 && child.Bottom<=parent.ClientSize.Height+2,"Control clipped: "+child.Text);CheckBounds(child);}}
}
static class UpdateTests {
 static void Assert(bool value,string label){if(!value)throw new Exception(label);}
 static void Reject(Action action,string label){bool rejected=false;try{action();}catch{rejected=true;}Assert(rejected,label);}
 /// <summary>
 /// Builds a release with both the zip and msi entries under downloads/, with the version in each
 /// file name.
 /// </summary>
 internal static ReleaseInfo Release(int count,string version) {
   return new ReleaseInfo{version=version,count=count,commit=new string('b',40),downloads=new Dictionary<string,DownloadInfo>{
    {"windows",new DownloadInfo{path="downloads/NeonCursor-Windows-"+version+".zip",bytes=100,sha256=new string('a',64)}},
    {"windowsInstaller",new DownloadInfo{path="downloads/NeonCursor-Windows-"+version+".msi",bytes=100,sha256=new string('a',64)}}}};
 }
 /// <summary>
 /// Builds the zip in memory with every payload name under NeonCursor/, where build.json holds the
 /// serialized info. leaveOpen is true, and the inner using must close before ToArray so the
 /// archive is completely written; extra adds one more entry with its raw name.
 /// </summary>
 internal static byte[] Archive(BuildInfo info,string extra=null) {
   using(var memory=new MemoryStream()) {
    using(var zip=new System.IO.Compression.ZipArchive(memory,System.IO.Compression.ZipArchiveMode.Create,true)) {
     foreach(var name in Updates.PayloadNames()) {
      var bytes=name=="build.json"?System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(info)):System.Text.Encoding.UTF8.GetBytes("MZfixture-"+name);
      using(var stream=zip.CreateEntry("NeonCursor/"+name).Open())stream.Write(bytes,0,bytes.Length);
     }
     if(extra!=null)using(var stream=zip.CreateEntry(extra).Open())stream.WriteByte(1);
    }
    return memory.ToArray();
   }
 }
 internal static void Run(string folder) {
   var current=new BuildInfo{count=24,version="1.0.0",commit=new string('a',40)};
   // With version 1.0.0 unchanged, count 25 is newer than 24, count 24 is not, and going from the
   // 1.0.1 release back to count 25 counts as a downgrade.
   var sameVersion=Release(25,"1.0.0");Assert(Updates.IsNewer(sameVersion,current),"Detect newer build with same display version");
   Assert(!Updates.IsNewer(Release(24,"1.0.0"),current),"Same build stays disabled");
   var next=Release(34,"1.0.1");Assert(Updates.IsNewer(next,current),"Detect newer semantic version");
   Assert(!Updates.IsNewer(sameVersion,next),"Reject downgrade");
   Reject(()=>Updates.ValidateRelease(Release(34,"1.0.0")),"Inconsistent version/count rejected");
   // An absolute URL, a parent-folder segment and a query string must each make ValidateRelease
   // throw.
   foreach(var unsafeUrl in new[]{"https://example.com/evil.zip","downloads/../evil.zip","downloads/NeonCursor-Windows-1.0.0.zip?x=1"}) {
    var release=Release(25,"1.0.0");release.downloads["windows"].path=unsafeUrl;Reject(()=>Updates.ValidateRelease(release),"Unsafe download URL rejected");
   }
   var incomplete=Release(25,"1.0.0");incomplete.downloads.Remove("windowsInstaller");Reject(()=>Updates.ValidateRelease(incomplete),"Partial release rejected");
   // The asset declares the zip's exact length and hash. Flipping one bit at byte 20 must fail the
   // hash check, and lowering the length by one must fail the size check.
   var zip=Archive(next,null);var asset=new DownloadInfo{bytes=zip.Length,sha256=Updates.Hash(zip)};
   Updates.VerifyPackage(zip,asset);var corrupt=(byte[])zip.Clone();corrupt[20]^=1;Reject(()=>Updates.VerifyPackage(corrupt,asset),"Corrupt download rejected");
   asset.bytes--;Reject(()=>Updates.VerifyPackage(zip,asset),"Truncated download rejected");
   Assert(Updates.PortableFiles(zip,next).Count==Updates.PayloadNames().Count,"Complete portable payload");
   // Each extra entry is added to an otherwise complete archive and must make PortableFiles throw.
   foreach(var bad in new[]{"NeonCursor/../../escape.txt","NeonCursor/Data/settings.xml","NeonCursor/NeonCursor.exe","NeonCursor/installed.mode","NeonCursor/Assets/cursors/arrow.cur"})
    Reject(()=>Updates.PortableFiles(Archive(next,bad),next),"Unsafe, duplicate and private archive entries rejected");
   // The archive's build.json describes the 1.0.1 release, so checking it against the count-25
   // release must fail.
   Reject(()=>Updates.PortableFiles(zip,sameVersion),"Wrong packaged revision rejected");
   // The target name contains spaces, and its Data files and old program files are what the later
   // checks must find unchanged or rolled back.
   var target=Path.Combine(folder,"portable update with spaces");Directory.CreateDirectory(Path.Combine(target,"Data"));
   File.WriteAllText(Path.Combine(target,"Data","settings.xml"),"private settings");File.WriteAllText(Path.Combine(target,"Data","original.xml"),"recovery backup");
   File.WriteAllText(Path.Combine(target,"NeonCursor.exe"),"old exe");File.WriteAllText(Path.Combine(target,"build.json"),"old build");
   int writes=0;
   // The callback throws on its fourth call, after earlier files may already have been replaced,
   // so the check below shows those replacements were undone.
   Reject(()=>Updates.InstallPortable(target,zip,next,delegate(string p) {
    if(++writes==4)throw new IOException("Simulated file lock");
   }),"Failed replacement rejected");
   Assert(File.ReadAllText(Path.Combine(target,"NeonCursor.exe"))=="old exe" && File.ReadAllText(Path.Combine(target,"build.json"))=="old build","Failed update rolls program and build back");
   // FileShare.Read lets others only read while this handle is open, so the update cannot replace
   // the program file, and no cursor asset may be left behind.
   using(var locked=File.Open(Path.Combine(target,"NeonCursor.exe"),FileMode.Open,FileAccess.Read,FileShare.Read)) {
    Reject(()=>Updates.InstallPortable(target,zip,next,null),"Real executable lock rejected");
   }
   Assert(File.ReadAllText(Path.Combine(target,"NeonCursor.exe"))=="old exe" && File.ReadAllText(Path.Combine(target,"build.json"))=="old build" && !File.Exists(Path.Combine(target,"Assets","cursors","Arrow.cur")),"Real file lock rolls back all preceding replacements");
   Updates.InstallPortable(target,zip,next,null);
   Assert(Updates.Current(target).count==34,"Portable update replaces program and revision");
   Assert(File.ReadAllText(Path.Combine(target,"Data","settings.xml"))=="private settings" && File.ReadAllText(Path.Combine(target,"Data","original.xml"))=="recovery backup","Portable update preserves settings and backup");
   // Writing the marker turns the target into an installed copy, which the zip path must refuse.
   File.WriteAllText(Path.Combine(target,"installed.mode"),"installed");
   Reject(()=>Updates.InstallPortable(target,zip,next,null),"ZIP cannot replace MSI installation");
   var plan=new UpdatePlan{TargetRoot=target,Release=next,Installed=true};
   // The plan goes through JSON and back, and Asset on an installed plan must pick the msi
   // download.
   var roundTrip=Updates.Json<UpdatePlan>(new JavaScriptSerializer().Serialize(plan));
   Assert(Updates.Asset(roundTrip).path.EndsWith(".msi"),"MSI handoff serialization");
   var site=Path.Combine(folder,"release site");Directory.CreateDirectory(Path.Combine(site,"downloads"));
   // The zip entry gets the real archive's length and hash so the published release passes
   // verification.
   next.downloads["windows"].bytes=zip.Length;next.downloads["windows"].sha256=Updates.Hash(zip);
   File.WriteAllBytes(Path.Combine(site,next.downloads["windows"].path),zip);
   File.WriteAllText(Path.Combine(site,"release.json"),new JavaScriptSerializer().Serialize(next));
   var root=Path.Combine(folder,"update root");Directory.CreateDirectory(root);
   File.WriteAllText(Path.Combine(root,"build.json"),new JavaScriptSerializer().Serialize(current));
   // The server value is the file URI of the site folder with a trailing separator, so that
   // relative download paths resolve inside it.
   File.WriteAllText(Path.Combine(root,"NeonCursor.exe.config"),"<configuration><appSettings><add key=\"UpdateServer\" value=\""+new Uri(site+Path.DirectorySeparatorChar).AbsoluteUri+"\"/></appSettings></configuration>");
   var found=Updates.Check(root,CancellationToken.None);Assert(found!=null && found.count==34,"Check finds the published release");
   // The staged folder is deleted in finally whether or not the assertion passes.
   var staged=Updates.Stage(root,false,found,CancellationToken.None);
   try{
    var staging=Updates.Json<UpdatePlan>(File.ReadAllText(Path.Combine(staged,"plan.json")));
    Assert(staging.TargetRoot==Path.GetFullPath(root) && File.ReadAllBytes(staging.Package).SequenceEqual(zip) && File.Exists(Path.Combine(staged,"NeonCursor.exe")),"Stage keeps the verified package, the helper and the plan");
   }finally{Directory.Delete(staged,true);}
 }
}
}
