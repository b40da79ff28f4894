/*
 * Wraps user32 and gdi32 calls that load cursor files and install them as system cursors. It also
 * reads and sets the cursor base size, reloads the system cursors, reads a file's hotspot and
 * renders previews. Load is shared by Apply, Hotspot and Preview. Any failed call becomes a
 * Win32Exception.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace NeonCursor
{
public static class Native
{
 const uint SPI_SETCURSORS=87, SPI_SETCURSORSIZE=8233, SPI_GETCURSORSIZE=8232, LR_LOADFROMFILE=0x10;
 /// <summary>
 /// Matches the ICONINFO layout: a BOOL, the hotspot, then the mask and colour bitmap handles.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)] public struct IconInfo { public int Icon; public uint X,Y; public IntPtr Mask,Color; }
 [DllImport("user32.dll",EntryPoint="SystemParametersInfoW",SetLastError=true)] public static extern bool SystemParametersInfo(uint action,uint param,IntPtr value,uint flags);
 [DllImport("user32.dll",CharSet=CharSet.Unicode,SetLastError=true)] public static extern IntPtr LoadImage(IntPtr instance,string path,uint kind,int width,int height,uint flags);
 [DllImport("user32.dll",SetLastError=true)] public static extern bool SetSystemCursor(IntPtr handle,uint id);
 [DllImport("user32.dll")] public static extern bool DestroyCursor(IntPtr handle);
 [DllImport("user32.dll",SetLastError=true)] public static extern bool DrawIconEx(IntPtr dc,int x,int y,IntPtr icon,int width,int height,uint step,IntPtr brush,uint flags);
 [DllImport("user32.dll",SetLastError=true)] public static extern bool GetIconInfo(IntPtr cursor,out IconInfo info);
 [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr handle);

 /// <summary>
 /// Kind 2 asks LoadImage for a cursor, read from the file at the requested square size.
 /// </summary>
 public static IntPtr Load(string path,int size){ IntPtr h=LoadImage(IntPtr.Zero,path,2,size,size,LR_LOADFROMFILE);
  if(h==IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(),"Cannot load cursor: "+Path.GetFileName(path)); return h; }
 /// <summary>
 /// The error code is read before DestroyCursor so the cleanup cannot overwrite it. On success the
 /// handle is kept, since SetSystemCursor takes ownership of it.
 /// </summary>
 public static void Apply(string path,uint id,int size){ IntPtr h=Load(path,size); if(!SetSystemCursor(h,id)){ int e=Marshal.GetLastWin32Error(); DestroyCursor(h); throw new Win32Exception(e);} }
 /// <summary>
 /// Returns 32 if the query fails.
 /// </summary>
 public static int BaseSize(){ IntPtr p=Marshal.AllocHGlobal(4); try{ Marshal.WriteInt32(p,32); return SystemParametersInfo(SPI_GETCURSORSIZE,0,p,0)?Marshal.ReadInt32(p):32;} finally{Marshal.FreeHGlobal(p);} }
 /// <summary>
 /// The new size goes directly in the pointer argument, not through a buffer.
 /// </summary>
 public static void SetSize(int size){ if(!SystemParametersInfo(SPI_SETCURSORSIZE,0,new IntPtr(size),0)) throw new Win32Exception(Marshal.GetLastWin32Error(),"Cannot change cursor size."); }
 public static void Reload(){ if(!SystemParametersInfo(SPI_SETCURSORS,0,IntPtr.Zero,0)) throw new Win32Exception(Marshal.GetLastWin32Error(),"Cannot reload Windows cursors."); }
 /// <summary>
 /// Loads the cursor at 64 pixels. It frees the bitmaps GetIconInfo creates and destroys the
 /// cursor, even on failure.
 /// </summary>
 public static Point Hotspot(string path){ IntPtr h=Load(path,64); try{ IconInfo info; if(!GetIconInfo(h,out info)) throw new Win32Exception(); try{return new Point((int)info.X,(int)info.Y);} finally { if(info.Mask!=IntPtr.Zero)DeleteObject(info.Mask); if(info.Color!=IntPtr.Zero)DeleteObject(info.Color);} } finally{DestroyCursor(h);} }
 /// <summary>
 /// Flag 3 draws both mask and image over the background. The bitmap is disposed if drawing fails,
 /// and the caller owns it on success.
 /// </summary>
 public static Bitmap Preview(string path,int size,Color bg){ var bmp=new Bitmap(size,size,PixelFormat.Format32bppArgb); IntPtr h=Load(path,size); try{ using(var g=Graphics.FromImage(bmp)){ g.Clear(bg); IntPtr dc=g.GetHdc(); try{ if(!DrawIconEx(dc,0,0,h,size,size,0,IntPtr.Zero,3)) throw new Win32Exception(); } finally{g.ReleaseHdc(dc);} } return bmp; } catch { bmp.Dispose(); throw; } finally { DestroyCursor(h); } }
}
}
