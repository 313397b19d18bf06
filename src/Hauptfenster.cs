/*
 * Runs a borderless WinForms window whose whole client area is a WebView2 control, and connects
 * the page in it to a Dienst object. The page is served only from embedded "ui/" resources. Page
 * messages whose "m" starts with "fenster." are handled here on the UI thread. All other messages
 * go raw to Dienst.Aufruf on a worker thread. Answers and Dienst events go back through Senden,
 * which posts onto the UI thread. A tray icon, a FileSystemWatcher on the call folder and a
 * five-minute timer keep the app reachable while the window is hidden. Closing only hides the
 * window until Beenden sets wirklichBeenden, and the window bounds are saved under the "fenster"
 * setting and restored by Lage.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NorriRex.Kern;

namespace NorriRex;

/// <summary>
/// Das Hauptfenster: randlos, mit eigenem Titelbalken. Darin liegt WebView2, dessen einzige Welt
/// der eingebettete Ordner „ui“ ist: die Datei `index.html` auf der Adresse lanvedor-system-cleaner.app,
/// das Programm nichts außer ihr.
/// </summary>
internal sealed class Hauptfenster : Form, IHost
{
    /// <summary>
    /// The resource filter and the navigation guard both compare against this prefix: requests
    /// under it are answered by Datei from embedded resources, and navigation anywhere else is
    /// cancelled.
    /// </summary>
    private const string Adresse = "https://lanvedor-system-cleaner.app/";

    private readonly string daten;
    private readonly bool admin;
    private readonly WebView2 web;
    private readonly Dienst dienst;
    /// <summary>
    /// Tray icon; it is disposed in Schliessen only when the app really closes.
    /// </summary>
    private readonly NotifyIcon symbol = new();
    /// <summary>
    /// Colour holder shared with the menu built by Menue.Neu; it is refreshed from BackColor and
    /// akzent every time the menu opens.
    /// </summary>
    private readonly Menue menueFarben = new();
    /// <summary>
    /// Stays null if setting up the folder or watcher throws in the constructor, which is why
    /// Schliessen disposes it with ?.
    /// </summary>
    private readonly FileSystemWatcher aufrufe;

    /// <summary>
    /// Set when the page sends fenster.bereit; until then WndProc does not push size changes to the
    /// page.
    /// </summary>
    private bool bereit;
    /// <summary>
    /// When true, Schliessen lets the close go through instead of hiding the window.
    /// </summary>
    private bool wirklichBeenden;
    /// <summary>
    /// Per-session guard so the tray hint balloon shows once, next to the persisted trayGezeigt
    /// setting.
    /// </summary>
    private bool symbolHinweis;
    /// <summary>
    /// Tells the balloon click handler whether the last balloon was the update notice.
    /// </summary>
    private bool meldungUpdate;
    /// <summary>
    /// Keeps a tick from starting a second check while an earlier UpdatePruefen is still awaited.
    /// </summary>
    private bool updateLaeuft;
    /// <summary>
    /// Every 5 minutes (300000 ms); this only sets how often UpdateTakt looks, while the real
    /// interval comes from updateStunden.
    /// </summary>
    private readonly System.Windows.Forms.Timer updateTakt = new() { Interval = 5 * 60 * 1000 };
    /// <summary>
    /// Starts at construction time, so the first check comes only after one full interval, e.g. 6
    /// hours with the default.
    /// </summary>
    private DateTime updateZuletzt = DateTime.Now;
    // Welches Update wir schon gemeldet haben: dieselbe Meldung steigt nicht noch einmal auf,
    // und kommt erst wieder, wenn es ein anderes neues Update gibt.
    private string updateGemeldet = "";
    /// <summary>
    /// Accent colour for the tray menu until the page sends fenster.farbe.
    /// </summary>
    private Color akzent = Color.FromArgb(0x18, 0xC8, 0xFF);
    // Was beim Start verlangt wurde (etwa die Aufgabe im Zeitplan). Merken, bis die Oberfläche
    // da ist, sonst stünde sie ohne die Aufgabe da.
    private JsonObject? ersterAufruf;

    /// <summary>
    /// Order matters here: dienst must exist before BackColor and Lage read its settings, and web
    /// must exist before Senden is subscribed to Dienst events.
    /// </summary>
    public Hauptfenster(string daten, bool imTray, bool admin, string aktion)
    {
        this.daten = daten;
        this.admin = admin;
        // An empty action leaves nothing held for the page.
        if (aktion != "")
            ersterAufruf = new JsonObject { ["aktion"] = aktion };

        Text = "LANVEDOR System Cleaner";
        // Size 0 loads the icon at its default size; if that fails, the form keeps its default
        // icon.
        try { Icon = Symbol(0); } catch { }
        FormBorderStyle = FormBorderStyle.None;
        MinimumSize = new Size(1000, 640);
        // Manual, because Lage sets Bounds itself.
        StartPosition = FormStartPosition.Manual;

        dienst = new Dienst(daten, this);
        // hgFarbe is written by fenster.farbe; Farbe falls back to the dark default when the
        // stored string does not parse.
        BackColor = Farbe(dienst.Einstellungen.Text("hgFarbe", "#070d16"));

        // Same colour as the form, so nothing flashes before the page paints.
        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
        Controls.Add(web);
        Lage();

        // Every Dienst event string goes to the page the same way as answers to page calls.
        dienst.Ereignis += Senden;

        // Den Zeitplan im Hintergrund prüfen.
        Task.Run(dienst.ZeitplanPruefen);

        // Nach neuen Versionen sehen, beiläufig und ab und zu.
        updateTakt.Tick += async (_, _) => await UpdateTakt();
        updateTakt.Start();
        // A balloon click opens the update page only if the last balloon was the update notice,
        // not the tray hint.
        symbol.BalloonTipClicked += (_, _) => { if (meldungUpdate) Seite("update"); };

        Infobereich();

        // Zweiter Ein-/Ausgang über Dateien: die Aufgabe im Aufgabenplaner läuft
        // unsichtbar und kann eine laufende App nicht anders erreichen. Den Ordner erst frisch
        // aufräumen, sonst meldet der Watcher uns die Reste des Vorgängers noch einmal als neu.
        try
        {
            Directory.CreateDirectory(Start.Aufrufordner);
            foreach (var alte in Directory.GetFiles(Start.Aufrufordner))
            {
                try { File.Delete(alte); } catch { }
            }
            // Only file-name changes are watched. Both Created and Renamed are handled, so a file
            // renamed into place after being written is seen as well.
            aufrufe = new FileSystemWatcher(Start.Aufrufordner, "*.json")
            {
                EnableRaisingEvents = true,
                NotifyFilter = NotifyFilters.FileName,
            };
            // Watcher events arrive on a pool thread; BeginInvoke moves the handling onto the UI
            // thread, where the form and WebView2 may be touched.
            aufrufe.Renamed += (_, e) => BeginInvoke(() => AufrufLesen(e.FullPath));
            aufrufe.Created += (_, e) => BeginInvoke(() => AufrufLesen(e.FullPath));
        }
        catch { }

        // WebView2 is set up on Load, once the window exists, because setting it up awaits.
        Load += async (_, _) => await Einrichten();

        FormClosing += Schliessen;
        // With imTray the window is shown hidden; otherwise Shown brings it forward through
        // Nachvorn.
        if (imTray)
        {
            var war = WindowState;
            // Starting in the tray: the window is briefly minimised and left out of the taskbar,
            // so it does not flash. After Shown it is hidden and its state put back; Nachvorn
            // brings the taskbar entry back (set on a hidden window, Mono would show it).
            WindowState = FormWindowState.Minimized;
            ShowInTaskbar = false;
            Shown += (_, _) => { Hide(); WindowState = war; };
        }
        else Shown += (_, _) => Nachvorn();
    }

    /// <summary>
    /// Takes anything ColorTranslator.FromHtml accepts, such as "#18c8ff" or a named colour. Any
    /// parse failure gives the same dark colour as the "#070d16" default used elsewhere.
    /// </summary>
    internal static Color Farbe(string hex)
    {
        try { return ColorTranslator.FromHtml(hex); }
        catch { return Color.FromArgb(0x07, 0x0d, 0x16); }
    }

    /// <summary>Eine Aufforderung der zweiten Instanz: das bloße Erscheinen holt die Oberfläche,
    /// eine Aktion („scannen“) wird ausgeführt. Atomar umbenannt, und in die Datei schauen wir
    /// erst, wenn sie fertig ist, sonst lesen wir den Rest des Teilstücks.</summary>
    private void AufrufLesen(string pfad)
    {
        // Created and Renamed can both fire for one file. The second call finds it already deleted
        // and stops at the existence check. If reading or parsing throws, the file is not deleted
        // and nothing happens.
        try
        {
            if (!File.Exists(pfad)) return;
            // Content that parses but is not a JSON object gives null; the window is still brought
            // forward.
            var aufruf = JsonNode.Parse(File.ReadAllText(pfad)) as JsonObject;
            // Deleted before acting, so the same request is not handled twice.
            File.Delete(pfad);
            Nachvorn();
            // Only a non-empty "aktion" is forwarded; the whole object goes to the page as d of an
            // "aufruf" event.
            if (aufruf != null && ((string?)aufruf["aktion"] ?? "") != "")
            {
                // Die Aktion geht an die Oberfläche.
                Senden(System.Text.Json.JsonSerializer.Serialize(new { e = "aufruf", d = aufruf }));
            }
        }
        catch { }
    }

    private void Lage()
    {
        var flaeche = Screen.PrimaryScreen!.WorkingArea;
        // The default is 1400×880, centred and clipped to the primary working area. For example, a
        // 1920×1040 area at 0,0 gives X 260, Y 80 and 1400×880.
        var rahmen = new Rectangle(flaeche.X + (flaeche.Width - 1400) / 2, flaeche.Y + (flaeche.Height - 880) / 2,
            Math.Min(1400, flaeche.Width), Math.Min(880, flaeche.Height));
        try
        {
            // A missing or non-integer x, y, b or h throws and keeps the default. The saved
            // rectangle is used only if it touches some screen's working area and is at least
            // 800×500.
            if (dienst.Einstellungen.Alle()["fenster"] is JsonObject f)
            {
                var gemerkt = new Rectangle((int)f["x"]!, (int)f["y"]!, (int)f["b"]!, (int)f["h"]!);
                // Nur auf einem Schirm öffnen, wo das Fenster wirklich zu sehen ist.
                if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(gemerkt))
                    && gemerkt.Width >= 800 && gemerkt.Height >= 500)
                    rahmen = gemerkt;
            }
        }
        catch { }
        Bounds = rahmen;
        // The window always starts maximised; the rectangle just set becomes the size it restores
        // to.
        WindowState = FormWindowState.Maximized;
        // Kept in step, so restoring from minimised goes back to maximised.
        vorMin = FormWindowState.Maximized;
    }

    /// <summary>
    /// Last state that was not minimised, updated on WM_SIZE; Nachvorn restores to it.
    /// </summary>
    private FormWindowState vorMin = FormWindowState.Maximized;

    private async Task Einrichten()
    {
        string? version = null;
        try { version = CoreWebView2Environment.GetAvailableBrowserVersionString(); } catch { }
        // Without a WebView2 runtime, a message box in the language from the settings offers the
        // download page, and then the app closes for real.
        if (string.IsNullOrEmpty(version))
        {
            var en = dienst.Einstellungen.Text("sprache", "de") == "en";
            if (MessageBox.Show(this,
                    en ? "LANVEDOR System Cleaner needs the Microsoft WebView2 runtime. It comes with Windows 11 and is free for Windows 10.\n\nOpen the download page now?"
                       : "LANVEDOR System Cleaner braucht die Microsoft WebView2-Laufzeit. Sie ist bei Windows 11 dabei und für Windows 10 kostenlos.\n\nJetzt die Downloadseite öffnen?",
                    "LANVEDOR System Cleaner", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Oeffnen("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            // wirklichBeenden stops Schliessen from turning this close into a hide.
            wirklichBeenden = true; Close(); return;
        }

        // Neben der exe liegen dürfen wir bei installierten Programmen nicht (Program Files
        // ist für normale Nutzer schreibgeschützt) – dann im Datenordner.
        var udf = Environment.GetEnvironmentVariable("NORRIREX_DATEN") is { Length: > 0 }
            ? Path.Combine(daten, "WebView2")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                           "LANVEDOR System Cleaner", "WebView2");
        // The argument gives the browser a language list with German first and English after it.
        var umgebung = await CoreWebView2Environment.CreateAsync(null, udf, new CoreWebView2EnvironmentOptions("--accept-lang=de-DE,de,en-US,en"));
        // This must finish before web.CoreWebView2 can be used below.
        await web.EnsureCoreWebView2Async(umgebung);

        var core = web.CoreWebView2;
        // Context menus and dev tools are on only when NORRIREX_ENTWICKLER is exactly "1".
        var entwickler = Environment.GetEnvironmentVariable("NORRIREX_ENTWICKLER") == "1";
        core.Settings.AreDefaultContextMenusEnabled = entwickler;
        core.Settings.AreDevToolsEnabled = entwickler;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;

        // Nur die App: die Adresse wird eingebettet geliefert, alles andere nicht.
        core.AddWebResourceRequestedFilter(Adresse + "*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += Datei;
        core.WebMessageReceived += Nachricht;
        // Popups never open inside the app: https targets go to the default browser and any other
        // target is dropped.
        core.NewWindowRequested += (_, e) => { e.Handled = true; if (e.Uri.StartsWith("https://")) Oeffnen(e.Uri); };
        // Navigation that leaves the app prefix is cancelled; https targets are opened externally
        // instead.
        core.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith(Adresse)) { e.Cancel = true; if (e.Uri.StartsWith("https://")) Oeffnen(e.Uri); } };

        // The filter and handlers are registered first, so Datei already answers the very first
        // request.
        core.Navigate(Adresse + "index.html");

        // Die Lizenz still auffrischen, damit ein gesperrter Schlüssel auch ein
        // längst laufendes Programm trifft; einmal am Tag.
        _ = Task.Run(async () =>
        {
            // The first check runs at once, then every 24 hours until the form is disposed; a
            // failed check is skipped and the wait still follows.
            while (!IsDisposed)
            {
                try
                {
                    var r = await dienst.Lizenz.Nachpruefen();
                    dienst.Melden("lizenz", r);
                }
                catch { }
                await Task.Delay(TimeSpan.FromHours(24));
            }
        });
    }

    private void Datei(object? s, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // The query string is not part of AbsolutePath. For example, a request for "/css/app.css"
        // gives "css/app.css", and the bare root gives index.html.
        var pfad = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
        if (pfad == "") pfad = "index.html";
        var assembly = typeof(Hauptfenster).Assembly;
        // Resource names are compared after turning backslashes into slashes, so "ui\css\app.css"
        // matches "ui/" + "css/app.css".
        var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.Replace('\\', '/') == "ui/" + pfad);
        if (name == null)
        {
            // Anything not embedded gets an empty 404.
            e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
            return;
        }
        // The content type comes from the extension only; an unknown extension is sent as
        // application/octet-stream.
        var art = Path.GetExtension(pfad).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".wav" => "audio/wav",
            ".ico" => "image/x-icon",
            _ => "application/octet-stream",
        };
        // The resource stream becomes the response body; no-store keeps the browser from caching
        // it.
        e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(
            assembly.GetManifestResourceStream(name), 200, "OK", "Content-Type: " + art + "\nCache-Control: no-store");
    }

    /// <summary>
    /// Messages that are not strings, or not valid JSON objects, are dropped silently with no
    /// answer.
    /// </summary>
    private void Nachricht(object? s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string roh;
        try { roh = e.TryGetWebMessageAsString(); } catch { return; }
        JsonObject o;
        try { o = JsonNode.Parse(roh)!.AsObject(); } catch { return; }
        var m = (string?)o["m"] ?? "";
        // Window commands are answered at once with the id and the result, e.g.
        // {"m":"fenster.max","id":7} gives {"id":7,"ok":true,"wert":{"max":...}}.
        if (m.StartsWith("fenster."))
        {
            var id = (long?)o["id"] ?? 0;
            // Cuts off the 8 characters of "fenster.".
            var w = m[8..];
            var p = o["p"] as JsonObject ?? new JsonObject();
            Senden(System.Text.Json.JsonSerializer.Serialize(new { id, ok = true, wert = Fenster(w, p) }));
            return;
        }
        // Every other call goes unchanged to Dienst on the thread pool, and the string it returns
        // is sent back.
        _ = Task.Run(async () => Senden(await dienst.Aufruf(roh)));
    }

    /// <summary>
    /// Can be called from any thread. A message that starts exactly with {"e":"beenden" is not
    /// forwarded but ends the app. If BeginInvoke throws, the message is lost.
    /// </summary>
    private void Senden(string json)
    {
        if (IsDisposed) return;
        if (json.StartsWith("{\"e\":\"beenden\""))
        {
            try { BeginInvoke(Beenden); } catch { }
            return;
        }
        // IsDisposed is checked again because the window may close before the posted delegate
        // runs; before Einrichten finishes, CoreWebView2 is null and the message is dropped.
        try { BeginInvoke(() => { if (!IsDisposed) web.CoreWebView2?.PostWebMessageAsString(json); }); }
        catch { }
    }

    /// <summary>
    /// Every command returns the current maximised state, except "bereit", which also returns admin
    /// and the held start call.
    /// </summary>
    private object Fenster(string was, JsonObject p)
    {
        switch (was)
        {
            case "bereit":
                bereit = true;
                // The start call is handed out once; a later "bereit", such as after a reload,
                // gets null.
                var aufruf = ersterAufruf;
                ersterAufruf = null;
                return new { max = WindowState == FormWindowState.Maximized, admin, aufruf };
            case "min": WindowState = FormWindowState.Minimized; break;
            case "max": WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; break;
            // Close goes through Schliessen, so it may only hide the window.
            case "zu": Close(); break;
            case "beenden": Beenden(); break;
            case "ziehen": Systemschleife(HTCAPTION); break;
            case "groesse":
                var rand = (string?)p["r"];
                // Maps edge and corner letters to hit-test codes for Systemschleife; an unknown
                // value gives 0, which Systemschleife ignores.
                var teil = rand switch { "l" => 10, "r" => 11, "o" => 12, "lo" => 13, "ro" => 14, "u" => 15, "lu" => 16, "ru" => 17, _ => 0 };
                Systemschleife(teil);
                break;
            case "farbe":
                var a = (string?)p["akzent"];
                if (!string.IsNullOrEmpty(a))
                {
                    akzent = Farbe(a);
                    // The accent is stored only when it changed, while hgFarbe is written on every
                    // call.
                    if (dienst.Einstellungen.Text("akzentFarbe", "") != a)
                        dienst.Einstellungen.Setzen("akzentFarbe", a);
                }
                var hg = (string?)p["hg"] ?? "#070d16";
                BackColor = Farbe(hg);
                web.DefaultBackgroundColor = BackColor;
                dienst.Einstellungen.Setzen("hgFarbe", hg);
                break;
        }
        return new { max = WindowState == FormWindowState.Maximized };
    }

    private void Systemschleife(int ht)
    {
        // Releases the WebView2's mouse capture and fakes a left button press on the given
        // non-client area, so Windows runs its own move or size loop. Resizing is refused while
        // maximised; dragging is not.
        if (ht == 0 || (WindowState == FormWindowState.Maximized && ht != HTCAPTION)) return;
        ReleaseCapture();
        SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)ht, IntPtr.Zero);
    }

    // Randloses Fenster: Rand und Schatten lassen, Titelbalken weg.
    protected override void OnHandleCreated(EventArgs e)
    {
        // Sets a DWM attribute and extends the frame one pixel into the top of the client area.
        // Together with the WM_NCCALCSIZE handling, the client area covers the whole window.
        base.OnHandleCreated(e);
        int r = 2;
        DwmSetWindowAttribute(Handle, 33, ref r, 4);
        var raender = new Raender { l = 0, r = 0, o = 1, u = 0 };
        DwmExtendFrameIntoClientArea(Handle, ref raender);
    }

    protected override void WndProc(ref Message m)
    {
        // Answering 0 without calling base makes the client area the whole window rectangle. When
        // maximised, the first rectangle at LParam is shrunk on each side by the frame and padding
        // metrics, so the content stays on screen.
        if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
        {
            if (IsZoomed(Handle))
            {
                // Rechteck's field order (left, top, right, bottom) must match the rectangle
                // Windows passes here.
                var r = Marshal.PtrToStructure<Rechteck>(m.LParam);
                int rx = GetSystemMetrics(32) + GetSystemMetrics(92), ru = GetSystemMetrics(33) + GetSystemMetrics(92);
                r.l += rx; r.r -= rx; r.o += ru; r.u -= ru;
                Marshal.StructureToPtr(r, m.LParam, false);
            }
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
        // Checked after base has run, so WindowState already shows the new state.
        if (m.Msg == WM_SIZE && WindowState != FormWindowState.Minimized) vorMin = WindowState;
        if (m.Msg == WM_SIZE && bereit)
            Senden(System.Text.Json.JsonSerializer.Serialize(new { e = "fenster", d = new { max = WindowState == FormWindowState.Maximized } }));
    }

    // ===== Nachvorn, Infobereich, Schließen, Symbol =====

    private void Nachvorn()
    {
        // Shows the window, puts the taskbar entry back, restores a minimised window to vorMin,
        // and issues a show command chosen by IsZoomed.
        Show();
        ShowInTaskbar = true;
        if (WindowState == FormWindowState.Minimized) WindowState = vorMin;
        ShowWindow(Handle, IsZoomed(Handle) ? 3 : 9);
        // Switching TopMost on and off raises the window above others without leaving it topmost.
        TopMost = true; TopMost = false;
        SetForegroundWindow(Handle);
        Activate(); BringToFront();
    }

    private void Infobereich()
    {
        // Uses the small-icon size of the system; the generic application icon is the fallback.
        try { symbol.Icon = Symbol(SystemInformation.SmallIconSize.Width); } catch { symbol.Icon = SystemIcons.Application; }
        symbol.Text = "LANVEDOR System Cleaner";
        var menue = Menue.Neu(menueFarben);
        // The menu is rebuilt on every opening, so language, colours and schedule text are
        // current.
        menue.Opening += (_, _) =>
        {
            var en = dienst.Einstellungen.Text("sprache", "de") == "en";
            menueFarben.Hg = BackColor;
            menueFarben.Akzent = akzent;
            menue.Items.Clear();
            menue.Items.Add(Menue.Eintrag(en ? "Open LANVEDOR System Cleaner" : "LANVEDOR System Cleaner öffnen", (_, _) => Nachvorn(), fett: true));
            menue.Items.Add(Menue.Eintrag(en ? "Scan now" : "Jetzt scannen", (_, _) => Seite("scannen")));
            menue.Items.Add(Menue.Eintrag(en ? "Large files" : "Große Dateien", (_, _) => Seite("gross")));
            menue.Items.Add(Menue.Eintrag(en ? "Duplicate files" : "Doppelte Dateien", (_, _) => Seite("doppelt")));
            menue.Items.Add(new ToolStripSeparator());
            menue.Items.Add(Menue.Eintrag(ZeitplanText(en), (_, _) => Seite("zeitplan")));
            menue.Items.Add(new ToolStripSeparator());
            menue.Items.Add(Menue.Eintrag(en ? "Check for updates" : "Nach Updates suchen", (_, _) => Seite("update")));
            menue.Items.Add(Menue.Eintrag(en ? "Settings" : "Einstellungen", (_, _) => Seite("einstellungen")));
            menue.Items.Add(Menue.Eintrag(en ? "Help" : "Hilfe", (_, _) => Seite("hilfe")));
            menue.Items.Add(new ToolStripSeparator());
            menue.Items.Add(Menue.Eintrag(en ? "Quit" : "Beenden", (_, _) => Beenden()));
        };
        // Gives the menu one item before its first opening; Opening replaces it.
        menue.Items.Add(new ToolStripMenuItem("LANVEDOR System Cleaner"));
        symbol.ContextMenuStrip = menue;
        symbol.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                // Ein Klick öffnet; ist das Fenster schon sichtbar vorn, versteckt er es.
                if (Visible && WindowState != FormWindowState.Minimized && GetForegroundWindow() == Handle) Hide();
                else Nachvorn();
            }
        };
        symbol.Visible = true;
    }

    private string ZeitplanText(bool en)
    {
        // Checks run in order: a schedule type of "aus" (or none) gives off, a missing task gives
        // the set-up prompt, and a parseable next run gives a short weekday and time. Otherwise
        // the text depends on the type.
        var info = dienst.ZeitplanInfo(false);
        var art = (string?)dienst.Einstellungen.Alle()["zeitplan"]?["art"] ?? "aus";
        if (art == "aus")
            return en ? "Schedule: off" : "Zeitplan: aus";
        if ((bool?)info["vorhanden"] != true)
            return en ? "Schedule: not set up, click to fix" : "Zeitplan: nicht eingerichtet, hier klicken";
        var kultur = en ? new System.Globalization.CultureInfo("en-US") : new System.Globalization.CultureInfo("de-DE");
        if (DateTime.TryParse((string?)info["naechster"], out var naechster))
            return (en ? "Schedule: next run " : "Zeitplan: nächster Lauf ")
                + naechster.ToString(en ? "ddd MM/dd h:mm tt" : "ddd dd.MM. HH:mm", kultur);
        return art == "anmeldung" ? (en ? "Schedule: at every sign-in" : "Zeitplan: bei jeder Anmeldung") : (en ? "Schedule: on" : "Zeitplan: an");
    }

    private async Task UpdateTakt()
    {
        // updateStunden replaces the 6-hour default; zero or less turns checks off.
        var stunden = 6.0;
        try
        {
            if (dienst.Einstellungen.Alle()["updateStunden"] is JsonValue v && v.TryGetValue<double>(out var w))
                stunden = w;
        }
        catch { }
        if (stunden <= 0 || updateLaeuft || (DateTime.Now - updateZuletzt).TotalHours < stunden) return;
        // Set before the await and cleared in finally, even when the check throws.
        updateLaeuft = true;
        try
        {
            var u = await dienst.UpdatePruefen();
            updateZuletzt = DateTime.Now;
            // Den Stand an die Oberfläche geben.
            Senden(System.Text.Json.JsonSerializer.Serialize(new { e = "update", d = u }));
            // Einmal je neuer Version ein Hinweis im Infobereich.
            var version = (string?)u["version"] ?? "";
            // updateGemeldet is set only when the balloon really shows, so a version found while
            // the window is visible is still announced once it is hidden.
            if ((bool?)u["neu"] == true && version != updateGemeldet)
            {
                // Nur melden, wenn das Fenster gerade nicht zu sehen ist.
                if (!Visible || WindowState == FormWindowState.Minimized)
                {
                    updateGemeldet = version;
                    meldungUpdate = true;
                    var en = dienst.Einstellungen.Text("sprache", "de") == "en";
                    symbol.ShowBalloonTip(8000, "LANVEDOR System Cleaner",
                        en ? "Version " + version + " is available. Click here to update."
                        : "Version " + version + " ist da. Hier klicken zum Aktualisieren.",
                        ToolTipIcon.Info);
                }
            }
        }
        catch { updateZuletzt = DateTime.Now.AddHours(-Math.Max(0, stunden - 0.5)); }
        finally { updateLaeuft = false; }
    }

    private void Seite(string was)
    {
        // Shows the window first, then tells the page which page to open.
        Nachvorn();
        Senden(System.Text.Json.JsonSerializer.Serialize(new { e = "seite", d = was }));
    }

    /// <summary>Das ✕ im Randlosen schließt wie ein Programm im Infobereich: es verschwindet,
    /// läuft im Hintergrund weiter, und beim ersten Mal sagt die Sprechblase, wo es hingegangen ist.</summary>
    private void Schliessen(object? s, FormClosingEventArgs e)
    {
        // Only user closes are turned into hiding, and only while the imHintergrund switch
        // (default on) holds; the bounds are saved before hiding.
        if (!wirklichBeenden && e.CloseReason == CloseReason.UserClosing && dienst.Schalter("imHintergrund", true))
        {
            e.Cancel = true;
            LageMerken();
            Hide();
            // The hint appears once ever through the stored trayGezeigt, and once per session
            // through symbolHinweis.
            if (!symbolHinweis && !dienst.Schalter("trayGezeigt", false))
            {
                symbolHinweis = true;
                dienst.Einstellungen.Setzen("trayGezeigt", true);
                var en = dienst.Einstellungen.Text("sprache", "de") == "en";
                // Cleared so that clicking this balloon does not open the update page.
                meldungUpdate = false;
                symbol.ShowBalloonTip(5000, "LANVEDOR System Cleaner",
                    en ? "LANVEDOR System Cleaner keeps running here in the background. Right-click the icon to quit."
                    : "LANVEDOR System Cleaner läuft hier im Hintergrund weiter. Rechtsklick auf das Symbol zum Beenden.",
                    ToolTipIcon.Info);
            }
            return;
        }
        // A real close: the tray icon is removed and disposed, and the watcher is disposed. A
        // hidden window already saved its bounds when it was hidden.
        symbol.Visible = false; symbol.Dispose(); aufrufe?.Dispose();
        if (Visible) LageMerken();
    }

    public void Beenden()
    {
        // Without this flag, Schliessen would only hide the window.
        wirklichBeenden = true;
        symbol.Visible = false;
        Close();
    }

    private void LageMerken()
    {
        try
        {
            // Nothing is saved while minimised. A maximised window stores RestoreBounds, the size
            // it returns to, plus the max flag.
            if (WindowState == FormWindowState.Minimized) return;
            var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            dienst.Einstellungen.Setzen("fenster", new JsonObject { ["x"] = r.X, ["y"] = r.Y, ["b"] = r.Width, ["h"] = r.Height, ["max"] = WindowState == FormWindowState.Maximized });
        }
        catch { }
    }

    // ===== IHost =====
    public string Exe => Application.ExecutablePath;

    public void Oeffnen(string ziel)
    {
        // Shell execute opens web addresses in the default browser and files with their associated
        // program; failures are ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ziel) { UseShellExecute = true }); } catch { }
    }

    public void Autostart(bool an) => WindowsEinbindung.Autostart(an);
    public bool AutostartAn => WindowsEinbindung.AutostartAn;

    public bool Admin => admin;

    /// <summary>Ein Ordner zum Wählen, mit dem Vorschlag als Ausgangspunkt.</summary>
    public string? OrdnerWaehlen(string vorschlag) => (string?)Invoke(() =>
    {
        // Invoke runs the dialog on the UI thread and blocks the caller until it closes, so worker
        // threads get the choice back directly; cancelling gives null.
        using var dialog = new FolderBrowserDialog { Description = "LANVEDOR System Cleaner", ShowNewFolderButton = true };
        // The suggestion is used only if it names an existing folder.
        try { if (vorschlag != "" && Directory.Exists(vorschlag)) dialog.SelectedPath = vorschlag; } catch { }
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
    });

    // ===== Symbol =====
    internal static Icon Symbol(int groesse)
    {
        // A size above 0 picks the closest image of that size from the embedded icon, and 0 takes
        // its default. Without the resource, the executable's own icon is used.
        using var s = typeof(Hauptfenster).Assembly.GetManifestResourceStream("lanvedor-system-cleaner.ico");
        return s != null ? (groesse > 0 ? new Icon(s, new Size(groesse, groesse)) : new Icon(s))
            : Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
    }

    // ===== Fensterkante randlos =====
    [StructLayout(LayoutKind.Sequential)] private struct Rechteck { public int l, o, r, u; }

    /// <summary>
    /// The field order left, right, top, bottom must match what DwmExtendFrameIntoClientArea reads;
    /// only the top margin is set, to 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Raender { public int l, r, o, u; }

    /// <summary>
    /// Win32 calls behind the borderless window: dragging and resizing, frame sizes, maximised
    /// state, DWM frame and bringing the window forward.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int i);
    [DllImport("user32.dll")] private static extern bool IsZoomed(IntPtr h);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int wert, int groesse);
    [DllImport("dwmapi.dll")] private static extern int DwmExtendFrameIntoClientArea(IntPtr h, ref Raender r);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int befehl);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();

    /// <summary>
    /// Standard Win32 message and hit-test values matching these names.
    /// </summary>
    private const int WM_NCCALCSIZE = 0x83;
    private const int WM_NCLBUTTONDOWN = 0xA1;
    private const int HTCAPTION = 2;
    private const int WM_SIZE = 0x05;
}
