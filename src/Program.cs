/*
 * Entry point of an installer host that parses command-line flags, prepares a per-build cache
 * folder under local app data, and then either installs or uninstalls silently or opens a window.
 * Embedded resources supply the build id, package metadata, payload archive and the WebView2
 * assemblies and native loader. An uninstall first relaunches itself from a copy in the cache.
 * Progress and errors can go to a JSON-lines log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DranoTra {
 /// <summary>
 /// Every lookup throws InvalidDataException when the embedded resource is missing, so Text and
 /// Copy never see a null stream.
 /// </summary>
 internal static class Resources { public static Stream Open(string name){Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name);if(s==null)throw new InvalidDataException("缺少安装资源："+name);return s;} public static string Text(string name){using(Stream s=Open(name))using(var r=new StreamReader(s,Encoding.UTF8)) return r.ReadToEnd();} public static void Copy(string name,string destination){using(Stream s=Open(name))using(var f=File.Create(destination)) s.CopyTo(f);}}
 internal class Arguments {
  public bool Uninstall,TestMode,Silent,Preview,TestRun,NoDesktop,CloseRunning; public string Target,Log;
  /// <summary>
  /// Flags may repeat harmlessly; --target and --log consume the next argument, so a later one
  /// overwrites an earlier one, and any unknown token aborts parsing.
  /// </summary>
  public static Arguments Parse(string[] args){var a=new Arguments();for(int i=0;i<args.Length;i++){
    switch(args[i]){case "--uninstall":a.Uninstall=true;break;case "--test-mode":a.TestMode=true;break;case "--silent":a.Silent=true;break;case "--preview":a.Preview=true;break;case "--test-run":a.TestRun=true;break;case "--no-desktop":a.NoDesktop=true;break;case "--close-running":a.CloseRunning=true;break;case "--target":if(++i>=args.Length)throw new ArgumentException("缺少安装目录。");a.Target=args[i];break;case "--log":if(++i>=args.Length)throw new ArgumentException("缺少日志路径。");a.Log=args[i];break;default:throw new ArgumentException("未知启动参数。");}}
   // These checks run after the loop, so flag order does not matter: --test-run alone fails, while
   // --test-mode requires a --target.
   if(a.TestMode&&String.IsNullOrEmpty(a.Target))throw new ArgumentException("测试模式必须指定隔离目录。"); if(a.TestRun&&!a.TestMode)throw new ArgumentException("自动验收必须在隔离测试模式下运行。");return a;}
 }
 internal static class Program {
  public static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=4*1024*1024}; public static Arguments Options; public static string Cache;
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode)] private static extern bool SetDllDirectory(string path);
  [STAThread] private static int Main(string[] args){
    try{
      Options=Arguments.Parse(args);
      // The folder is keyed by the trimmed build-id resource, so each build gets its own cache.
      Cache=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"OBVORAInstaller","host-"+Resources.Text("build-id").Trim());
      Directory.CreateDirectory(Cache);
      // Only the two WebView2 assemblies are served, from in-memory copies of embedded resources;
      // any other name returns null.
      AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender,ResolveEventArgs eventArgs){var name=new AssemblyName(eventArgs.Name).Name;if(name!="Microsoft.Web.WebView2.Core"&&name!="Microsoft.Web.WebView2.WinForms")return null;using(Stream s=Resources.Open(name+".dll"))using(var buffer=new MemoryStream()){s.CopyTo(buffer);return Assembly.Load(buffer.ToArray());}};
      if(Options.Uninstall&&!Options.Preview){
        // Without --target, the folder holding the running executable is taken as the install
        // root.
        string current=Assembly.GetExecutingAssembly().Location; string root=Options.Target??Path.GetDirectoryName(current); Options.Target=InstallEngine.Canonical(root);
        // When not already running from the cache, the executable copies itself there under a
        // random name and relaunches with target, test-mode, silent and log forwarded, then exits
        // 0 so that copy performs the uninstall.
        if(!current.StartsWith(Cache+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)){string copy=Path.Combine(Cache,"OBVORA-Uninstall-"+Guid.NewGuid().ToString("N")+".exe");File.Copy(current,copy);string launchArgs="--uninstall --target \""+Options.Target+"\""+(Options.TestMode?" --test-mode":"")+(Options.Silent?" --silent":"")+(String.IsNullOrEmpty(Options.Log)?"":" --log \""+Options.Log+"\"");Process.Start(new ProcessStartInfo(copy,launchArgs){UseShellExecute=false,WindowStyle=ProcessWindowStyle.Hidden});return 0;}
       }
      if(Options.Silent)return RunSilent();
      // The native loader is extracted once per cache folder, and SetDllDirectory adds the cache
      // to the DLL search path before the window loads WebView2.
      string loader=Path.Combine(Cache,"WebView2Loader.dll"); if(!File.Exists(loader))Resources.Copy("WebView2Loader.dll",loader);SetDllDirectory(Cache);return RunWindow();
    }catch(Exception ex){WriteLog(new{type="error",message=ex.Message});if(Options==null||!Options.Silent)MessageBox.Show(ex.Message,"OBVORA 去水印安装",MessageBoxButtons.OK,MessageBoxIcon.Warning);return 1;}
  }
  /// <summary>
  /// The engine gets opener delegates rather than open streams, so it opens the payload and this
  /// executable itself.
  /// </summary>
  public static InstallEngine Engine(Action<ProgressInfo> report){var package=Json.Deserialize<PackageInfo>(Resources.Text("package.json"));return new InstallEngine(package,()=>Resources.Open("payload.zip"),()=>File.OpenRead(Assembly.GetExecutingAssembly().Location),report);}
  private static int RunSilent(){try{InstallEngine engine=Engine(info=>WriteLog(info));Options.Target=Options.Target??DefaultTarget();if(Options.Uninstall)engine.Uninstall(Options.Target,Options.TestMode);else engine.Install(new InstallOptions{Target=Options.Target,TestMode=Options.TestMode,DesktopShortcut=!Options.NoDesktop,CloseRunning=Options.CloseRunning},System.Threading.CancellationToken.None);WriteLog(new{type="success",target=Options.Target});return 0;}catch(Exception ex){WriteLog(new{type="error",message=ex.Message});return 1;}}
  public static string DefaultTarget(){return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),InstallEngine.InstallFolderName);}
  /// <summary>
  /// Without --log, nothing is written; otherwise each call appends one JSON object per line in
  /// UTF-8 without a BOM.
  /// </summary>
  public static void WriteLog(object info){if(Options==null||String.IsNullOrEmpty(Options.Log))return;File.AppendAllText(Options.Log,Json.Serialize(info)+Environment.NewLine,new UTF8Encoding(false));}
  /// <summary>
  /// NoInlining keeps window and WebView2 types out of Main's compilation, so they are resolved
  /// only after the AssemblyResolve handler is registered.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]private static int RunWindow(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);using(var window=new InstallerWindow())Application.Run(window);return 0;}
 }
}
