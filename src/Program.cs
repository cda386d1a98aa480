/*
 * Runs a single-instance Windows desktop shell that shows one configured web origin in WebView2
 * and accepts pairing codes from a custom URL scheme. Main reads and checks the origin in
 * site.json next to the executable, then derives a per-origin name that it uses for both a mutex
 * and a named pipe. The first instance registers the scheme handler and opens LauncherForm. Later
 * launches only forward their code through the pipe and exit. The form listens on that pipe on a
 * background thread, passes accepted codes to the UI thread, and navigates with the code in the
 * URL fragment; each run's WebView2 profile folder is deleted on close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

internal static class Program
{
    /// <summary>
    /// Set in Main before anything else runs; Allowed and every built URL use only its authority
    /// part (scheme, user info, host, port).
    /// </summary>
    public static Uri Site;
    public static string Code;
    public static string Storage;
    public static string Pipe;
    public static JavaScriptSerializer Json = new JavaScriptSerializer();

    public static bool Allowed(string value)
    {
        Uri candidate;
        // Relative or unparseable strings fail, and so does any URL whose scheme, host or port
        // differs from the configured origin.
        return Uri.TryCreate(value, UriKind.Absolute, out candidate) && candidate.GetLeftPart(UriPartial.Authority) == Site.GetLeftPart(UriPartial.Authority);
    }

    public static string ParseCode(string value)
    {
        Uri uri;
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "merry" || uri.Host != "connect") return "";
        // The anchors require code to be a whole parameter, so ?code=X or &code=X ending at & or
        // at the end of the query matches, while xcode= or a longer run of characters does not.
        var match = Regex.Match(uri.Query, "(?:^\\?|&)code=([a-zA-Z0-9_-]{43})(?:&|$)");
        return match.Success ? match.Groups[1].Value : "";
    }

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            var manifest = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.json")));
            Site = new Uri(Convert.ToString(manifest["origin"]));
            bool loopback = Site.Scheme == "http" && Site.IsLoopback;
            // Only https, or plain http on a loopback host, is accepted. The origin must be bare,
            // with no path beyond /, no query, no fragment and no user info.
            if ((Site.Scheme != "https" && !loopback) || Site.AbsolutePath != "/" || Site.Query != "" || Site.Fragment != "" || !String.IsNullOrEmpty(Site.UserInfo)) throw new Exception("Site adresi güvenli biçimde tanımlanmamış.");
            // Self-test exit codes are 0 when both checks pass, 1 when either fails, and 2 from
            // the catch when loading or validating site.json throws first.
            if (args.Length > 0 && args[0] == "--self-test") return ParseCode("merry://connect?code=" + new String('a', 43)).Length == 43 && !Allowed("https://invalid.example") ? 0 : 1;
            Code = args.Length > 0 ? ParseCode(args[0]) : "";
            Storage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MERRYLauncher");
            Directory.CreateDirectory(Storage);
            // Hashing the origin keeps the name stable per site, so launchers for different
            // origins do not collide. The Base64 is made name-friendly and cut to 16 characters.
            Pipe = "MerryLauncher-" + Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(Site.GetLeftPart(UriPartial.Authority)))).Replace('/', '_').Replace('+', '-').Substring(0, 16);
            bool owner;
            // The using block encloses Application.Run, so the first instance holds the mutex for
            // as long as its form is open.
            using (var mutex = new Mutex(true, "Local\\" + Pipe, out owner))
            {
                // A second instance hands over its code, even an empty one. Connect throws after
                // two seconds if no server is waiting, which ends in the error dialog.
                if (!owner)
                {
                    using (var client = new NamedPipeClientStream(".", Pipe, PipeDirection.Out))
                    {
                        client.Connect(2000);
                        using (var writer = new StreamWriter(client)) { writer.WriteLine(Code); writer.Flush(); }
                    }
                    return 0;
                }
                RegisterProtocol();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var form = new LauncherForm()) Application.Run(form);
                return 0;
            }
        }
        catch (Exception)
        {
            if (args.Length > 0 && args[0] == "--self-test") return 2;
            MessageBox.Show("MERRY açılamadı. Paketin tamamını aynı klasöre çıkardığından ve Microsoft Edge WebView2 Runtime'ın kurulu olduğundan emin ol.", "MERRY", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return 1;
        }
    }

    private static void RegisterProtocol()
    {
        // Writes the per-user handler so the shell runs this executable with the whole URI as the
        // first argument, which ParseCode reads. It is rewritten on every first-instance start.
        using (var key = Registry.CurrentUser.CreateSubKey("Software\\Classes\\merry"))
        {
            key.SetValue("", "URL:MERRY Launcher");
            key.SetValue("URL Protocol", "");
            using (var command = key.CreateSubKey("shell\\open\\command")) command.SetValue("", "\"" + Application.ExecutablePath + "\" \"%1\"");
        }
    }

    public static void OpenWebsite()
    {
        Process.Start(new ProcessStartInfo(Site.GetLeftPart(UriPartial.Authority) + "/panel?connectLauncher=1") { UseShellExecute = true });
    }
}

internal class LauncherForm : Form
{
    private WebView2 browser = new WebView2();
    private string profile, versionFile;
    private bool closing;
    private NamedPipeServerStream pipe;
    /// <summary>
    /// Consumed once by NavigatePair and cleared. Listen replaces it with codes forwarded from
    /// later launches.
    /// </summary>
    private string pending = Program.Code;

    public LauncherForm()
    {
        Text = "MERRY · Oyunların burada";
        Width = 1380;
        Height = 920;
        MinimumSize = new System.Drawing.Size(900, 650);
        BackColor = System.Drawing.Color.FromArgb(14, 8, 24);
        StartPosition = FormStartPosition.CenterScreen;
        browser.Dock = DockStyle.Fill;
        Controls.Add(browser);
        versionFile = Path.Combine(Program.Storage, "game-version.txt");
        // A fresh random profile is made each run; Cleanup checks the 32-hex-digit name and the
        // marker file before deleting anything.
        profile = Path.Combine(Program.Storage, "sessions", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(profile);
        File.WriteAllText(Path.Combine(profile, ".merry-session"), "owned");
        Shown += async (s, e) => await Start();
        // Setting closing before disposing the pipe makes Listen's blocked wait throw and then
        // leave the loop instead of retrying.
        FormClosed += (s, e) => { closing = true; if (pipe != null) pipe.Dispose(); browser.Dispose(); Cleanup(); };
        // Runs on a thread-pool thread for the form's lifetime and touches the UI only through
        // BeginInvoke.
        Task.Run(Listen);
    }

    private async Task Start()
    {
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, profile, new CoreWebView2EnvironmentOptions());
            await browser.EnsureCoreWebView2Async(environment);
            var core = browser.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // Top-level navigation is limited to the configured origin and about: pages.
            core.NavigationStarting += delegate (object s, CoreWebView2NavigationStartingEventArgs e) { if (!Program.Allowed(e.Uri) && !e.Uri.StartsWith("about:")) e.Cancel = true; };
            // Nothing opens inside the app. Same-origin requests open the panel in the default
            // browser, and all others are dropped.
            core.NewWindowRequested += delegate (object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; if (Program.Allowed(e.Uri)) Program.OpenWebsite(); };
            core.WebMessageReceived += delegate (object s, CoreWebView2WebMessageReceivedEventArgs e)
            {
                // Messages from other origins are ignored. Malformed JSON or a missing key throws
                // and is swallowed by the empty catch.
                if (!Program.Allowed(e.Source)) return;
                try
                {
                    var message = Program.Json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                    var type = Convert.ToString(message["type"]);
                    if (type == "open-website") Program.OpenWebsite();
                    else if (type == "version") SendVersion();
                    else if (type == "apply-version")
                    {
                        var version = Convert.ToString(message["version"]);
                        // A value that is not 1 to 80 letters, digits, dots or hyphens is dropped
                        // without a reply.
                        if (!Regex.IsMatch(version, "^[a-zA-Z0-9.-]{1,80}$")) return;
                        File.WriteAllText(versionFile, version);
                        SendVersion();
                        browser.Reload();
                    }
                }
                catch {}
            };
            // Sets the flag only in documents on the configured origin, so the page can tell it is
            // running inside the launcher.
            await core.AddScriptToExecuteOnDocumentCreatedAsync("if(location.origin===" + Program.Json.Serialize(Program.Site.GetLeftPart(UriPartial.Authority)) + "){window.MERRY_LAUNCHER=true;}");
            // Page fullscreen maximizes the form and removes its border. Leaving fullscreen
            // restores a normal sizable window.
            core.ContainsFullScreenElementChanged += delegate (object s, object e) { WindowState = core.ContainsFullScreenElement ? FormWindowState.Maximized : FormWindowState.Normal; FormBorderStyle = core.ContainsFullScreenElement ? FormBorderStyle.None : FormBorderStyle.Sizable; };
            NavigatePair();
        }
        catch { MessageBox.Show("MERRY görüntüleme bileşeni açılamadı. Microsoft Edge WebView2 Runtime'ı kurup uygulamayı yeniden aç.", "MERRY"); Close(); }
    }

    private void SendVersion()
    {
        var version = File.Exists(versionFile) ? File.ReadAllText(versionFile) : "";
        browser.CoreWebView2.PostWebMessageAsJson(Program.Json.Serialize(new { type = "game-version", version = version }));
    }

    private void NavigatePair()
    {
        // A code that arrives before WebView2 is ready stays in pending until Start calls this
        // method.
        if (browser.CoreWebView2 == null) return;
        // Code X yields origin/uygulama#code=X. The fragment is not sent to the server in the HTTP
        // request.
        browser.CoreWebView2.Navigate(Program.Site.GetLeftPart(UriPartial.Authority) + "/uygulama" + (String.IsNullOrEmpty(pending) ? "" : "#code=" + pending));
        pending = "";
    }

    private void Listen()
    {
        while (!closing)
        {
            try
            {
                var security = new PipeSecurity();
                security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
                // Allows one connection at a time, and the access rule grants only the current
                // user. A new pipe is created for each client.
                pipe = new NamedPipeServerStream(Program.Pipe, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None, 256, 256, security);
                pipe.WaitForConnection();
                using (var reader = new StreamReader(pipe))
                {
                    var buffer = new char[80];
                    // A single Read of up to 80 characters covers a 43-character code plus
                    // newline. Anything that is not exactly 43 URL-safe characters after trimming
                    // is ignored.
                    int count = reader.Read(buffer, 0, buffer.Length);
                    string code = new String(buffer, 0, count).Trim();
                    if (Regex.IsMatch(code, "^[a-zA-Z0-9_-]{43}$")) BeginInvoke(new Action(delegate { pending = code; NavigatePair(); Activate(); }));
                }
                pipe.Dispose();
            }
            catch { if (!closing) Thread.Sleep(300); }
        }
    }

    private void Cleanup()
    {
        var root = Path.GetFullPath(Path.Combine(Program.Storage, "sessions")) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(profile);
        // Deletes only a folder directly matching a 32-hex-digit name inside sessions that still
        // holds the marker file.
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(Path.GetFileName(target), "^[a-f0-9]{32}$") || !File.Exists(Path.Combine(target, ".merry-session"))) return;
        // Tries up to ten times, 500 ms apart, because deletion fails while files are in use.
        // Closing waits at most 5.5 seconds for this.
        Task.Run(delegate { for (int i = 0; i < 10; i++) { try { Directory.Delete(target, true); break; } catch { Thread.Sleep(500); } } }).Wait(5500);
    }
}
