/*
 * Holds the shared colour palette and two 32x32 window icons built when the type is first used: a
 * green one for scanning and a navy one for administration.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SyreVex {
 public static class Theme {
  public static readonly Color Canvas=Color.FromArgb(243,246,248),Ink=Color.FromArgb(26,38,52),Muted=Color.FromArgb(98,112,128),Green=Color.FromArgb(24,140,104),Navy=Color.FromArgb(20,44,72);
  public static readonly Icon ScanIcon=MakeIcon(Green),AdminIcon=MakeIcon(Navy);
  // A round badge with three fingerprint arcs, drawn once per colour.
  static Icon MakeIcon(Color c){Bitmap b=new Bitmap(32,32);using(Graphics g=Graphics.FromImage(b)){g.SmoothingMode=SmoothingMode.AntiAlias;using(Brush f=new SolidBrush(c))g.FillEllipse(f,1,1,30,30);using(Pen p=new Pen(Color.White,2))for(int r=4;r<=12;r+=4)g.DrawArc(p,16-r,17-r,2*r,2*r,160,220);}return Icon.FromHandle(b.GetHicon());}
 }
}
