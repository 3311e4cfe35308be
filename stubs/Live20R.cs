/*
 * Stand-in for the ZKTeco Live20R fingerprint reader and its SDK, which are a device and are not rebuilt here.
 * The "reader" is a folder named by the environment setting SYREVEX_READER_DIR: each image file dropped there
 * is one read (taken in name order once it is half a second old, so that a copy in progress is not read, then
 * removed). The template is the image reduced to 32x32 grey levels; two templates score 0-100 by the correlation of those levels, and merging averages the reads.
 */
using System;
using System.Drawing;
using System.IO;

namespace SyreVex {
 public sealed class Live20R {
  const int Side=32;
  string folder;
  public void Open(){string f=Environment.GetEnvironmentVariable("SYREVEX_READER_DIR");if(string.IsNullOrEmpty(f)||!Directory.Exists(f))throw new IOException("ไม่พบเครื่องสแกน Live20R (ตั้ง SYREVEX_READER_DIR เป็นโฟลเดอร์ภาพนิ้ว)");folder=f;}
  public void Close(){folder=null;}
  // Returns null while no finger is on the reader.
  public Bitmap Capture(out byte[] template){
   template=null;if(folder==null)throw new InvalidOperationException("Live20R is not open");
   string[] files=Array.FindAll(Directory.GetFiles(folder),p=>DateTime.UtcNow-File.GetLastWriteTimeUtc(p)>TimeSpan.FromMilliseconds(500));if(files.Length==0)return null;Array.Sort(files,StringComparer.Ordinal);
   byte[] raw=File.ReadAllBytes(files[0]);File.Delete(files[0]);
   Bitmap image;using(MemoryStream m=new MemoryStream(raw))using(Image i=Image.FromStream(m))image=new Bitmap(i);
   template=new byte[Side*Side];using(Bitmap small=new Bitmap(image,Side,Side))for(int y=0;y<Side;y++)for(int x=0;x<Side;x++){Color c=small.GetPixel(x,y);template[y*Side+x]=(byte)((c.R*30+c.G*59+c.B*11)/100);}
   return image;
  }
  public static byte[] Merge(byte[] a,byte[] b,byte[] c){byte[] r=new byte[a.Length];for(int i=0;i<r.Length;i++)r[i]=(byte)((a[i]+b[i]+c[i]+1)/3);return r;}
  public static int Match(byte[] a,byte[] b){
   if(a.Length!=b.Length)return 0;double ma=0,mb=0;for(int i=0;i<a.Length;i++){ma+=a[i];mb+=b[i];}ma/=a.Length;mb/=b.Length;
   double ab=0,aa=0,bb=0;for(int i=0;i<a.Length;i++){double x=a[i]-ma,y=b[i]-mb;ab+=x*y;aa+=x*x;bb+=y*y;}
   return aa==0||bb==0?0:(int)Math.Round(Math.Max(0,ab/Math.Sqrt(aa*bb))*100);
  }
 }
}
