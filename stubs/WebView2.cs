// Stand-in for the Microsoft.Web.WebView2 control, compiled in place of the real package off Windows,
// where its browser engine cannot run. It is no browser: it loads nothing and runs no JavaScript
// (scripts are only kept). It shows the current page's address and, under it, each message posted to
// the page. The line at its bottom plays the page: on Enter, "{...}" is posted to the launcher as a
// web message, "open URL" asks for a new window, "fullscreen" enters or leaves fullscreen, and any
// other line navigates there, as a link would.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Label page = new Label { Dock = DockStyle.Fill, BackColor = Color.White };
        private TextBox line = new TextBox { Dock = DockStyle.Bottom };

        public WebView2()
        {
            Controls.Add(page);
            Controls.Add(line);
            line.KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Enter && CoreWebView2 != null) { CoreWebView2.Play(line.Text); line.Text = ""; } };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored and the task is already complete, whereas the real
        /// control finishes only after its browser starts.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(page);
            return Task.FromResult(0);
        }

        public void Reload()
        {
            CoreWebView2.Navigate(CoreWebView2.Source);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions {}

    public class CoreWebView2Environment
    {
        /// <summary>
        /// All three arguments are ignored here; the real method uses them to configure the
        /// browser.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2
    {
        private Label page;
        private List<string> messages = new List<string>();
        internal string Source = "about:blank";
        internal List<string> Scripts = new List<string>();

        internal CoreWebView2(Label page)
        {
            this.page = page;
            Show();
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public bool ContainsFullScreenElement { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<object> ContainsFullScreenElementChanged;

        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) return;
            Source = uri;
            Show();
        }

        public void PostWebMessageAsJson(string json)
        {
            messages.Add(json);
            Show();
        }

        /// <summary>
        /// The script is stored but never run; the real control runs it in each new document.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script)
        {
            Scripts.Add(script);
            return Task.FromResult(Scripts.Count.ToString());
        }

        internal void Play(string line)
        {
            // Handled is never read, so nothing opens; the real control opens a popup window when
            // Handled stays false.
            if (line.StartsWith("{")) WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = line });
            else if (line.StartsWith("open ")) NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = line.Substring(5) });
            else if (line == "fullscreen")
            {
                ContainsFullScreenElement = !ContainsFullScreenElement;
                ContainsFullScreenElementChanged?.Invoke(this, null);
            }
            else Navigate(line);
        }

        private void Show()
        {
            page.Text = Source + "\n\n" + String.Join("\n", messages);
        }
    }
}
