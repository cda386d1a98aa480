/*
 * Exercises the launcher end to end: self-test runs of a copied executable, link parsing, the
 * origin check, protocol registration done by Main, and a live LauncherForm whose page is driven
 * through CoreWebView2.Play. The window tests share one setup, Open, which points Program's static
 * Site, Storage and Code at a temp folder before building the form. Dispose then closes that form
 * and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Xunit;

// The launcher's jobs, through Program and LauncherForm as the program joins them. The window tests
// run under xvfb-run and drive the WebView2 stand-in's page line; Origin is the one in src/site.json.
public class LauncherTests : IDisposable
{
    const string Origin = "http://localhost:5000";
    /// <summary>
    /// 43 characters: forty 'x' plus '_', '-' and '9', so the valid code includes the underscore
    /// and hyphen. The tests trim or extend it by one to show that 42 and 44 are refused.
    /// </summary>
    static readonly string Code = new String('x', 40) + "_-9";
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own folder, which Dispose
    /// removes.
    /// </summary>
    string storage = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    LauncherForm form;
    CoreWebView2 core;

    /// <summary>
    /// Runs the executable in the given folder under mono with --self-test and returns its exit
    /// code. Quoting the path keeps a folder with spaces as one argument.
    /// </summary>
    static int SelfTest(string folder)
    {
        using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "MERRYLauncher.exe") + "\" --self-test") { UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    [Fact]
    public void SelfTestPassesWithTheShippedOriginAndFailsTheStartWithABadOne()
    {
        // The build folder's own site.json must pass with exit code 0 before the bad cases below
        // mean anything.
        Assert.Equal(0, SelfTest(AppDomain.CurrentDomain.BaseDirectory));
        // The bad origins are a different host, an origin with a path, and one with a query. Null
        // writes no site.json at all, so the folder named none holds only the executable. Every
        // case must exit with 2.
        foreach (var origin in new[] { "http://example.com/", Origin + "/yol", "https://site.example/?a=1", null })
        {
            var folder = Path.Combine(storage, origin == null ? "none" : Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MERRYLauncher.exe"), Path.Combine(folder, "MERRYLauncher.exe"));
            if (origin != null) File.WriteAllText(Path.Combine(folder, "site.json"), "{\"origin\": \"" + origin + "\"}");
            Assert.Equal(2, SelfTest(folder));
        }
    }

    [Fact]
    public void ParseCodeTakesOnlyA43CharacterCodeFromAConnectLink()
    {
        Assert.Equal(Code, Program.ParseCode("merry://connect?code=" + Code));
        Assert.Equal(Code, Program.ParseCode("merry://connect?from=site&code=" + Code + "&x=1"));
        // Rejected: wrong scheme, wrong host, 42 characters, 44 characters, and 42 characters plus
        // a dot, so length alone is not what decides.
        foreach (var link in new[] { "https://connect?code=" + Code, "merry://other?code=" + Code, "merry://connect?code=" + Code.Substring(1), "merry://connect?code=" + Code + "a", "merry://connect?code=" + Code.Substring(1) + "." })
            Assert.Equal("", Program.ParseCode(link));
    }

    [Fact]
    public void AllowedIsAnyPathOnTheSitesSchemeHostAndPort()
    {
        Program.Site = new Uri(Origin + "/");
        Assert.True(Program.Allowed(Origin + "/any/path?q=1#f"));
        // Each value differs from the origin in one part (port, host or scheme) or is not an
        // absolute URL. The empty string must give false.
        foreach (var value in new[] { "http://localhost:5001/", "http://127.0.0.1:5000/", "https://localhost:5000/", "uygulama", "" })
            Assert.False(Program.Allowed(value));
    }

    [Fact]
    public void StartRegistersTheLinkAndOpensTheAppPageWithItsCode()
    {
        // Passing false means a missing key is not an error; clearing any earlier registration
        // makes the test see only what Main writes in this run.
        Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\merry", false);
        CoreWebView2 started = null;
        EventHandler idle = null;
        // Runs on each idle pass until the WebView2 has a core, then records it, unhooks itself
        // and closes the form so Main's message loop ends and Invoke returns.
        idle = delegate
        {
            var web = (WebView2)Application.OpenForms[0].Controls[0];
            if (web.CoreWebView2 == null) return;
            started = web.CoreWebView2;
            Application.Idle -= idle;
            Application.OpenForms[0].Close();
        };
        Application.Idle += idle;
        // Main is non-public, so reflection calls it with the link as its only argument, and it
        // must return 0.
        Assert.Equal(0, typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "merry://connect?code=" + Code } }));
        Assert.Equal(Origin + "/uygulama#code=" + Code, started.Source);
        Assert.False(started.Settings.AreDevToolsEnabled || started.Settings.AreDefaultContextMenusEnabled || started.Settings.IsStatusBarEnabled);
        using (var key = Registry.CurrentUser.OpenSubKey("Software\\Classes\\merry"))
        {
            Assert.Equal("URL:MERRY Launcher", key.GetValue(""));
            Assert.Equal("", key.GetValue("URL Protocol"));
            // %1 is quoted so the clicked link reaches the launcher as one argument.
            Assert.Equal("\"" + Application.ExecutablePath + "\" \"%1\"", key.OpenSubKey("shell\\open\\command").GetValue(""));
        }
    }

    void Open()
    {
        Program.Site = new Uri(Origin + "/");
        Program.Storage = storage;
        Program.Code = "";
        Directory.CreateDirectory(storage);
        form = new LauncherForm();
        form.Show();
        var web = (WebView2)form.Controls[0];
        // Pumps messages up to 500 times for the core to appear; if it never does, core stays
        // null.
        for (int i = 0; i < 500 && web.CoreWebView2 == null; i++) Application.DoEvents();
        core = web.CoreWebView2;
    }

    public void Dispose()
    {
        if (form != null && !form.IsDisposed) form.Close();
        if (Directory.Exists(storage)) Directory.Delete(storage, true);
    }

    [Fact]
    public void TheBrowserKeepsToTheSite()
    {
        Open();
        Assert.Equal(Origin + "/uygulama", core.Source);
        // An off-site navigation leaves the source unchanged, a path on the site is followed, and
        // about:blank is let through.
        core.Play("https://elsewhere.example/");
        Assert.Equal(Origin + "/uygulama", core.Source);
        core.Play(Origin + "/oyunlar");
        Assert.Equal(Origin + "/oyunlar", core.Source);
        core.Play("about:blank");
        Assert.Equal("about:blank", core.Source);
    }

    [Fact]
    public void PopupsNeverOpenInsideTheLauncher()
    {
        Open();
        bool handled = false;
        core.NewWindowRequested += (s, e) => handled = e.Handled;
        core.Play("open https://elsewhere.example/");
        Assert.True(handled);
    }

    [Fact]
    public void ThePagesMessagesAreAnsweredFromTheSiteOnly()
    {
        Open();
        // Replies to the page show up in this control's text, so the checks compare its ending or
        // the whole text before and after.
        var page = form.Controls[0].Controls[0];
        var versionFile = Path.Combine(storage, "game-version.txt");
        int loads = 0;
        core.NavigationStarting += (s, e) => loads++;
        core.Play("{\"type\":\"version\"}");
        Assert.EndsWith("{\"type\":\"game-version\",\"version\":\"\"}", page.Text);
        var shown = page.Text;
        // A version containing a slash and .. is ignored, as is malformed JSON: neither gives a
        // reply or writes the version file.
        core.Play("{\"type\":\"apply-version\",\"version\":\"1.2/../x\"}");
        core.Play("{not json");
        Assert.Equal(shown, page.Text);
        Assert.False(File.Exists(versionFile));
        core.Play("{\"type\":\"apply-version\",\"version\":\"1.2-beta\"}");
        Assert.Equal("1.2-beta", File.ReadAllText(versionFile));
        Assert.EndsWith("\"version\":\"1.2-beta\"}", page.Text);
        Assert.Equal(1, loads);
        // Once the page is off the site, messages get no reply and the stored version stays as it
        // was.
        core.Play("about:blank");
        shown = page.Text;
        core.Play("{\"type\":\"apply-version\",\"version\":\"9\"}");
        Assert.Equal(shown, page.Text);
        Assert.Equal("1.2-beta", File.ReadAllText(versionFile));
    }

    [Fact]
    public void TheDocumentScriptMarksOnlyTheSitesOrigin()
    {
        Open();
        // The check on location.origin runs in the page, so the flag is set only on pages from the
        // site.
        Assert.Equal("if(location.origin===\"" + Origin + "\"){window.MERRY_LAUNCHER=true;}", Assert.Single(core.Scripts));
    }

    // The window manager resizes the window a moment later. Mono reads a maximized window's state
    // back wrong on 64-bit, so its size is what shows that it is maximized.
    Size Settled(Size wanted)
    {
        // Waits up to about two seconds (200 × 10 ms) and returns whatever size the form has then,
        // so a mismatch shows up in the caller's assertion.
        for (int i = 0; i < 200 && form.Size != wanted; i++) { Application.DoEvents(); Thread.Sleep(10); }
        return form.Size;
    }

    [Fact]
    public void FullscreenFillsTheScreenWithNoBorderAndLeavingGivesTheWindowBack()
    {
        Open();
        core.Play("fullscreen");
        Assert.Equal(Screen.PrimaryScreen.WorkingArea.Size, Settled(Screen.PrimaryScreen.WorkingArea.Size));
        Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
        // A second fullscreen request restores the normal state and the sizable border.
        core.Play("fullscreen");
        Assert.Equal(FormWindowState.Normal, form.WindowState);
        Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
    }

    [Fact]
    public void ClosingRemovesTheRunsProfileFolder()
    {
        Open();
        // Open must have made exactly one profile folder under sessions, marked by a
        // .merry-session file, and closing the form must delete it.
        var profile = Assert.Single(Directory.GetDirectories(Path.Combine(storage, "sessions")));
        Assert.True(File.Exists(Path.Combine(profile, ".merry-session")));
        form.Close();
        Assert.False(Directory.Exists(profile));
    }
}
