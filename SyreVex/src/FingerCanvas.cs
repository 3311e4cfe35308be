using System;
using System.Drawing;
using System.Windows.Forms;

namespace SyreVex {
 // Shows the reader's last image; with no image yet, Animate pulses a ring that asks for a finger.
 public class FingerCanvas:PictureBox {
  int phase;
  public FingerCanvas(){SizeMode=PictureBoxSizeMode.Zoom;BackColor=Color.FromArgb(30,60,94);}
  public void Animate(){if(Image!=null)return;phase=(phase+1)%20;Invalidate();}
  protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);if(Image!=null)return;int r=Math.Min(Width,Height)/4+(phase<10?phase:20-phase)*2;using(Pen p=new Pen(Color.FromArgb(183,221,216),3))e.Graphics.DrawEllipse(p,Width/2-r,Height/2-r,2*r,2*r);}
 }
}
