/*
 * Drives the LocalStudio window through the WinForms message loop with xUnit. Most tests open the
 * window with Show in a fresh temporary profile, wait with Page for the stub web view to show a
 * page, act on its link buttons, and then use Close to check that the server and bridge processes
 * end. A timer started in Show records whether a message box titled like the window appeared and
 * closes it, so failures are asserted without a user. Pump runs pending events until a condition
 * holds, and the processes are read from LocalStudio's private fields by reflection.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// One class, so the tests run one at a time: they share port 18781.
public class LocalStudioTests
{
    /// <summary>
    /// Set by Show to the app's folder under the temporary data home, where the tests look for
    /// Browser and startup.log.
    /// </summary>
    string profile;
    /// <summary>
    /// Never reset, but xUnit creates a new instance for each test.
    /// </summary>
    bool messageShown;

    // Shows the window as Main does, in a new profile, and closes its message boxes.
    Form Show()
    {
        // The random folder becomes XDG_DATA_HOME for this process, and profile then moves to the
        // GalviRel/Standalone folder beneath it.
        profile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", profile);
        profile = Path.Combine(profile, "GalviRel", "Standalone");
        // Passing true lets Activator use a non-public constructor.
        var form = (Form)Activator.CreateInstance(typeof(LocalStudio), true);
        var timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
        timer.Tick += delegate
        {
            // Checks every 100 ms and takes any open form owned by the studio window as its
            // message box.
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Owner == form);
            // With |= the flag stays set once any matching box has been seen.
            messageShown |= box?.Text == form.Text;
            box?.Close();
        };
        form.Show();
        return form;
    }

    static void Pump(Func<bool> done)
    {
        for (var tries = 0; !done(); tries++)
        {
            // 600 tries of at least 50 ms each fail the test after roughly 30 s.
            Assert.True(tries < 600);
            Application.DoEvents();
            // Lets Mono see the server's exit before LocalStudio looks for it.
            Thread.Sleep(50);
        }
    }

    static Control Page(Form form)
    {
        // Waits until the web view, the form's first control, holds a child, which in the stub is
        // the label of page text.
        Pump(() => form.Controls[0].Controls.Count > 0);
        return form.Controls[0].Controls[0];
    }

    // The server must end by itself at the end of its input, and the bridge be killed.
    static void Close(Form form)
    {
        // Reads the private instance fields server and bridge before the form closes.
        var processes = new[] { "server", "bridge" }.Select(name => (Process)typeof(LocalStudio).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).ToArray();
        form.Close();
        // Each process gets up to 10 s to exit, and only the server's exit code must be 0.
        Assert.True(processes.All(process => process.WaitForExit(10000)) && processes[0].ExitCode == 0);
    }

    [Fact]
    public void OpensTheStudioWithItsSessionAndEndsServerAndBridgeOnClose()
    {
        var form = Show();
        Assert.Equal("GalviRel Studio Offline", form.Text);
        // Centred on the README's 1600x1000 screen at 96 DPI.
        Assert.Equal(new Rectangle(140, 75, 1320, 850), form.Bounds);
        Assert.Contains("Profile: " + profile, Page(form).Text);
        Assert.True(Directory.Exists(Path.Combine(profile, "Browser")));
        Close(form);
    }

    [Fact]
    public void KeepsNavigationOnTheStudioOriginAndOpensNoPopup()
    {
        var form = Show();
        var page = Page(form);
        var forms = Application.OpenForms.Count;
        // Keyed by button text, so two links with the same text would make ToDictionary throw.
        var links = page.Parent.Controls.OfType<Button>().ToDictionary(button => button.Text);
        links["Other origin"].PerformClick();
        links["Popup"].PerformClick();
        var tries = 0;
        // Runs about 40 rounds of events, about 2 s, so that a navigation or popup from the clicks
        // has time to appear.
        Pump(() => tries++ == 40);
        // The same label still showing means the page was not replaced, and the form count shows
        // that no popup opened.
        Assert.Same(page, Page(form));
        Assert.Equal(forms, Application.OpenForms.Count);
        links["Sampler"].PerformClick();
        Pump(() => Page(form) != page);
        Assert.Contains("Profile: " + profile, Page(form).Text);
        Close(form);
    }

    [Fact]
    public void ReportsAFailedStartAndLogsTheServerError()
    {
        // Taking port 18781 first makes the studio's server fail to bind, so the form should
        // report the failure and close itself.
        var listener = TcpListener.Create(18781);
        listener.Start();
        var form = Show();
        Pump(() => form.IsDisposed);
        listener.Stop();
        Assert.True(messageShown);
        Assert.Contains("Address already in use", File.ReadAllText(Path.Combine(profile, "startup.log")));
    }

    [Fact]
    public void ASecondLaunchExitsWhileTheFirstHoldsTheMutex()
    {
        // While this thread owns the named mutex, Main run on another thread must return within 10
        // s. Making that thread a background thread keeps a hung Main from holding the test
        // process open.
        using (new Mutex(true, @"Local\GalviRel.Standalone"))
        {
            var second = new Thread(() => typeof(LocalStudio).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null)) { IsBackground = true };
            second.Start();
            Assert.True(second.Join(10000));
        }
    }
}
