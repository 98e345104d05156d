using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

static class StudioWindow
{
    internal static void FitOnFirstShow(Form form)
    {
        var area = Screen.FromControl(form).WorkingArea;
        using (var graphics = form.CreateGraphics())
        {
            // Scales the 1320x850 size by DPI over 96. At 144 DPI that gives 1980x1275, with each
            // side clamped to the working area and then centered.
            var width = Math.Min(area.Width, (int)Math.Round(1320f * graphics.DpiX / 96f));
            var height = Math.Min(area.Height, (int)Math.Round(850f * graphics.DpiY / 96f));
            form.Bounds = new Rectangle(area.Left + (area.Width - width) / 2, area.Top + (area.Height - height) / 2, width, height);
        }
    }
}

sealed class LocalStudio : Form
{
    const string Origin = "http://127.0.0.1:18781";
    readonly WebView2 view;
    readonly string profile;
    Process server;
    Process bridge;

    LocalStudio()
    {
        view = new WebView2();
        profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalviRel", "Standalone");
        Text = "GalviRel Studio Offline";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Size = new Size(1320, 850);
        StartPosition = FormStartPosition.CenterScreen;
        view.Dock = DockStyle.Fill;
        view.DefaultBackgroundColor = Color.FromArgb(22, 25, 28);
        Controls.Add(view);
        // Load runs before Shown, so the window is sized before Open starts.
        Load += (_, ignored) => StudioWindow.FitOnFirstShow(this);
        Shown += async delegate { await Open(); };
        FormClosed += delegate { if (server != null) server.StandardInput.Close(); if (bridge != null && !bridge.HasExited) bridge.Kill(); };
    }

    static Process Python(string args, bool pipe)
    {
        return Process.Start(new ProcessStartInfo(Path.Combine(Application.StartupPath, "audio", "python.exe"), args)
        {
            WorkingDirectory = Application.StartupPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = pipe,
            RedirectStandardOutput = pipe,
            RedirectStandardError = pipe
        });
    }

    async Task Open()
    {
        try
        {
            Directory.CreateDirectory(profile);
            server = Python("server.py \"" + profile + "\"", true);
            // Reading stderr starts right away, so a full error pipe cannot stall the server while
            // stdout is awaited.
            var serverError = server.StandardError.ReadToEndAsync();
            var ready = server.StandardOutput.ReadLineAsync();
            bridge = Python("audio/ng-audio-bridge.py", false);
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(profile, "Browser"));
            await view.EnsureCoreWebView2Async(environment);
            // The 45-second timer starts only after WebView2 setup, so startup can take longer
            // overall.
            var completed = await Task.WhenAny(ready, Task.Delay(45000));
            if (completed != ready) throw new TimeoutException("Local studio startup timed out.");
            var session = await ready;
            if (session == null || !Regex.IsMatch(session, "^[a-z0-9]{32}$"))
            {
                // The log is written only once the server has exited, because stderr of a live
                // process does not reach its end.
                if (server.HasExited) File.WriteAllText(Path.Combine(profile, "startup.log"), await serverError);
                throw new IOException("Local studio did not start. Check the startup log in " + profile);
            }
            var core = view.CoreWebView2;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            core.NavigationStarting += (_, e) => {
                Uri uri;
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) || uri.GetLeftPart(UriPartial.Authority) != Origin) e.Cancel = true;
            };
            core.NewWindowRequested += (_, e) => {
                e.Handled = true;
                Uri uri;
                // Every new-window request is suppressed. Only user-initiated https links are
                // passed to the shell.
                if (e.IsUserInitiated && Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) && uri.Scheme == "https") Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            };
            var cookie = core.CookieManager.CreateCookie("ng_studio_session", session, "127.0.0.1", "/");
            cookie.IsHttpOnly = true;
            cookie.IsSecure = false;
            core.CookieManager.AddOrUpdateCookie(cookie);
            core.Navigate(Origin + "/studio/#sampler");
        }
        catch (Exception error)
        {
            // If the form was already disposed during startup, the error is dropped.
            if (!IsDisposed)
            {
                MessageBox.Show(this, error.Message, Text);
                Close();
            }
        }
    }

    [STAThread]
    static void Main()
    {
        bool first;
        // The Local\ prefix scopes the mutex to the current session. A second launch there exits
        // silently.
        using (var mutex = new Mutex(true, @"Local\GalviRel.Standalone", out first))
        {
            if (!first) return;
            Application.EnableVisualStyles();
            Application.Run(new LocalStudio());
        }
    }
}
