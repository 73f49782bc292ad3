// Stand-in for Microsoft Edge WebView2 (package Microsoft.Web.WebView2), which runs only on Windows.
// Compiled in where the OS is not Windows, it hands the page to Debian's Chromium: the page is served
// on 127.0.0.1 by HttpListener, and a bridge script gives it window.chrome.webview over HTTP. Only the
// members that Studio.cs uses are here; on Windows the real package is the reference.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // The task is already complete when it returns and no browser starts here, unlike
            // WebView2, which starts its browser process during this call. Here Chromium starts
            // only in Navigate.
            CoreWebView2 ??= new CoreWebView2(this, environment);
            return Task.CompletedTask;
        }

        protected override void Dispose(bool disposing) { CoreWebView2?.Close(); base.Dispose(disposing); }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2SharedBufferAccess { ReadOnly, ReadWrite }

    public class CoreWebView2Environment
    {
        internal string UserDataFolder = "";

        /// <summary>
        /// browserExecutableFolder and options are ignored in this stub, which WebView2 uses to
        /// pick the runtime and configure the browser.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder, object? options) =>
            Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers) =>
            new() { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        public CoreWebView2SharedBuffer CreateSharedBuffer(ulong size) => new() { Bytes = new byte[size] };
    }

    public class CoreWebView2WebResourceResponse
    {
        internal Stream? Content;
        internal int StatusCode;
        internal string ReasonPhrase = "", Headers = "";
    }
    public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } = ""; }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new();
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public bool Cancel { get; set; }
    }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; } = "";
        public string WebMessageAsJson { get; internal set; } = "";
    }
    public class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<bool> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public void Complete() => Done.TrySetResult(true);
    }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2Deferral? Deferral;
        public string ResultFilePath { get; set; } = "";
        public bool Handled { get; set; }
        public bool Cancel { get; set; }
        public CoreWebView2Deferral GetDeferral() => Deferral ??= new();
    }
    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }
    public class CoreWebView2SharedBuffer : IDisposable
    {
        internal byte[] Bytes = [];
        internal int Id;
        public Stream OpenStream() => new MemoryStream(Bytes);
        // The bytes are managed memory, left to the collector.
        public void Dispose() { }
    }

    public class CoreWebView2
    {
        // Gives the page window.chrome.webview. Messages go out in order, each after the page's copy
        // of the shared buffer; the host's messages and buffers come back through a long poll.
        private const string Bridge = """
            (() => {
              const view = (window.chrome ??= {}).webview = new EventTarget();
              const send = (path, body) => fetch('/__webview/' + path, { method: 'POST', body });
              let buffer = null, queue = Promise.resolve();
              view.postMessage = value => {
                const json = JSON.stringify(value), copy = buffer && { id: buffer.id, data: buffer.data.slice(0) };
                queue = queue.then(async () => { if (copy) await send('buffer/' + copy.id, copy.data); await send('message', json); });
              };
              (async () => {
                for (;;) {
                  const events = await fetch('/__webview/poll').then(r => r.json(), () => new Promise(r => setTimeout(() => r([]), 1000)));
                  for (const e of events) {
                    if (e.type === 'message') { view.dispatchEvent(new MessageEvent('message', { data: e.data })); continue; }
                    const data = new ArrayBuffer(e.size); buffer = { id: e.id, data };
                    view.dispatchEvent(Object.assign(new Event('sharedbufferreceived'), { getBuffer: () => data, additionalData: e.additionalData }));
                  }
                }
              })();
              // A download link is taken after the page's own click handlers ran, and saved by the host.
              addEventListener('click', e => {
                const link = e.target.closest?.('a[download]');
                if (!link || e.defaultPrevented) return;
                e.preventDefault();
                fetch(link.href).then(r => r.blob()).then(blob => send('download/' + encodeURIComponent(link.download || 'download'), blob));
              });
            })();
            """;
        private readonly Control owner;
        private readonly List<string> scripts = [];
        private readonly BlockingCollection<string> toPage = new();
        private string origin = "";
        private HttpListener? listener;
        private Process? browser;
        private CoreWebView2SharedBuffer? writable;
        private int buffers;

        internal CoreWebView2(Control owner, CoreWebView2Environment environment) { this.owner = owner; Environment = environment; }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        // Never raised here: the page opens no other window.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested { add { } remove { } }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;

        // Every request is served as from the filter's origin, e.g. https://utamotion.local/index.html.
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) => origin = new Uri(uri.TrimEnd('*')).GetLeftPart(UriPartial.Authority);
        /// <summary>
        /// The scripts run only in text/html responses served through WebResourceRequested, where
        /// they are added after the head tag, not in every document as in WebView2.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript); return Task.FromResult(scripts.Count.ToString());
        }
        public void PostWebMessageAsJson(string webMessageAsJson) => toPage.Add("{\"type\":\"message\",\"data\":" + webMessageAsJson + "}");
        // Only a read-write buffer takes back what the page wrote into it.
        public void PostSharedBufferToScript(CoreWebView2SharedBuffer buffer, CoreWebView2SharedBufferAccess access, string additionalDataAsJson)
        {
            buffer.Id = ++buffers; writable = access == CoreWebView2SharedBufferAccess.ReadWrite ? buffer : null;
            toPage.Add($"{{\"type\":\"buffer\",\"id\":{buffer.Id},\"size\":{buffer.Bytes.Length},\"additionalData\":{additionalDataAsJson}}}");
        }

        /// <summary>
        /// Each call starts a new chromium process rather than navigating the existing one, as
        /// WebView2 does.
        /// </summary>
        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            listener ??= Listen();
            // The browser window is laid over the control, with its profile under the user data folder.
            var bounds = owner.RectangleToScreen(owner.ClientRectangle);
            string profile = Path.Combine(Environment.UserDataFolder, "Chromium");
            browser = Process.Start(new ProcessStartInfo("chromium", $"\"--app={listener.Prefixes.First()}{new Uri(uri).PathAndQuery.TrimStart('/')}\" \"--user-data-dir={profile}\" " +
                $"--window-position={bounds.X},{bounds.Y} --window-size={bounds.Width},{bounds.Height} --no-sandbox --no-first-run --disable-background-networking " +
                "--disable-component-update --disable-sync " + System.Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS")) { UseShellExecute = false });
        }

        internal void Close()
        {
            listener?.Close();
            try { if (browser is { HasExited: false }) browser.Kill(entireProcessTree: true); } catch { }
        }

        private HttpListener Listen()
        {
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            var http = new HttpListener(); http.Prefixes.Add($"http://127.0.0.1:{port}/"); http.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = await http.GetContextAsync(); } catch { return; }
                    _ = Task.Run(() => Serve(context));
                }
            });
            return http;
        }

        private async Task Serve(HttpListenerContext context)
        {
            var request = context.Request; var response = context.Response;
            string path = request.Url.AbsolutePath;
            try
            {
                if (path == "/__webview/poll")
                {
                    var events = new List<string>();
                    if (toPage.TryTake(out var first, 20000)) { events.Add(first); while (toPage.TryTake(out var next)) events.Add(next); }
                    response.ContentType = "application/json";
                    Send(response, Encoding.UTF8.GetBytes("[" + string.Join(",", events) + "]"));
                }
                else if (path == "/__webview/message")
                {
                    var received = new CoreWebView2WebMessageReceivedEventArgs { Source = origin + request.UrlReferrer?.PathAndQuery, WebMessageAsJson = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd() };
                    owner.BeginInvoke(() => WebMessageReceived?.Invoke(this, received));
                }
                else if (path.StartsWith("/__webview/buffer/"))
                {
                    if (writable is { } buffer && path == "/__webview/buffer/" + buffer.Id) request.InputStream.CopyTo(new MemoryStream(buffer.Bytes));
                }
                else if (path.StartsWith("/__webview/download/"))
                {
                    var content = new MemoryStream(); request.InputStream.CopyTo(content);
                    var starting = new CoreWebView2DownloadStartingEventArgs { ResultFilePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads", Uri.UnescapeDataString(path.Substring(20))) };
                    owner.Invoke(() => DownloadStarting?.Invoke(this, starting));
                    if (starting.Deferral is not null) await starting.Deferral.Done.Task;
                    // Handled is ignored in this stub, so the file is always written straight to
                    // Downloads unless it is cancelled.
                    if (!starting.Cancel) File.WriteAllBytes(starting.ResultFilePath, content.ToArray());
                }
                else
                {
                    var requested = new CoreWebView2WebResourceRequestedEventArgs { Request = { Uri = origin + request.Url.PathAndQuery } };
                    owner.Invoke(() => WebResourceRequested?.Invoke(this, requested));
                    // A request left without a response gets a 404 in this stub, unlike WebView2,
                    // which lets it go on to the network.
                    if (requested.Response is not { } served) { response.StatusCode = 404; return; }
                    response.StatusCode = served.StatusCode; response.StatusDescription = served.ReasonPhrase;
                    foreach (string line in served.Headers.Split(['\n'], StringSplitOptions.RemoveEmptyEntries))
                    {
                        var pair = line.Split([':'], 2); response.AddHeader(pair[0].Trim(), pair[1].Trim());
                    }
                    var body = new MemoryStream(); served.Content?.CopyTo(body);
                    if (response.Headers["Content-Type"]?.StartsWith("text/html") != true) { Send(response, body.ToArray()); return; }
                    // The bridge and the document-created scripts run before any script of the page.
                    string html = Encoding.UTF8.GetString(body.ToArray());
                    int head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                    string scriptTags = string.Concat(new[] { Bridge + (Settings.AreDefaultContextMenusEnabled ? "" : "addEventListener('contextmenu', e => e.preventDefault());") }.Concat(scripts).Select(s => "<script>" + s + "</script>"));
                    Send(response, Encoding.UTF8.GetBytes(html.Insert(head < 0 ? 0 : head + 6, scriptTags)));
                }
            }
            catch { response.StatusCode = 500; }
            finally { response.Close(); }
        }

        private static void Send(HttpListenerResponse response, byte[] body)
        {
            response.ContentLength64 = body.Length; response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
