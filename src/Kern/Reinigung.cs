using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace NorriRex.Kern;

/// <summary>Die Reinigung: Datenmüll finden und löschen, große und doppelte Dateien suchen.</summary>
public static class Reinigung
{
    /// <summary>Die Arten von Datenmüll und ihre Ordner.</summary>
    internal static Dictionary<string, string> Kategorien()
    {
        var lokal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new()
        {
            ["temp"] = Path.GetTempPath(),
            ["browser"] = Path.Combine(lokal, "Microsoft", "Windows", "INetCache"),
            ["absturz"] = Path.Combine(lokal, "CrashDumps"),
        };
    }

    /// <summary>Alle Dateien unter einem Ordner. Was sich nicht lesen lässt, wird übersprungen,
    /// ein fehlender Ordner hat keine Dateien.</summary>
    internal static IEnumerable<FileInfo> Dateien(string ordner)
    {
        var offen = new Stack<string>();
        offen.Push(ordner);
        while (offen.Count > 0)
        {
            var o = offen.Pop();
            FileInfo[] dateien;
            try
            {
                dateien = new DirectoryInfo(o).GetFiles();
                foreach (var u in Directory.GetDirectories(o)) offen.Push(u);
            }
            catch { continue; }
            foreach (var d in dateien) yield return d;
        }
    }

    public static JsonArray Scannen() => new(Kategorien().Select(k =>
    {
        var dateien = Dateien(k.Value).ToList();
        return (JsonNode)new JsonObject { ["name"] = k.Key, ["dateien"] = dateien.Count, ["bytes"] = dateien.Sum(d => d.Length) };
    }).ToArray());

    public static JsonObject Reinigen(IEnumerable<string> namen)
    {
        var kategorien = Kategorien();
        return Loeschen(namen.Where(kategorien.ContainsKey).SelectMany(n => Dateien(kategorien[n])).Select(d => d.FullName).ToList());
    }

    /// <summary>Löscht die Dateien; was in Gebrauch, gesperrt oder schon weg ist, bleibt außen vor.</summary>
    public static JsonObject Loeschen(IEnumerable<string> pfade)
    {
        long dateien = 0, bytes = 0;
        foreach (var pfad in pfade)
        {
            try
            {
                var laenge = new FileInfo(pfad).Length;
                File.Delete(pfad);
                dateien++;
                bytes += laenge;
            }
            catch { }
        }
        return new JsonObject { ["dateien"] = dateien, ["bytes"] = bytes };
    }

    private static List<FileInfo> Vorhanden(string ordner) => Directory.Exists(ordner)
        ? Dateien(ordner).ToList()
        : throw new DirectoryNotFoundException("Ordner nicht gefunden: " + ordner);

    /// <summary>Die größten Dateien unter dem Ordner, höchstens 50, die größte zuerst.</summary>
    public static JsonArray Gross(string ordner) => new(Vorhanden(ordner).OrderByDescending(d => d.Length).Take(50)
        .Select(d => (JsonNode)new JsonObject { ["pfad"] = d.FullName, ["bytes"] = d.Length }).ToArray());

    /// <summary>Gruppen von Dateien gleichen Inhalts: erst gleiche Länge, dann gleicher SHA-256.
    /// Leere Dateien zählen nicht; die Gruppe, die am meisten Platz verschwendet, zuerst.</summary>
    public static JsonArray Doppelt(string ordner)
    {
        using var sha = SHA256.Create();
        string Pruefsumme(FileInfo d)
        {
            try { using var s = d.OpenRead(); return Convert.ToBase64String(sha.ComputeHash(s)); }
            catch { return d.FullName; }
        }
        var gruppen = Vorhanden(ordner).Where(d => d.Length > 0).GroupBy(d => d.Length).Where(g => g.Count() > 1)
            .SelectMany(g => g.GroupBy(Pruefsumme).Where(h => h.Count() > 1))
            .OrderByDescending(g => g.First().Length * (g.Count() - 1));
        return new(gruppen.Select(g => (JsonNode)new JsonObject
        {
            ["bytes"] = g.First().Length,
            ["dateien"] = new JsonArray(g.Select(d => (JsonNode)d.FullName).ToArray()),
        }).ToArray());
    }
}
