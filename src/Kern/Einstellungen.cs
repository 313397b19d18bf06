using System.Text.Json.Nodes;

namespace NorriRex.Kern;

/// <summary>Die Einstellungen: eine JSON-Datei im Datenordner, bei jeder Änderung gleich gespeichert.
/// Mehrere Threads greifen zu, darum geht alles unter einer Sperre.</summary>
public sealed class Einstellungen
{
    private readonly string datei;
    private readonly JsonObject werte;

    public Einstellungen(string daten)
    {
        datei = Path.Combine(daten, "einstellungen.json");
        try { werte = JsonNode.Parse(File.ReadAllText(datei)) as JsonObject ?? []; }
        catch { werte = []; }
    }

    public string Text(string schluessel, string vorgabe)
    {
        lock (werte) return werte[schluessel] is JsonValue v && v.TryGetValue<string>(out var s) ? s : vorgabe;
    }

    /// <summary>Eine Kopie aller Werte.</summary>
    public JsonObject Alle()
    {
        lock (werte) return JsonNode.Parse(werte.ToJsonString())!.AsObject();
    }

    public void Setzen(string schluessel, JsonNode? wert)
    {
        lock (werte)
        {
            werte[schluessel] = wert?.DeepClone();
            File.WriteAllText(datei, werte.ToJsonString());
        }
    }
}
