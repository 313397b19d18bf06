using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorriRex.Kern;

/// <summary>Der Kern hinter der Oberfläche. Die Seite ruft ihn über <see cref="Aufruf"/>, er meldet
/// sich von selbst über <see cref="Ereignis"/>.</summary>
public sealed class Dienst
{
    // Der Name der Aufgabe im Aufgabenplaner.
    private const string Aufgabe = "LANVEDOR System Cleaner";
    internal static readonly HttpClient Netz = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly IHost host;
    // Die letzte Antwort des Aufgabenplaners, ob die Aufgabe da ist.
    private bool? aufgabeDa;

    public Dienst(string daten, IHost host)
    {
        this.host = host;
        Einstellungen = new Einstellungen(daten);
        Lizenz = new Lizenz(this);
    }

    public Einstellungen Einstellungen { get; }
    public Lizenz Lizenz { get; }

    /// <summary>Ereignisse für die Seite, als JSON: {"e": name, "d": daten}.</summary>
    public event Action<string>? Ereignis;

    /// <summary>Der Server des Herstellers für Updates und Lizenzen.</summary>
    internal string Server => Einstellungen.Text("server", "https://update.lanvedor-system-cleaner.app/").TrimEnd('/') + "/";

    internal static Version Eigene => typeof(Dienst).Assembly.GetName().Version!;

    // "e" steht vorn: Hauptfenster.Senden erkennt "beenden" daran.
    public void Melden(string e, object? d) => Ereignis?.Invoke(JsonSerializer.Serialize(new { e, d }));

    public bool Schalter(string schluessel, bool vorgabe)
        => Einstellungen.Alle()[schluessel] is JsonValue v && v.TryGetValue<bool>(out var an) ? an : vorgabe;

    /// <summary>Eine Nachricht der Seite, {"m": name, "id": n, "p": {...}}; die Antwort trägt dieselbe id.</summary>
    public async Task<string> Aufruf(string roh)
    {
        long id = 0;
        try
        {
            var o = JsonNode.Parse(roh)!.AsObject();
            id = (long?)o["id"] ?? 0;
            var p = o["p"] as JsonObject ?? [];
            string Text(string k) => (string?)p[k] ?? "";
            List<string> Liste(string k) => (p[k] as JsonArray ?? []).Select(x => (string)x!).ToList();
            JsonNode? wert = null;
            switch ((string?)o["m"])
            {
                case "einstellungen":
                    var alle = Einstellungen.Alle();
                    alle["autostart"] = host.AutostartAn;
                    alle["version"] = Eigene.ToString(3);
                    wert = alle;
                    break;
                case "setzen":
                    if (Text("k") == "autostart") host.Autostart((bool)p["v"]!);
                    else Einstellungen.Setzen(Text("k"), p["v"]);
                    break;
                case "ordner": wert = host.OrdnerWaehlen(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)); break;
                case "oeffnen": host.Oeffnen(Text("ziel")); break;
                case "scannen": wert = Reinigung.Scannen(); break;
                case "reinigen": wert = Reinigung.Reinigen(Liste("kategorien")); break;
                case "gross": wert = Reinigung.Gross(Text("ordner")); break;
                case "doppelt": wert = Reinigung.Doppelt(Text("ordner")); break;
                case "loeschen": wert = Reinigung.Loeschen(Liste("dateien")); break;
                case "zeitplan": wert = ZeitplanInfo(true); break;
                case "zeitplan.setzen": wert = ZeitplanSetzen(Text("art"), Text("zeit")); break;
                case "update": wert = await UpdatePruefen(); break;
                case "update.installieren": await UpdateInstallieren(); break;
                case "lizenz": wert = await Lizenz.Nachpruefen(); break;
                default: throw new InvalidOperationException("Unbekannter Aufruf: " + o["m"]);
            }
            return new JsonObject { ["id"] = id, ["ok"] = true, ["wert"] = wert }.ToJsonString();
        }
        catch (Exception f)
        {
            return new JsonObject { ["id"] = id, ["ok"] = false, ["fehler"] = f.Message }.ToJsonString();
        }
    }

    // ===== Zeitplan: eine Aufgabe im Aufgabenplaner startet das Programm mit --aktion scannen =====

    public void ZeitplanPruefen() => Melden("zeitplan", ZeitplanInfo(true));

    /// <summary>Art und Zeit des Zeitplans, ob die Aufgabe da ist und wann sie als Nächstes läuft.
    /// Nur <paramref name="frisch"/> fragt den Aufgabenplaner neu.</summary>
    public JsonObject ZeitplanInfo(bool frisch)
    {
        var z = Einstellungen.Alle()["zeitplan"];
        var art = (string?)z?["art"] ?? "aus";
        var zeit = (string?)z?["zeit"] ?? "";
        if (frisch || aufgabeDa == null) aufgabeDa = Schtasks($"/Query /TN \"{Aufgabe}\"") == 0;
        var info = new JsonObject { ["art"] = art, ["zeit"] = zeit, ["vorhanden"] = aufgabeDa };
        if (art == "taeglich" && TimeSpan.TryParse(zeit, out var um))
            info["naechster"] = NaechsterLauf(DateTime.Now, um).ToString("s");
        return info;
    }

    /// <summary>Heute zu der Zeit, wenn sie noch kommt, sonst morgen.</summary>
    internal static DateTime NaechsterLauf(DateTime jetzt, TimeSpan um)
        => jetzt.Date + um > jetzt ? jetzt.Date + um : jetzt.Date.AddDays(1) + um;

    private JsonObject ZeitplanSetzen(string art, string zeit)
    {
        Einstellungen.Setzen("zeitplan", new JsonObject { ["art"] = art, ["zeit"] = zeit });
        if (art == "aus") Schtasks($"/Delete /F /TN \"{Aufgabe}\"");
        else if (Schtasks($"/Create /F /TN \"{Aufgabe}\" /SC {(art == "anmeldung" ? "ONLOGON" : "DAILY /ST " + zeit)} /TR \"\\\"{host.Exe}\\\" --aktion scannen\"") != 0)
            throw new InvalidOperationException("Der Aufgabenplaner hat die Aufgabe nicht angelegt.");
        return ZeitplanInfo(true);
    }

    /// <summary>Ruft schtasks und gibt seinen Rückgabewert; -1, wenn es nicht startet.</summary>
    private static int Schtasks(string argumente)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("schtasks", argumente) { UseShellExecute = false, CreateNoWindow = true })!;
            p.WaitForExit();
            return p.ExitCode;
        }
        catch { return -1; }
    }

    // ===== Updates =====

    /// <summary>Liest update.json vom Server: ob es eine neuere Version gibt, und wo ihr Installer liegt.</summary>
    public async Task<JsonObject> UpdatePruefen()
    {
        var u = JsonNode.Parse(await Netz.GetStringAsync(Server + "update.json"))!;
        var version = (string)u["version"]!;
        return new JsonObject { ["neu"] = Neuer(version), ["version"] = version, ["aktuell"] = Eigene.ToString(3), ["datei"] = Server + (string?)u["datei"] };
    }

    internal static bool Neuer(string version) => Version.Parse(version) > Eigene;

    /// <summary>Lädt den Installer ins Temp-Verzeichnis, startet ihn und beendet das Programm.</summary>
    private async Task UpdateInstallieren()
    {
        var datei = (string)(await UpdatePruefen())["datei"]!;
        var ziel = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(datei).LocalPath));
        File.WriteAllBytes(ziel, await Netz.GetByteArrayAsync(datei));
        host.Oeffnen(ziel);
        Melden("beenden", null);
    }
}
