/*
 * Data types for the cursor roles the program can replace, the user's custom cursor settings, and
 * snapshots of saved values with their kind and text or number.
 */
using System.Collections.Generic;
using System.Linq;

namespace NeonCursor
{
/// <summary>
/// The file name defaults to the key plus ".cur". ToString returns the label, so list controls show
/// it.
/// </summary>
public class CursorRole { public string Key, Label, File; public uint Id;
 public CursorRole(string key,string label,uint id,string file=null){Key=key;Label=label;Id=id;File=file??key+".cur";} public override string ToString(){return Label;} }
/// <summary>
/// The 17 roles use Windows system cursor identifiers as accepted by SetSystemCursor. The two busy
/// roles default to animated .ani files.
/// </summary>
public static class Roles { public static readonly CursorRole[] All = {
 new CursorRole("Arrow","기본 화살표",32512), new CursorRole("Help","도움말",32651), new CursorRole("AppStarting","작업 중",32650,"AppStarting.ani"),
 new CursorRole("Wait","대기",32514,"Wait.ani"), new CursorRole("Crosshair","정밀 선택",32515), new CursorRole("IBeam","글자 선택",32513),
 new CursorRole("NWPen","필기",32631), new CursorRole("No","사용 불가",32648), new CursorRole("SizeNS","세로 크기 조절",32645),
 new CursorRole("SizeWE","가로 크기 조절",32644), new CursorRole("SizeNWSE","대각선 크기 조절 ↘",32642), new CursorRole("SizeNESW","대각선 크기 조절 ↗",32643),
 new CursorRole("SizeAll","이동",32646), new CursorRole("UpArrow","대체 선택",32516), new CursorRole("Hand","링크",32649),
 new CursorRole("Pin","위치 선택",32671), new CursorRole("Person","사람 선택",32672) };
 /// <summary>
 /// An unknown key throws InvalidOperationException from First.
 /// </summary>
 public static CursorRole Find(string key){return All.First(x=>x.Key==key);} }
/// <summary>
/// Hotspot pixel position inside the cursor image. It defaults to (4,3).
/// </summary>
public class CustomCursor { public string Role,RelativePath,OriginalName; public int HotX=4,HotY=3; }
public class Settings { public bool Applied; public int Size=32; public bool KeepAfterRestart=true; public List<CustomCursor> Custom=new List<CustomCursor>(); }
public class SavedValue { public string Name; public bool Exists; public string Kind,Text; public int Number; }
/// <summary>
/// BaseSize defaults to 32, the same fallback Native.BaseSize uses.
/// </summary>
public class Snapshot { public string Profile; public SavedValue Scheme; public int BaseSize=32; public List<SavedValue> Values=new List<SavedValue>(); }
}
