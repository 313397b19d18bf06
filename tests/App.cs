/*
 * Runs one copy of the program per test under Mono, each with its own port and temporary folder,
 * and talks to it the way the page does. Starten sets environment variables so that data, home,
 * temp and scheduled-task files stay inside that folder. Oeffnen waits until the page is served,
 * Ruf posts a message, and Warten long-polls the stub's /_webview queue for replies. Dispose kills
 * every started process and deletes the folder.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json.Nodes;
using Xunit;

namespace NorriRex.Tests;

/// <summary>Das Programm als eigener Prozess unter Mono, in einem eigenen Ordner (Daten, HOME, TMPDIR),
/// angesprochen, wie die Seite es tut: über die WebView2-Attrappe auf 127.0.0.1.</summary>
public sealed class App : IDisposable
{
    /// <summary>
    /// This counter is shared by all instances, and Interlocked.Increment gives each instance the
    /// next value, so parallel tests never share a listener. The first instance gets 18471.
    /// </summary>
    private static int port = 18470;
    private static readonly string Hier = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(Hier, "../../../../stubs"));
    public readonly string Ordner = Path.Combine(Path.GetTempPath(), "norrirex-" + Guid.NewGuid().ToString("N"));
    private readonly int eigenerPort = Interlocked.Increment(ref port);
    private readonly HttpClient netz = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly List<Process> prozesse = [];
    private readonly List<JsonNode> eingang = [];
    private int id;

    public App() => Directory.CreateDirectory(Pfad("daten"));

    public string Pfad(string name) => Path.Combine(Ordner, name);
    private string Adresse => "http://127.0.0.1:" + eigenerPort + "/";

    public Process Starten(string datei, string argumente)
    {
        var info = new ProcessStartInfo(datei, argumente) { UseShellExecute = false, RedirectStandardOutput = true };
        Directory.CreateDirectory(Pfad("tmp"));
        // Putting stubs/schtasks first in PATH makes the program find the stub before any other
        // schtasks. NORRIREX_PORT tells the WebView2 stub which port to listen on.
        foreach (var (k, v) in new[] { ("NORRIREX_DATEN", Pfad("daten")), ("NORRIREX_PORT", eigenerPort.ToString()), ("NORRIREX_AUFGABEN", Pfad("aufgaben")),
            ("HOME", Ordner), ("TMPDIR", Pfad("tmp")), ("LD_LIBRARY_PATH", Hier), ("PATH", Stubs + "/schtasks:" + Environment.GetEnvironmentVariable("PATH")) })
            info.EnvironmentVariables[k] = v;
        var p = Process.Start(info)!;
        prozesse.Add(p);
        return p;
    }

    public Process Starten(string argumente = "") => Starten("mono", $"\"{Path.Combine(Hier, "NorriRex.exe")}\" {argumente}");

    /// <summary>Startet das Programm und lädt die Seite.</summary>
    public async Task<Process> Oeffnen(string argumente = "")
    {
        var p = Starten(argumente);
        // The stub's Navigate prints this line, so reading it waits for navigation. The index page
        // must then contain the injected window.chrome script.
        Assert.StartsWith("Oberfläche:", await p.StandardOutput.ReadLineAsync());
        Assert.Contains("window.chrome", await netz.GetStringAsync(Adresse + "index.html"));
        return p;
    }

    /// <summary>Der Server des Herstellers als Attrappe (stubs/server), eingetragen in den Einstellungen.</summary>
    public void Server()
    {
        // The server stub listens on the app port plus 500 (18971 for 18471), and the settings
        // file points the program at it.
        Starten("python3", $"-m http.server {eigenerPort + 500} --bind 127.0.0.1 --directory \"{Stubs}/server\"");
        File.WriteAllText(Pfad("daten/einstellungen.json"), $"{{\"server\":\"http://127.0.0.1:{eigenerPort + 500}/\"}}");
    }

    /// <summary>Eine Nachricht wie von der Seite; mit <paramref name="warten"/> die Antwort darauf.</summary>
    public async Task<JsonNode?> Ruf(string m, JsonObject? p = null, bool warten = true)
    {
        var n = ++id;
        await netz.PostAsync(Adresse + "_webview", new StringContent(new JsonObject { ["m"] = m, ["id"] = n, ["p"] = p }.ToJsonString()));
        if (!warten) return null;
        var antwort = await Warten(o => (int?)o["id"] == n);
        // A reply with ok set to false becomes an InvalidOperationException that carries the
        // fehler text, which is how the tests expect failures.
        return (bool)antwort["ok"]! ? antwort["wert"] : throw new InvalidOperationException((string?)antwort["fehler"]);
    }

    /// <summary>Liest, was das Programm der Seite schickt, bis eines passt.</summary>
    public async Task<JsonNode> Warten(Func<JsonNode, bool> passt)
    {
        for (var ende = DateTime.Now.AddSeconds(40); DateTime.Now < ende;)
        {
            // Each GET waits up to 20 seconds in the stub and returns a JSON array of message
            // strings, each parsed here. Messages that don't match stay in eingang for later
            // calls.
            foreach (var j in JsonNode.Parse(await netz.GetStringAsync(Adresse + "_webview"))!.AsArray())
                eingang.Add(JsonNode.Parse((string)j!)!);
            var treffer = eingang.FirstOrDefault(passt);
            if (treffer != null) { eingang.Remove(treffer); return treffer; }
        }
        throw new TimeoutException();
    }

    public void Dispose()
    {
        foreach (var p in prozesse) if (!p.HasExited) p.Kill();
        try { Directory.Delete(Ordner, true); } catch { }
    }
}
