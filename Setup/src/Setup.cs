/*
 * Installs the client for the current user from a zip embedded in the installer. It runs either
 * through a small Windows Forms dialog or, with --self-test and a folder, silently into that
 * folder. Both paths call Install, which checks the zip's SHA-256 against Hash, extracts it into a
 * fresh staging folder, lets Brand patch the client's icon, then moves the result into root\app.
 * The previous app folder is kept as a backup until that move succeeds. Progress flows from
 * Install through the report callback, and the dialog's busy flag blocks closing while an install
 * runs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class Setup:Form {
 /// <summary>
 /// Lowercase hex SHA-256 of payload.zip; Install compares the computed digest to it as an exact
 /// string, so the case matters.
 /// </summary>
 const string Hash="eb871f866cf592f4ebbc5e40972def86141b47c8186dc3b4d81bdb713e8ef256";
 /// <summary>
 /// root is the per-user install base; Install puts the app, the usage note and its temporary
 /// staging and backup folders under it.
 /// </summary>
 ProgressBar bar=new ProgressBar();Label status=new Label();Button install=new Button();bool busy;string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ToyStock");
 /// <summary>
 /// Returns 0 on success; the self-test returns 1 and writes the exception to stderr when any
 /// Install step throws.
 /// </summary>
 [STAThread]static int Main(string[] args){
  if(args.Length==2&&args[0]=="--self-test"){
   // Self-test passes false so the shortcut lands inside the test folder and the desktop and Start
   // menu stay untouched; the result file is written only if Install returns without throwing.
   try{string d=Path.GetFullPath(args[1]);Install(d,n=>{},false);File.WriteAllText(Path.Combine(d,"test-result.txt"),"PASS: package hash, extraction, application executable and shortcut\r\n"+Path.Combine(d,"app","玩具仓.exe"));return 0;}catch(Exception e){Console.Error.WriteLine(e);return 1;}
  }Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new Setup());return 0;
 }
 Setup(){
  Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);Text="玩具仓轻量版安装程序";ClientSize=new Size(520,280);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;Font=new Font("Microsoft YaHei UI",10);BackColor=Color.White;
  Label title=new Label{Text="安装玩具仓桌面客户端",Location=new Point(28,25),Size=new Size(460,40),Font=new Font(Font.FontFamily,18,FontStyle.Bold),ForeColor=Color.FromArgb(55,94,232)};
  Label note=new Label{Text="Windows 10/11 64位 · 共用现有账号与库存\r\n自动安装到当前用户，并创建桌面快捷方式。",Location=new Point(30,82),Size=new Size(460,55)};
  status.Text="点击“安装”开始，无需手动解压。";status.Location=new Point(30,148);status.Size=new Size(460,28);
  bar.Location=new Point(30,183);bar.Size=new Size(460,15);install.Text="安装";install.Location=new Point(365,220);install.Size=new Size(125,38);install.BackColor=Color.FromArgb(55,94,232);install.ForeColor=Color.White;install.FlatStyle=FlatStyle.Flat;
  Controls.AddRange(new Control[]{title,note,status,bar,install});install.Click+=async(s,e)=>{
   // After a successful install the button text changes, and this same handler then launches the
   // installed client instead of reinstalling.
   if(install.Text=="打开玩具仓"){Process.Start(Path.Combine(root,"app","玩具仓.exe"));Close();return;}
   busy=true;install.Enabled=false;
   // A client running from this install location holds its files open, so setup stops with a
   // message; processes whose MainModule cannot be read throw Win32Exception and are skipped.
   try{foreach(Process p in Process.GetProcessesByName("玩具仓")){try{if(p.MainModule.FileName.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("请先退出正在运行的玩具仓客户端，再重新安装。");}catch(System.ComponentModel.Win32Exception){}}
    // Install runs on a worker thread, so each report is posted through BeginInvoke because bar
    // and status belong to the UI thread; values below 15 come from the hash check.
    await Task.Run(()=>Install(root,n=>BeginInvoke(new Action(()=>{bar.Value=n;status.Text=n<15?"正在校验安装文件…":"正在安装… "+n+"%";})),true));
    status.Text="安装完成，已创建桌面快捷方式。";bar.Value=100;install.Text="打开玩具仓";
   }catch(Exception ex){MessageBox.Show(this,ex.Message,"安装未完成",MessageBoxButtons.OK,MessageBoxIcon.Error);status.Text="安装未完成，请重试。";}
   finally{busy=false;install.Enabled=true;}
  };
  // Refusing to close while busy keeps the installer from exiting in the middle of an install.
  FormClosing+=(s,e)=>{if(busy)e.Cancel=true;};
 }
 static void Install(string root,Action<int> report,bool userShortcut){
  // Each run gets a uniquely named staging folder, so leftovers from an earlier failed run never
  // collide with this one.
  root=Path.GetFullPath(root);Directory.CreateDirectory(root);string staging=Path.Combine(root,".install-"+Guid.NewGuid().ToString("N"));string backup=null;
  report(1);try{using(var package=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")){
   if(package==null)throw new IOException("安装文件缺失，请重新下载安装程序。");
   // Hashing reads the stream to its end, so it is rewound before the ZipArchive reads it;
   // leaveOpen true leaves disposal of package to its using block.
   using(var sha=SHA256.Create()){string actual=BitConverter.ToString(sha.ComputeHash(package)).Replace("-","").ToLowerInvariant();if(actual!=Hash)throw new IOException("安装文件校验失败，请重新下载。");}
   package.Position=0;report(15);Directory.CreateDirectory(staging);long total=0;
   using(var zip=new ZipArchive(package,ZipArchiveMode.Read,true)){
    // total is the sum of uncompressed entry sizes and is the denominator for the percentage.
    foreach(var e in zip.Entries)total+=e.Length;long completed=0,next=0;byte[] buffer=new byte[1024*1024];
    foreach(var entry in zip.Entries){
     string destination=Path.GetFullPath(Path.Combine(staging,entry.FullName));
     // Entries whose names resolve outside staging, for example through .. segments, are rejected
     // before anything is written for them.
     if(!destination.StartsWith(staging+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("无效的安装文件路径。");
     // An empty Name marks a directory entry.
     if(entry.Name.Length==0){Directory.CreateDirectory(destination);continue;}
     Directory.CreateDirectory(Path.GetDirectoryName(destination));
     // CreateNew makes a second entry with the same path throw instead of overwriting the first.
     using(var input=entry.Open())using(var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write)){
      // Bytes map onto 15–95 and a report is sent only after more than 2 MiB since the last one;
      // 50 of 100 MB gives 15+50*80/100=55. Math.Max keeps an all-empty archive from dividing by
      // zero.
      int read;while((read=input.Read(buffer,0,buffer.Length))>0){output.Write(buffer,0,read);completed+=read;if(completed-next>2L*1024*1024){report(15+(int)(completed*80/Math.Max(1,total)));next=completed;}}
     }
    }
   }
  }
  // The package must hold a toy-stock-windows-x64 folder containing the executable; everything
  // else in staging is deleted by the finally block.
  string source=Path.Combine(staging,"toy-stock-windows-x64"),target=Path.Combine(root,"app");
  if(!File.Exists(Path.Combine(source,"玩具仓.exe")))throw new IOException("客户端文件不完整，请重新下载。");
  Brand.Apply(source);
  // The current app folder is moved aside rather than deleted, so a failed move of the new one can
  // restore it.
  if(Directory.Exists(target)){backup=Path.Combine(root,".previous-"+Guid.NewGuid().ToString("N"));Directory.Move(target,backup);}
  try{Directory.Move(source,target);}catch{if(backup!=null)Directory.Move(backup,target);throw;}
  // Self-test puts the shortcut in root instead of the desktop.
  string folder=userShortcut?Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory):root;
  CreateShortcut(Path.Combine(folder,"玩具仓.lnk"),Path.Combine(target,"玩具仓.exe"));
  if(userShortcut){
   string menu=Environment.GetFolderPath(Environment.SpecialFolder.Programs);
   CreateShortcut(Path.Combine(menu,"玩具仓.lnk"),Path.Combine(target,"玩具仓.exe"));
  }
  File.WriteAllText(Path.Combine(root,"使用说明.txt"),"玩具仓桌面客户端 1.1.3\r\n通过桌面快捷方式打开，账号与线上库存共用，需要联网。\r\n卸载：退出玩具仓，删除本文件夹和桌面/开始菜单快捷方式即可。\r\n客户端登录资料在当前Windows用户的应用数据目录保存，不在此安装目录。\r\n");
  // The backup is removed only after the new app, shortcuts and note are in place; a failed delete
  // is ignored.
  if(backup!=null)try{Directory.Delete(backup,true);}catch{}
report(100);
  }finally{if(Directory.Exists(staging))try{Directory.Delete(staging,true);}catch{}}
 }
 static void CreateShortcut(string path,string target){
  // Uses the WScript.Shell COM object through late binding; both COM references are released after
  // Save.
  var shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
  // The ",0" suffix on IconLocation selects the first icon in the target executable.
  dynamic link=((dynamic)shell).CreateShortcut(path);link.TargetPath=target;link.WorkingDirectory=Path.GetDirectoryName(target);link.Description="玩具仓库存管理";link.IconLocation=target+",0";link.Save();Marshal.FinalReleaseComObject(link);Marshal.FinalReleaseComObject(shell);
 }
}
