using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WebScriptSerializer = System.Web.Script.Serialization.JavaScriptSerializer;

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
}
