/*
 * Turns an image file into a 64x64 cursor bitmap, and packs a bitmap and its hotspot into the
 * bytes of a single-image .cur file. NormalizePng's 64x64 output is within Encode's 256-pixel
 * limit.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace NeonCursor
{
public static class CursorImage
{
 /// <summary>
 /// Rejects files over 8 MB and images over 4096 pixels per side. The picture is scaled to fit and
 /// centred on a transparent canvas. A 128x32 source gets scale 0.5 and is drawn 64x16 at (0,24).
 /// </summary>
 public static Bitmap NormalizePng(string path){ if(new FileInfo(path).Length>8*1024*1024) throw new InvalidDataException("이미지는 8MB 이하로 선택해 주세요.");
  using(var src=Image.FromFile(path)){ if(src.Width>4096||src.Height>4096) throw new InvalidDataException("이미지는 가로·세로 4096픽셀 이하로 선택해 주세요.");
   var bmp=new Bitmap(64,64,PixelFormat.Format32bppArgb); using(var g=Graphics.FromImage(bmp)){ g.Clear(Color.Transparent); g.InterpolationMode=InterpolationMode.HighQualityBicubic; g.CompositingQuality=CompositingQuality.HighQuality; g.PixelOffsetMode=PixelOffsetMode.HighQuality; double scale=Math.Min(64.0/src.Width,64.0/src.Height); int w=Math.Max(1,(int)Math.Round(src.Width*scale)), h=Math.Max(1,(int)Math.Round(src.Height*scale)); g.DrawImage(src,(64-w)/2,(64-h)/2,w,h); } return bmp; } }
 /// <summary>
 /// The AND mask has 1 bit per pixel, and each row is padded to 4 bytes. For W=64, row=8 and
 /// img=40+16384+512=16936.
 /// </summary>
 public static byte[] Encode(Bitmap image,int hx,int hy){ int W=image.Width,H=image.Height; if(W>256||H>256||hx<0||hy<0||hx>=W||hy>=H) throw new ArgumentOutOfRangeException("hotspot"); int row=((W+31)/32)*4; int img=40+W*H*4+row*H;
  // The 6-byte header uses type 2 (cursor) with one entry. A width of 256 is stored as 0. The
  // hotspot goes in the entry's planes/bit-count fields, and the image data starts at offset 22
  // (6+16).
  using(var ms=new MemoryStream()){ using(var w=new BinaryWriter(ms)){ w.Write((ushort)0);w.Write((ushort)2);w.Write((ushort)1);w.Write((byte)(W%256));w.Write((byte)(H%256));w.Write((byte)0);w.Write((byte)0);w.Write((ushort)hx);w.Write((ushort)hy);w.Write(img);w.Write(22);
   // The height is doubled because the image holds the colour rows followed by the mask rows.
   w.Write(40);w.Write(W);w.Write(H*2);w.Write((ushort)1);w.Write((ushort)32);w.Write(0);w.Write(W*H*4+row*H);w.Write(0);w.Write(0);w.Write(0);w.Write(0);
   // Rows are written bottom-up. Fully transparent pixels get zeroed colour so nothing shows
   // through.
   for(int y=H-1;y>=0;y--) for(int x=0;x<W;x++){Color c=image.GetPixel(x,y);w.Write(c.A==0?(byte)0:c.B);w.Write(c.A==0?(byte)0:c.G);w.Write(c.A==0?(byte)0:c.R);w.Write(c.A);}
   // A set mask bit marks a pixel with alpha 0, starting at the most significant bit.
   for(int y=H-1;y>=0;y--){byte[] m=new byte[row];for(int x=0;x<W;x++)if(image.GetPixel(x,y).A==0)m[x/8]|=(byte)(0x80>>(x%8));w.Write(m);} return ms.ToArray(); } } }
}
}
