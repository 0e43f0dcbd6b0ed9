/*
 * Hosts a WebView2 browser in a window and keeps top-level navigation on one https host, while
 * other https links open in the system's default handler. Startup runs in the Shown handler: it
 * prepares a profile folder, creates the environment, restricts browser settings and wires the
 * permission, navigation, new-window and download handlers before navigating. If the runtime is
 * absent, or a self-test argument forces it, DownloadFull replaces the browser with a panel that
 * downloads an installer, checks its length and SHA-256, then enables a button that runs it. In
 * self-test mode each path writes its outcome under the given output folder and closes the window.
 * The fields test, missing and exiting link the closing prompt, startup and this fallback.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
class Client : Form {
    const string Home = "https://inventory-portal.example/";
    WebView2 web = new WebView2();
    /// <summary>
    /// exiting is set only after the installer is launched, so the exit prompt is skipped then;
    /// test also skips it so automated runs close without a dialog.
    /// </summary>
    bool test, missing, exiting;
    string output; WebClient downloader;
    [STAThread] static void Main(string[] args) {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Client(args));
    }
    Client(string[] args) {
        // Self-test needs exactly two arguments, e.g. "--self-test C:\out"; the missing variant
        // also sets test, so it writes results and closes but goes straight to the download.
        missing=args.Length==2 && args[0]=="--self-test-missing";
        test=args.Length==2 && (args[0]=="--self-test" || missing);
        output=test ? Path.GetFullPath(args[1]) : null;
        Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath); Text="玩具仓 · 库存管理"; Width=1360; Height=900; MinimumSize=new Size(380,340); StartPosition=FormStartPosition.CenterScreen;
        // The View menu stays disabled until the browser is ready, because its handlers call
        // Reload and ZoomFactor on web.
        var menu=new MenuStrip(); var view=new ToolStripMenuItem("视图"); view.Enabled=false;
        view.DropDownItems.Add("刷新",null,(s,e)=>{ if(MessageBox.Show(this,"刷新会中断未保存任务，继续吗？","刷新",MessageBoxButtons.OKCancel)==DialogResult.OK) web.Reload(); });
        // Zoom moves in steps of 0.1 and is clamped to 0.5–2; e.g. at 1.95, zooming in gives
        // min(2, 2.05) = 2.
        view.DropDownItems.Add("放大",null,(s,e)=>web.ZoomFactor=Math.Min(2,web.ZoomFactor+.1));
        view.DropDownItems.Add("缩小",null,(s,e)=>web.ZoomFactor=Math.Max(.5,web.ZoomFactor-.1));
        view.DropDownItems.Add("原始大小",null,(s,e)=>web.ZoomFactor=1);
        menu.Items.Add(view);
        Controls.Add(web); web.Dock=DockStyle.Fill; Controls.Add(menu); MainMenuStrip=menu;
        // The close is cancelled only when not testing, not exiting and the user declines the
        // prompt; an accepted close also cancels any running download, which ends
        // DownloadFileTaskAsync with an exception.
        FormClosing += (sender,e)=>{ if(!(test || exiting || MessageBox.Show(this,"确认退出？未保存任务会中断。","退出玩具仓",MessageBoxButtons.OKCancel)==DialogResult.OK)) e.Cancel=true; if(!e.Cancel && downloader!=null) downloader.CancelAsync(); };
        Shown += async (s,e) => {
            if(missing){ await DownloadFull(); return; }
            try {
                // Called only for its exception: without an installed runtime it throws
                // WebView2RuntimeNotFoundException, which leads to the download fallback.
                CoreWebView2Environment.GetAvailableBrowserVersionString(null,null);
                // Self-test keeps its profile under the output folder, apart from the normal
                // per-user profile.
                string profile=test ? Path.Combine(output,"profile") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ToyStockWebView2");
                Directory.CreateDirectory(profile);
                var environment=await CoreWebView2Environment.CreateAsync(null,profile);
                await web.EnsureCoreWebView2Async(environment); view.Enabled=true;
                var core=web.CoreWebView2;
                core.Settings.AreDevToolsEnabled=false;
                core.Settings.IsStatusBarEnabled=false;
                core.Settings.AreHostObjectsAllowed=false;
                core.Settings.IsWebMessageEnabled=false;
                core.PermissionRequested += (sender,arg)=>arg.State=CoreWebView2PermissionState.Deny;
                // Any navigation that is not https to the exact host is cancelled; a blocked https
                // address opens externally, other schemes are dropped, and uri stays null when
                // parsing fails.
                core.NavigationStarting += (sender,arg)=>{ Uri uri; if(!Uri.TryCreate(arg.Uri,UriKind.Absolute,out uri) || uri.Scheme!="https" || uri.Host!="inventory-portal.example"){arg.Cancel=true; if(uri!=null && uri.Scheme=="https") Process.Start(uri.AbsoluteUri);} };
                // New windows are always suppressed; only https targets are passed to the default
                // browser.
                core.NewWindowRequested += (sender,arg)=>{ arg.Handled=true; Uri uri; if(Uri.TryCreate(arg.Uri,UriKind.Absolute,out uri) && uri.Scheme=="https") Process.Start(uri.AbsoluteUri);};
                // Dismissing the dialog cancels the download; otherwise the chosen path replaces
                // the default and Handled hides the built-in download UI.
                core.DownloadStarting += (sender,arg)=>{ using(SaveFileDialog dialog=new SaveFileDialog()){ dialog.FileName=Path.GetFileName(arg.ResultFilePath); dialog.Title="保存文件"; if(dialog.ShowDialog(this)!=DialogResult.OK) arg.Cancel=true; else {arg.ResultFilePath=dialog.FileName; arg.Handled=true;}}};
                core.NavigationCompleted += async (sender,arg) => {
                    // A navigation cancelled by NavigationStarting also completes, unsuccessfully;
                    // it is skipped so it neither shows the network dialog nor ends a self-test.
                    if(arg.WebErrorStatus==CoreWebView2WebErrorStatus.OperationCanceled) return;
                    // In self-test, each completed navigation waits 1.5 s, writes the title and
                    // whether #authForm exists to result.json, saves a PNG preview, then closes.
                    if(test) await Task.Delay(1500);
                    if(test){ Directory.CreateDirectory(output); string result=await core.ExecuteScriptAsync("JSON.stringify({title:document.title,login:!!document.querySelector('#authForm')})"); File.WriteAllText(Path.Combine(output,"result.json"),result); using(var image=File.Create(Path.Combine(output,"preview.png"))) await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image); Close(); }
                    else if(!arg.IsSuccess) MessageBox.Show(this,"连接失败，请检查网络，再点击视图中的刷新。","网络提示");
                };
                core.Navigate(Home);
            } catch(WebView2RuntimeNotFoundException) { missing=true; }
            catch(Exception ex) {
                if(test) { Directory.CreateDirectory(output); File.WriteAllText(Path.Combine(output,"error.txt"),ex.ToString()); }
                else MessageBox.Show(this,ex.Message,"启动失败");
                // Setting test makes the FormClosing handler skip its prompt so the failed window
                // closes directly.
                test=true;
                Close();
            }
            // Placed after the try so the fallback also starts when the runtime exception was
            // caught; IsDisposed skips it once Close has disposed the form.
            if(missing && !IsDisposed) await DownloadFull();
        };
    }
    async Task DownloadFull() {
        web.Visible=false; Text="玩具仓 · 下载兼容完整版";
        var panel=new FlowLayoutPanel{Dock=DockStyle.Fill, FlowDirection=FlowDirection.TopDown, Padding=new Padding(30), WrapContents=false};
        var label=new Label{Text="未检测到 WebView2，正在自动下载兼容完整版（约166MB）…",AutoSize=true,MaximumSize=new Size(650,0)};
        var progress=new ProgressBar{Width=600,Height=24};
        var button=new Button{Text="正在下载",Enabled=false,AutoSize=true};
        panel.Controls.Add(label);panel.Controls.Add(progress);panel.Controls.Add(button);Controls.Add(panel);panel.BringToFront();
        // Each attempt uses a fresh GUID-named temp folder, so a retry never reuses an earlier
        // partial file.
        string directory=Path.Combine(Path.GetTempPath(),"ToyStock",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);
        string file=Path.Combine(directory,"玩具仓安装程序.exe");
        button.Click += async (sender,e) => {
            // Tag is set only after verification, so it separates the install click from the retry
            // click.
            if(button.Tag!=null){
                try{Process.Start(file);exiting=true;Close();}catch(Exception ex){MessageBox.Show(this,ex.Message,"无法打开安装程序");}
                return;
            }
            // Retry disposes the old panel and calls DownloadFull again, which builds a new panel
            // and folder.
            panel.Dispose(); await DownloadFull();
        };
        try {
            // Forces TLS 1.2 for this process before the download starts.
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
            using(downloader=new WebClient()){
                // The percentage is clamped to 0–100 and bytes shown in whole MB, e.g. 52,428,800
                // bytes shows 50.
                downloader.DownloadProgressChanged += (sender,e)=>{ if(!IsDisposed){progress.Value=Math.Max(0,Math.Min(100,e.ProgressPercentage));label.Text="正在下载兼容完整版："+progress.Value+"%（"+(e.BytesReceived/1048576)+"MB）";}};
                await downloader.DownloadFileTaskAsync(new Uri("https://inventory-portal.example/downloads/windows-setup-1.0.2.exe"),file);
            }
            if(IsDisposed)return;
            label.Text="下载完成，正在校验文件…";
            string hash=await Task.Run(()=>{using(var stream=File.OpenRead(file))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();});
            // Both the exact length and the SHA-256 must match; a mismatch throws into the catch,
            // which deletes the file.
            if(new FileInfo(file).Length!=174540288 || hash!="2639bdf40dba3b1feb13256762d6d54fe68f22230003dfd37fd557050ce0e2c1") throw new InvalidDataException("文件校验失败，请重新下载。");
            if(IsDisposed)return;
            progress.Value=100; label.Text="完整版已下载并校验完成，点击下方按钮安装。";
            button.Text="安装完整版"; button.Tag=file; button.Enabled=true;
            // Self-test records the path and hash but never runs the installer.
            if(test){Directory.CreateDirectory(output);File.WriteAllText(Path.Combine(output,"fallback-result.txt"),"downloaded="+file+"\nsha256="+hash+"\ninstallerExecuted=false");Close();}
        } catch(Exception ex) {
            // Deletion errors are ignored so the retry message still appears.
            try{ if(File.Exists(file)) File.Delete(file); }catch{}
            if(IsDisposed)return;
            label.Text="下载未完成："+ex.Message+" 请检查网络后重试。"; button.Text="重新下载"; button.Enabled=true;
            if(test){Directory.CreateDirectory(output);File.WriteAllText(Path.Combine(output,"error.txt"),ex.ToString());Close();}
        } finally { downloader=null; }
    }
}
