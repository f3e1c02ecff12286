using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DranoTra {
  public class PackageFile { public string Path; public long Size; public string Sha256;}
  public class PackageInfo { public string Version; public long Size; public List<PackageFile> Files;}
  public class InstallRecord { public string ProductId; public string Root; public string Version; public bool TestMode; public bool MachineWide; public List<PackageFile> Files; public List<string> Shortcuts;}
  /// <summary>
  /// Shortcut creation defaults to on, while closing running instances defaults to off.
  /// </summary>
  public class InstallOptions { public string Target; public bool TestMode; public bool DesktopShortcut = true; public bool CloseRunning; public string PreviousTarget;}
  /// <summary>
  /// Raised when the tool is still running during an update; the message tells the user to export
  /// any results they want to keep before closing it, so closing is never forced silently.
  /// </summary>
  public sealed class RunningAppException : InvalidOperationException { public RunningAppException() : base("OBVORA 去水印正在运行，请先导出需要保留的结果，再关闭并更新。") {}}
  /// <summary>
  /// Type defaults to "progress", and cancelling is allowed unless a step clears CanCancel.
  /// </summary>
  public class ProgressInfo { public string Type = "progress"; public int Percent; public string Phase; public string Detail; public bool CanCancel = true;}
  /// <summary>
  /// The installer's window: a WebView2 page that sends its actions as JSON messages and is sent
  /// the engine's progress and the result. A job runs on a worker thread, and closing the window is
  /// refused while it runs, so no install is left half done.
  /// </summary>
  public class InstallerWindow : Form {
    readonly WebView2 view=new WebView2{Dock=DockStyle.Fill}; readonly JavaScriptSerializer json=Program.Json; InstallEngine engine; string initial; CancellationTokenSource cancel; bool busy;
    public InstallerWindow(){Text="OBVORA 去水印安装";ClientSize=new System.Drawing.Size(640,460);Controls.Add(view);FormClosing+=(s,e)=>e.Cancel=busy;Load+=async delegate{
      try{engine=Program.Engine(Report);var environment=await CoreWebView2Environment.CreateAsync(null,Path.Combine(Program.Cache,"WebView2"));await view.EnsureCoreWebView2Async(environment);
        view.CoreWebView2.WebMessageReceived+=(s,e)=>Receive(json.Deserialize<Dictionary<string,object>>(e.WebMessageAsJson));view.CoreWebView2.NavigationCompleted+=(s,e)=>Ready();view.CoreWebView2.NavigateToString(Resources.Text("installer.html"));}
      catch(Exception ex){Program.WriteLog(new{type="error",message=ex.Message});MessageBox.Show(ex.Message,"OBVORA 去水印安装",MessageBoxButtons.OK,MessageBoxIcon.Warning);Close();}};}
    void Post(object message){view.CoreWebView2.PostWebMessageAsJson(json.Serialize(message));}
    void Report(ProgressInfo info){Program.WriteLog(info);BeginInvoke((Action)(()=>Post(info)));}
    // In uninstall mode Main has made the target canonical; an install goes to the given folder,
    // else to where the product is registered, else to the default folder.
    void Ready(){var o=Program.Options;initial=o.Uninstall?o.Target:(o.Target??InstallEngine.ExistingLocation()??Program.DefaultTarget());
      Post(new{type="init",mode=o.Uninstall?"uninstall":"install",target=initial,version=engine.Package.Version,size=engine.Package.Size,desktop=!o.NoDesktop,closeRunning=o.CloseRunning,preview=o.Preview,testMode=o.TestMode});
      if(o.TestRun)Start(initial,!o.NoDesktop,o.CloseRunning);}
    void Receive(Dictionary<string,object> m){object action;m.TryGetValue("action",out action);switch(action as string){
      case "browse":using(var dialog=new FolderBrowserDialog()){if(dialog.ShowDialog(this)!=DialogResult.OK)return;try{Post(new{type="target",target=InstallEngine.InstallDestination(dialog.SelectedPath)});}catch(Exception ex){Post(new{type="error",message=ex.Message});}}break;
      case "start":Start(m["target"] as string,Equals(m["desktop"],true),Equals(m["closeRunning"],true));break;
      case "cancel":if(cancel!=null)cancel.Cancel();break;
      case "close":Close();break;}}
    // PreviousTarget is the folder the window started with, so in test mode installing elsewhere
    // moves the isolated install; a machine-wide install finds its old folder in the registry.
    void Start(string target,bool desktop,bool closeRunning){if(busy)return;var o=Program.Options;
      if(o.Preview){Post(new{type="error",message="预览模式不会更改任何文件或设置。"});return;}
      busy=true;cancel=new CancellationTokenSource();var token=cancel.Token;ThreadPool.QueueUserWorkItem(delegate{object end;
        try{if(o.Uninstall)engine.Uninstall(target,o.TestMode);else engine.Install(new InstallOptions{Target=target,TestMode=o.TestMode,DesktopShortcut=desktop,CloseRunning=closeRunning,PreviousTarget=initial},token);end=new{type="success",target=target};}
        catch(OperationCanceledException){end=new{type="error",message="安装已取消，文件夹已恢复到安装前的状态。"};}catch(Exception ex){end=new{type="error",message=ex.Message};}
        Program.WriteLog(end);BeginInvoke((Action)(()=>{busy=false;Post(end);if(o.TestRun)Close();}));});}
  }
}
