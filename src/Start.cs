using System.Security.Principal;
using System.Text.Json.Nodes;

namespace NorriRex;

/// <summary>Der Einstieg: Datenordner, Argumente (--tray, --aktion NAME), und nur eine Instanz.</summary>
internal static class Start
{
    /// <summary>Hier legt ein zweiter Start seine Aufforderung für die laufende Instanz ab.</summary>
    public static string Aufrufordner { get; private set; } = "";

    [STAThread]
    private static void Main(string[] args)
    {
        var daten = Environment.GetEnvironmentVariable("NORRIREX_DATEN") is { Length: > 0 } d ? d
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LANVEDOR System Cleaner");
        Directory.CreateDirectory(daten);
        Aufrufordner = Path.Combine(daten, "Aufrufe");
        var i = Array.IndexOf(args, "--aktion");
        var aktion = i >= 0 && i + 1 < args.Length ? args[i + 1] : "";

        // Die Sperre auf einer Datei im Datenordner hält die laufende Instanz, solange sie lebt.
        var sperre = new FileStream(Path.Combine(daten, "instanz.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try { sperre.Lock(0, 1); }
        catch (IOException)
        {
            // Schon eine da: ihr die Aufforderung geben, erst fertig schreiben, dann umbenennen.
            Directory.CreateDirectory(Aufrufordner);
            var teil = Path.Combine(Aufrufordner, Guid.NewGuid().ToString("N"));
            File.WriteAllText(teil + ".teil", new JsonObject { ["aktion"] = aktion }.ToJsonString());
            File.Move(teil + ".teil", teil + ".json");
            return;
        }

        var admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        Application.EnableVisualStyles();
        Application.Run(new Hauptfenster(daten, args.Contains("--tray"), admin, aktion));
        GC.KeepAlive(sperre);
    }
}
