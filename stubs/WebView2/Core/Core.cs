/*
 * STAND-IN (stubs/WebView2): the Microsoft.Web.WebView2.Core types that Host.cs and
 * BelrevexDialogs.cs call. The real browser needs the Edge runtime and WebView2Loader.dll, which
 * don't exist on Linux. Here the environment and CoreWebView2 are created, navigation raises
 * NavigationStarting and, through the registered filters, WebResourceRequested for the document;
 * an allowed page is fetched over HTTP only to read its title. No page is rendered and no script
 * runs, so pages never post messages or open script dialogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

// The control (Microsoft.Web.WebView2.WinForms) creates and shows these.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All = 0, Document = 1 }

    public enum CoreWebView2ScriptDialogKind { Alert = 0, Confirm = 1, Prompt = 2, Beforeunload = 3 }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder) { UserDataFolder = userDataFolder; }

        public string UserDataFolder { get; private set; }

        /// <summary>
        /// Creates the user data folder like the real environment does; the browser folder and
        /// options are accepted and not used.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment(userDataFolder ?? ""));
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase ?? "", Headers = headers ?? "" };
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse() { }
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public string Headers { get; internal set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, string method) { Uri = uri; Method = method; }
        public string Uri { get; set; }
        public string Method { get; set; }
    }

    public class CoreWebView2Settings
    {
        internal CoreWebView2Settings() { }
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceContext context) { Request = request; ResourceContext = context; }
        public CoreWebView2WebResourceRequest Request { get; private set; }
        public CoreWebView2WebResourceContext ResourceContext { get; private set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string message) { Source = source; this.message = message; }
        public string Source { get; private set; }
        /// <summary>
        /// Like the real one, it throws when the page posted something other than a string.
        /// </summary>
        public string TryGetWebMessageAsString()
        {
            if (message == null) throw new ArgumentException("The message posted is not a string.");
            return message;
        }
    }

    public class CoreWebView2Deferral
    {
        private readonly Action done;
        private bool completed;
        internal CoreWebView2Deferral(Action done) { this.done = done; }
        public void Complete()
        {
            if (completed) throw new InvalidOperationException("The deferral is already complete.");
            completed = true;
            if (done != null) done();
        }
    }

    public class CoreWebView2ScriptDialogOpeningEventArgs : EventArgs
    {
        internal CoreWebView2ScriptDialogOpeningEventArgs(CoreWebView2ScriptDialogKind kind, string message, string defaultText) { Kind = kind; Message = message; DefaultText = defaultText; ResultText = ""; }
        public CoreWebView2ScriptDialogKind Kind { get; private set; }
        public string Message { get; private set; }
        public string DefaultText { get; private set; }
        public string ResultText { get; set; }
        internal bool Accepted { get; private set; }
        public void Accept() { Accepted = true; }
        public CoreWebView2Deferral GetDeferral() { return new CoreWebView2Deferral(null); }
    }

    public class CoreWebView2
    {
        private readonly List<Regex> filters = new List<Regex>();
        /// <summary>
        /// Runs an action on the owning control's thread and tells it to repaint.
        /// </summary>
        private readonly Action<Action> onOwner;

        internal CoreWebView2(CoreWebView2Environment environment, Action<Action> onOwner)
        {
            Environment = environment; this.onOwner = onOwner; Settings = new CoreWebView2Settings(); Source = "about:blank"; DocumentTitle = ""; Status = "";
        }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }
        public string DocumentTitle { get; private set; }
        /// <summary>
        /// Outcome of the last navigation and the last message posted to the page, shown by the
        /// control in place of a rendered page.
        /// </summary>
        internal string Status { get; private set; }
        internal string LastMessage { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2ScriptDialogOpeningEventArgs> ScriptDialogOpening;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            filters.Add(new Regex("^" + Regex.Escape(uri ?? "").Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase));
        }

        /// <summary>
        /// No page script runs here, so posted messages are only kept for display.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson) { LastMessage = webMessageAsJson; onOwner(null); }
        public void PostWebMessageAsString(string webMessageAsString) { LastMessage = webMessageAsString; onOwner(null); }

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            var handler = NavigationStarting; if (handler != null) handler(this, starting);
            if (starting.Cancel) { Status = "Navigation cancelled: " + uri; onOwner(null); return; }
            Source = uri;
            // The document request goes through the filters first, as every resource does.
            foreach (Regex filter in filters)
            {
                if (!filter.IsMatch(uri)) continue;
                var requested = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri, "GET"), CoreWebView2WebResourceContext.Document);
                var resource = WebResourceRequested; if (resource != null) resource(this, requested);
                if (requested.Response != null) { Status = requested.Response.StatusCode + " " + requested.Response.ReasonPhrase; SetTitle(uri); return; }
                break;
            }
            Uri parsed;
            if (!System.Uri.TryCreate(uri, UriKind.Absolute, out parsed) || (parsed.Scheme != "http" && parsed.Scheme != "https")) { Status = ""; SetTitle(uri); return; }
            Status = "Loading";
            onOwner(null);
            Task.Run(delegate
            {
                string status, title = uri;
                try
                {
                    HttpWebRequest r = (HttpWebRequest)WebRequest.Create(parsed);
                    r.Proxy = null; r.Timeout = 15000; r.ReadWriteTimeout = 15000;
                    HttpWebResponse response;
                    try { response = (HttpWebResponse)r.GetResponse(); }
                    catch (WebException ex) { response = ex.Response as HttpWebResponse; if (response == null) throw; }
                    using (response)
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        char[] head = new char[65536]; int n = reader.ReadBlock(head, 0, head.Length);
                        Match m = Regex.Match(new string(head, 0, n), @"<title[^>]*>([^<]*)</title>", RegexOptions.IgnoreCase);
                        if (m.Success && m.Groups[1].Value.Trim().Length > 0) title = WebUtility.HtmlDecode(m.Groups[1].Value.Trim());
                        status = (int)response.StatusCode + " " + response.StatusDescription;
                    }
                }
                catch (Exception ex) { status = "Failed: " + ex.Message; }
                onOwner(delegate { if (Source == uri) { Status = status; SetTitle(title); } });
            });
        }

        private void SetTitle(string title)
        {
            bool changed = title != DocumentTitle; DocumentTitle = title;
            var handler = DocumentTitleChanged; if (changed && handler != null) handler(this, null);
            onOwner(null);
        }
    }
}
