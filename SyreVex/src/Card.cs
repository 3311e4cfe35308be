using System.Drawing;
using System.Windows.Forms;

namespace SyreVex {
 // A panel filled with Surface and framed by a painted BorderColor line; callers Invalidate after changing the border.
 public class Card:Panel {
  public Color BorderColor=Color.FromArgb(214,224,231);
  public Card(){BackColor=Color.White;DoubleBuffered=true;ResizeRedraw=true;}
  public Color Surface{get{return BackColor;}set{BackColor=value;}}
  protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);using(Pen p=new Pen(BorderColor,3))e.Graphics.DrawRectangle(p,1,1,Width-3,Height-3);}
 }
}
