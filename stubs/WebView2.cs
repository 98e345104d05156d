// Stand-in for the WebView2 control, in which CoreWebView2.cs shows pages.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : FlowLayoutPanel
{
    public WebView2()
    {
        ForeColor = Color.White;
    }

    public CoreWebView2 CoreWebView2 { get; internal set; }
    public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

    /// <summary>
    /// Completes at once here, whereas WebView2 starts its browser process asynchronously.
    /// </summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        CoreWebView2 = new CoreWebView2 { View = this, CookieManager = environment.Cookies };
        return Task.FromResult(0);
    }
}
