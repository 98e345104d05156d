// Stand-in for the WebView2 renderer (Windows only): shows a page's text and its links as buttons.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core;

using Microsoft.Web.WebView2.WinForms;

public class CoreWebView2Environment
{
    internal readonly CoreWebView2CookieManager Cookies = new();

    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
    {
        Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment());
    }
}

public class CoreWebView2Settings
{
    /// <summary>
    /// Both start false and are never read here, whereas in WebView2 both default to true and
    /// govern host objects and web messages.
    /// </summary>
    public bool AreHostObjectsAllowed { get; set; }
    public bool IsWebMessageEnabled { get; set; }
}

public class CoreWebView2Cookie
{
    internal Cookie Cookie;
    public bool IsHttpOnly { get => Cookie.HttpOnly; set => Cookie.HttpOnly = value; }
    public bool IsSecure { get => Cookie.Secure; set => Cookie.Secure = value; }
}

public class CoreWebView2CookieManager : CookieContainer
{
    public CoreWebView2Cookie CreateCookie(string name, string value, string Domain, string Path)
    {
        return new CoreWebView2Cookie { Cookie = new Cookie(name, value, Path, Domain) };
    }

    public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
    {
        Add(cookie.Cookie);
    }
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    public string Uri { get; set; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; set; }
    public bool IsUserInitiated { get; set; }
    public bool Handled { get; set; }
}

public class CoreWebView2
{
    internal WebView2 View;
    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2CookieManager CookieManager { get; internal set; }
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

    /// <summary>
    /// Unlike WebView2, which renders the page in a browser engine, this stub fetches it with
    /// HttpWebRequest, shows its text with all tags and links stripped in one label, and shows as a
    /// button each link written exactly as &lt;a href="..."&gt; or with target="_blank" added. A
    /// failed request shows the exception message instead of an error page.
    /// </summary>
    public async void Navigate(string uri)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel) return;
        var request = WebRequest.CreateHttp(uri);
        request.CookieContainer = CookieManager;
        string page;
        try
        {
            using var response = await request.GetResponseAsync();
            page = await new StreamReader(response.GetResponseStream()).ReadToEndAsync();
        }
        catch (WebException error)
        {
            page = error.Message;
        }
        View.Controls.Clear();
        View.Controls.Add(new Label { Text = Regex.Replace(page, "<a .*?</a>|<[^>]+>", " "), AutoSize = true });
        foreach (Match link in Regex.Matches(page, "<a href=\"(.*?)\"( target=\"_blank\")?>(.*?)</a>"))
        {
            var target = new Uri(new Uri(uri), link.Groups[1].Value).AbsoluteUri;
            var button = new Button { Text = link.Groups[3].Value, AutoSize = true };
            button.Click += delegate { if (link.Groups[2].Success) Open(target); else Navigate(target); };
            View.Controls.Add(button);
        }
    }

    void Open(string uri)
    {
        var request = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri, IsUserInitiated = true };
        NewWindowRequested?.Invoke(this, request);
        if (request.Handled) return;
        var view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = View.DefaultBackgroundColor };
        view.CoreWebView2 = new CoreWebView2 { View = view, CookieManager = CookieManager };
        new Form { Text = uri, Controls = { view } }.Show();
        view.CoreWebView2.Navigate(uri);
    }
}
