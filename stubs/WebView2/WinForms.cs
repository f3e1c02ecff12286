// Stand-in for Microsoft.Web.WebView2.WinForms: the WebView2 control stays blank and hands out the
// stand-in CoreWebView2 (see Core.cs), created on the UI thread that awaits it.
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

[assembly: AssemblyVersion("1.0.2903.40")]

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    public CoreWebView2 CoreWebView2 { get; private set; }
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
      if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
      return Task.FromResult(0);
    }
  }
}
