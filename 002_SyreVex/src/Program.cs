using System;
using System.Threading;
using System.Windows.Forms;

namespace SyreVex {
 public static class Program {
  // Set by a second admin start so the running admin window opens its finger manager.
  public static EventWaitHandle ManageRequest;
  [STAThread]
  public static void Main(string[] args){
   bool admin=Array.Exists(args,a=>a.TrimStart('/').Equals("admin",StringComparison.OrdinalIgnoreCase)),tray=Array.Exists(args,a=>a.Equals("/tray",StringComparison.OrdinalIgnoreCase));
   if(admin){bool created;ManageRequest=new EventWaitHandle(false,EventResetMode.AutoReset,"SyreVexAdminManageRequest",out created);if(!created){ManageRequest.Set();return;}}
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new MainForm(admin,tray));
  }
 }
}
