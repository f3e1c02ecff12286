// Stand-in for Microsoft.Web.WebView2.Core, whose runtime is a browser engine that cannot run on
// Linux. It holds only what the installer window calls, under the real package's names, and
// renders no page: navigating completes at once, each message posted to the page is written as a
// line to standard output, and each line read from standard input arrives as a message from the
// page, on the UI thread.
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

[assembly: AssemblyVersion("1.0.2903.40")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core {
  public class CoreWebView2EnvironmentOptions {}
  public class CoreWebView2Environment {
    internal CoreWebView2Environment() {}
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) { return Task.FromResult(new CoreWebView2Environment()); }
  }
  public class CoreWebView2NavigationCompletedEventArgs : EventArgs { internal CoreWebView2NavigationCompletedEventArgs() {} }
  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
    public string WebMessageAsJson { get; private set; }
  }
  public class CoreWebView2 {
    // Messages cross standard input and output as UTF-8 JSON lines, whatever the locale.
    static readonly TextWriter output = TextWriter.Synchronized(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
    readonly SynchronizationContext ui = SynchronizationContext.Current;
    Thread input;
    internal CoreWebView2() {}
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public void NavigateToString(string htmlContent) {
      ui.Post(delegate { if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs()); }, null);
      if (input != null) return;
      input = new Thread(delegate () {
        string line; TextReader reader = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        while ((line = reader.ReadLine()) != null) { string json = line; ui.Post(delegate { if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(json)); }, null); }
      }) { IsBackground = true };
      input.Start();
    }
    public void PostWebMessageAsJson(string webMessageAsJson) { output.WriteLine(webMessageAsJson); }
  }
}
