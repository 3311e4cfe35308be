using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SyreVex {
 public static class Program {
  // Set by a second admin start so the running admin window opens its finger manager. The running admin start keeps its
  // process id in admin.pid (a process started after the file was written only reuses the id); a second one leaves manage.request beside it, which the first turns into this signal.
  public static EventWaitHandle ManageRequest;
  [STAThread]
  public static void Main(string[] args){
   bool admin=Array.Exists(args,a=>a.TrimStart('/').Equals("admin",StringComparison.OrdinalIgnoreCase)),tray=Array.Exists(args,a=>a.Equals("/tray",StringComparison.OrdinalIgnoreCase));
   if(admin){string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SyreVex","FingerprintPostgresV3"),pid=Path.Combine(dir,"admin.pid"),request=Path.Combine(dir,"manage.request");Directory.CreateDirectory(dir);
    if(Running(pid)){File.WriteAllText(request,"");return;}
    File.WriteAllText(pid,Process.GetCurrentProcess().Id.ToString());File.Delete(request);ManageRequest=new EventWaitHandle(false,EventResetMode.AutoReset);
    new Thread(()=>{while(true){Thread.Sleep(300);try{if(File.Exists(request)){File.Delete(request);ManageRequest.Set();}}catch(IOException){}}}){IsBackground=true}.Start();}
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new MainForm(admin,tray));
  }
  static bool Running(string pid){try{Process self=Process.GetCurrentProcess(),p=Process.GetProcessById(int.Parse(File.ReadAllText(pid)));return p.Id!=self.Id&&!p.HasExited&&p.StartTime<=File.GetLastWriteTime(pid);}catch{return false;}}
 }
}
