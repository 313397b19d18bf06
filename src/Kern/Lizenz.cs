using System.Text.Json.Nodes;

namespace NorriRex.Kern;

public sealed class Lizenz(Dienst dienst)
{
    /// <summary>"keine" ohne Schlüssel (ohne den Server zu fragen), sonst "gueltig" oder "gesperrt", wie der Server sagt.</summary>
    public async Task<JsonObject> Nachpruefen()
    {
        var schluessel = dienst.Einstellungen.Text("lizenz", "").Trim();
        if (schluessel == "") return new JsonObject { ["stand"] = "keine" };
        var antwort = JsonNode.Parse(await Dienst.Netz.GetStringAsync(dienst.Server + "lizenz.json?schluessel=" + Uri.EscapeDataString(schluessel)));
        return new JsonObject { ["stand"] = (bool?)antwort?["gueltig"] == true ? "gueltig" : "gesperrt" };
    }
}
