// Attrappe für WebView2, das es nur unter Windows gibt, mit den Teilen, die Hauptfenster nutzt: ein Browser
// zeigt die Seite von 127.0.0.1 (Port NORRIREX_PORT, sonst 8470), jede Anfrage geht über WebResourceRequested.
using System.Drawing;
using System.Net;
using System.Text;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        /// <summary>
        /// The real control starts a browser here; this stub starts none and only passes the
        /// environment on, and its HTTP listener opens at once.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment umgebung)
        {
            CoreWebView2 = new CoreWebView2(this, umgebung);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2EnvironmentOptions(string argumente);

    public class CoreWebView2Environment
    {
        /// <summary>
        /// The real method reports the version of the installed runtime, while this stub always
        /// returns a fixed string.
        /// </summary>
        public static string GetAvailableBrowserVersionString() => "0.0.0.0 (Attrappe)";
        /// <summary>
        /// Both folders and the options are ignored here, unlike the real environment.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? ordner, string datenordner, CoreWebView2EnvironmentOptions optionen)
            => Task.FromResult(new CoreWebView2Environment());
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? inhalt, int status, string grund, string kopf)
            => new() { Content = inhalt, StatusCode = status, ReasonPhrase = grund, Headers = kopf };
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream? Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; } = "";
        public string Headers { get; set; } = "";
    }

    public class CoreWebView2WebResourceRequest { public string Uri { get; set; } = ""; }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new();
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs(string nachricht) : EventArgs
    {
        public string TryGetWebMessageAsString() => nachricht;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; } = "";
        public bool Cancel { get; set; }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2
    {
        // window.chrome.webview: postMessage schickt an /_webview, dort holt die Seite auch die Nachrichten ab.
        private const string Skript = "<script>(()=>{const h=[];window.chrome={webview:{postMessage:m=>fetch('/_webview',{method:'POST',body:m}),"
            + "addEventListener:(t,f)=>t=='message'&&h.push(f)}};(async()=>{for(;;){try{const r=await fetch('/_webview');"
            + "for(const data of await r.json())h.forEach(f=>f({data}))}catch(e){await new Promise(r=>setTimeout(r,1000))}}})()})()</script>";

        private readonly Control fenster;
        private readonly HttpListener lauscher = new();
        private readonly List<string> ausgang = [];
        private readonly SemaphoreSlim neu = new(0);
        private string basis = "";

        public CoreWebView2(Control fenster, CoreWebView2Environment umgebung)
        {
            this.fenster = fenster;
            Environment = umgebung;
            var port = System.Environment.GetEnvironmentVariable("NORRIREX_PORT") is { Length: > 0 } p ? p : "8470";
            lauscher.Prefixes.Add("http://127.0.0.1:" + port + "/");
            lauscher.Start();
            new Thread(() => { while (lauscher.IsListening) { var k = lauscher.GetContext(); Task.Run(() => Bedienen(k)); } }) { IsBackground = true }.Start();
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;

        /// <summary>
        /// This body is empty. The real WebView2 raises WebResourceRequested only for requests that
        /// match an added filter, while this stub raises it for every request except /_webview.
        /// </summary>
        public void AddWebResourceRequestedFilter(string filter, CoreWebView2WebResourceContext art) { }

        /// <summary>
        /// Unlike the real browser, nothing loads here. The stub raises NavigationStarting, keeps
        /// the scheme and host for rebuilding request URIs, and prints the local address.
        /// NewWindowRequested never fires.
        /// </summary>
        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) return;
            var u = new Uri(uri);
            basis = u.GetLeftPart(UriPartial.Authority);
            Console.WriteLine("Oberfläche: " + lauscher.Prefixes.First().TrimEnd('/') + u.PathAndQuery);
        }

        /// <summary>
        /// The real method hands the message to the page at once. Here the message waits in a queue
        /// until the page's polling request collects it.
        /// </summary>
        public void PostWebMessageAsString(string json)
        {
            lock (ausgang) { ausgang.Add(json); neu.Release(); }
        }

        private async Task Bedienen(HttpListenerContext k)
        {
            try
            {
                if (k.Request.Url.AbsolutePath == "/_webview")
                {
                    if (k.Request.HttpMethod == "POST")
                    {
                        var roh = new StreamReader(k.Request.InputStream, Encoding.UTF8).ReadToEnd();
                        fenster.BeginInvoke(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(roh)));
                        Schreiben(k, 204, "", null);
                        return;
                    }
                    await neu.WaitAsync(TimeSpan.FromSeconds(20));
                    string[] liste;
                    lock (ausgang) { liste = ausgang.ToArray(); ausgang.Clear(); while (neu.CurrentCount > 0) neu.Wait(0); }
                    try { Schreiben(k, 200, "Content-Type: application/json", new MemoryStream(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(liste)))); }
                    catch
                    {
                        // Die Seite ist weg (neu geladen): die Nachrichten bekommt die nächste Abfrage.
                        lock (ausgang) { ausgang.InsertRange(0, liste); neu.Release(); }
                    }
                    return;
                }
                var e = new CoreWebView2WebResourceRequestedEventArgs();
                e.Request.Uri = basis + k.Request.Url.PathAndQuery;
                fenster.Invoke(() => WebResourceRequested?.Invoke(this, e));
                var a = e.Response ?? new CoreWebView2WebResourceResponse { StatusCode = 404 };
                var inhalt = a.Content;
                if (inhalt != null && a.Headers.Contains("text/html"))
                {
                    var html = new StreamReader(inhalt, Encoding.UTF8).ReadToEnd();
                    var stelle = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                    inhalt = new MemoryStream(Encoding.UTF8.GetBytes(html.Insert(stelle < 0 ? 0 : stelle + 6, Skript)));
                }
                Schreiben(k, a.StatusCode, a.Headers, inhalt);
            }
            catch (Exception f) { Console.Error.WriteLine("WebView2-Attrappe: " + f.Message); k.Response.Abort(); }
        }

        private static void Schreiben(HttpListenerContext k, int status, string kopf, Stream? inhalt)
        {
            k.Response.StatusCode = status;
            foreach (var zeile in kopf.Split('\n'))
            {
                var i = zeile.IndexOf(':');
                if (i > 0) k.Response.AddHeader(zeile.Substring(0, i).Trim(), zeile.Substring(i + 1).Trim());
            }
            inhalt?.CopyTo(k.Response.OutputStream);
            k.Response.Close();
        }
    }
}
