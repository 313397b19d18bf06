using System.Text.Json.Nodes;

namespace NorriRex.Kern;

/// <summary>Die Lizenz: der Schlüssel aus den Einstellungen, geprüft beim Server des Herstellers.</summary>
public sealed class Lizenz(Dienst dienst)
{
    /// <summary>Stand der Lizenz: "keine" ohne Schlüssel (ohne den Server zu fragen), sonst
    /// "gueltig" oder "gesperrt", wie der Server sagt.</summary>
    public async Task<JsonObject> Nachpruefen()
    {
        var schluessel = dienst.Einstellungen.Text("lizenz", "").Trim();
        if (schluessel == "") return new JsonObject { ["stand"] = "keine" };
        var antwort = JsonNode.Parse(await Dienst.Netz.GetStringAsync(dienst.Server + "lizenz.json?schluessel=" + Uri.EscapeDataString(schluessel)));
        return new JsonObject { ["stand"] = (bool?)antwort?["gueltig"] == true ? "gueltig" : "gesperrt" };
    }
}
