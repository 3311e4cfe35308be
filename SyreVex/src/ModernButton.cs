using System.Drawing;
using System.Windows.Forms;

namespace SyreVex {
 // A flat button; Primary marks the main action of a window with the accent colour.
 public class ModernButton:Button {
  bool primary;
  public ModernButton(){FlatStyle=FlatStyle.Flat;Height=42;Cursor=Cursors.Hand;Margin=new Padding(0,0,10,0);Primary=false;}
  public bool Primary{get{return primary;}set{primary=value;BackColor=value?Theme.Green:Color.White;ForeColor=value?Color.White:Theme.Ink;FlatAppearance.BorderColor=value?Theme.Green:Color.FromArgb(205,215,224);}}
 }
}
