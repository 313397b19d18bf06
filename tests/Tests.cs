/*
 * Drives the program end to end through App to test window, cleaning, schedule and update
 * behaviour. Dienst is called directly, in-process, where only a calculation or a single check is
 * under test. Each test owns its own App, so ports, folders and processes stay separate and are
 * removed afterwards.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json.Nodes;
using NorriRex.Kern;
using Xunit;

namespace NorriRex.Tests;

public class FensterTests
{
    [Fact]
    public async Task Farben_und_Einstellungen_bleiben_ueber_einen_Neustart()
    {
        using var app = new App();
        var p = await app.Oeffnen();
        await app.Ruf("fenster.bereit");
        await app.Ruf("fenster.farbe", new() { ["akzent"] = "#ff0000", ["hg"] = "#ffffff" });
        await app.Ruf("setzen", new() { ["k"] = "sprache", ["v"] = "en" });
        await app.Ruf("setzen", new() { ["k"] = "autostart", ["v"] = true });
        // An unknown message name must come back with ok set to false, which Ruf turns into an
        // exception.
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.Ruf("gibt.es.nicht"));
        // This call does not wait, because the program exits. The second start reuses the same
        // port and data folder, so the values it reports must come from the saved settings.
        await app.Ruf("fenster.beenden", warten: false);
        Assert.True(p.WaitForExit(20000));

        await app.Oeffnen();
        var e = (await app.Ruf("einstellungen"))!;
        Assert.Equal(("#ff0000", "#ffffff", "en", true), ((string?)e["akzentFarbe"], (string?)e["hgFarbe"], (string?)e["sprache"], (bool)e["autostart"]!));
        await app.Ruf("setzen", new() { ["k"] = "autostart", ["v"] = false });
        Assert.False((bool)(await app.Ruf("einstellungen"))!["autostart"]!);
    }

    [Fact]
    public async Task Schliessen_versteckt_und_behaelt_die_Lage()
    {
        using var app = new App();
        // These are the preset window bounds. After fenster.zu the file must still hold them
        // unchanged, next to trayGezeigt, while the process keeps running.
        File.WriteAllText(app.Pfad("daten/einstellungen.json"), """{"fenster":{"x":50,"y":40,"b":1000,"h":700}}""");
        var p = await app.Oeffnen();
        await app.Ruf("fenster.bereit");
        await app.Ruf("fenster.zu");
        await Task.Delay(500);
        Assert.False(p.HasExited);
        var e = JsonNode.Parse(File.ReadAllText(app.Pfad("daten/einstellungen.json")))!;
        Assert.True((bool)e["trayGezeigt"]!);
        Assert.Equal((50, 40, 1000, 700), ((int)e["fenster"]!["x"]!, (int)e["fenster"]!["y"]!, (int)e["fenster"]!["b"]!, (int)e["fenster"]!["h"]!));
    }

    [Fact]
    public async Task Zweiter_Start_gibt_die_Aktion_an_den_ersten()
    {
        using var app = new App();
        var p = await app.Oeffnen("--aktion scannen");
        Assert.Equal("scannen", (string?)(await app.Ruf("fenster.bereit"))!["aufruf"]!["aktion"]);
        // The second process, given the same port and data folder, must exit within 20 seconds.
        // The first process then receives the action as an aufruf event.
        Assert.True(app.Starten("--aktion scannen").WaitForExit(20000));
        var aufruf = await app.Warten(o => (string?)o["e"] == "aufruf");
        Assert.Equal("scannen", (string?)aufruf["d"]!["aktion"]);
        Assert.False(p.HasExited);
    }
}

public class ReinigungTests
{
    [Fact]
    public async Task Scannen_zaehlt_und_Reinigen_laesst_Gesperrtes_liegen()
    {
        using var app = new App();
        // HOME is the App folder, so the crash-dump folder lies inside it.
        var absturz = Directory.CreateDirectory(app.Pfad(".local/share/CrashDumps")).FullName;
        File.WriteAllText(absturz + "/a.dmp", "12345");
        File.WriteAllText(absturz + "/b.dmp", "123");
        await app.Oeffnen();
        var scan = (await app.Ruf("scannen"))!.AsArray();
        // Category index 2 holds both dumps: 5 plus 3 bytes gives 8. Index 1 is expected to be
        // empty.
        Assert.Equal((2, 8L), ((int)scan[2]!["dateien"]!, (long)scan[2]!["bytes"]!));
        Assert.Equal(0, (int)scan[1]!["dateien"]!);
        // chattr +i makes b.dmp immutable, so deleting it fails and only a.dmp goes (1 file, 5
        // bytes). The finally block clears the flag so that Dispose can delete the folder.
        Process.Start("chattr", $"+i \"{absturz}/b.dmp\"").WaitForExit();
        try
        {
            var weg = (await app.Ruf("reinigen", new() { ["kategorien"] = new JsonArray("absturz") }))!;
            Assert.Equal((1, 5L), ((int)weg["dateien"]!, (long)weg["bytes"]!));
            Assert.Equal([absturz + "/b.dmp"], Directory.GetFiles(absturz));
        }
        finally { Process.Start("chattr", $"-i \"{absturz}/b.dmp\"").WaitForExit(); }
    }

    /// <summary>
    /// Writes each file under the suche folder, creating subfolders such as u for u/b, and returns
    /// the path of suche.
    /// </summary>
    private static string Ordner(App app, params (string name, string inhalt)[] dateien)
    {
        foreach (var (name, inhalt) in dateien)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(app.Pfad("suche/" + name))!);
            File.WriteAllText(app.Pfad("suche/" + name), inhalt);
        }
        return app.Pfad("suche");
    }

    [Fact]
    public async Task Grosse_Dateien_der_Groesse_nach_loeschen_und_fehlender_Ordner()
    {
        using var app = new App();
        var ordner = Ordner(app, ("a", "1"), ("u/b", "333"), ("c", "22"));
        await app.Oeffnen();
        var liste = (await app.Ruf("gross", new() { ["ordner"] = ordner }))!.AsArray();
        // The sizes are 1, 3 and 2 bytes, so descending size gives u/b, c, a. Paths are compared
        // relative to the folder.
        Assert.Equal(["u/b", "c", "a"], liste.Select(d => ((string)d!["pfad"]!).Substring(ordner.Length + 1)));
        var weg = (await app.Ruf("loeschen", new() { ["dateien"] = new JsonArray(ordner + "/c", ordner + "/fehlt") }))!;
        // The missing file adds nothing, so only c counts, with 2 bytes. u/b sits in a subfolder,
        // so GetFiles lists only a.
        Assert.Equal((1, 2L), ((int)weg["dateien"]!, (long)weg["bytes"]!));
        Assert.Equal([ordner + "/a"], Directory.GetFiles(ordner));
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.Ruf("gross", new() { ["ordner"] = ordner + "/fehlt" }));
    }

    [Fact]
    public async Task Doppelte_nur_bei_gleichem_Inhalt_und_nicht_leer()
    {
        using var app = new App();
        var ordner = Ordner(app, ("x1", "xx"), ("u/x2", "xx"), ("y", "yy"), ("z1", "zzzz"), ("z2", "zzzz"), ("leer1", ""), ("leer2", ""));
        await app.Oeffnen();
        var gruppen = (await app.Ruf("doppelt", new() { ["ordner"] = ordner }))!.AsArray();
        // x1 and u/x2 match across folders, y has no twin, and the two empty files form no group.
        // Names are sorted within each group, and the pair of 4-byte files is expected first.
        Assert.Equal(["z1 z2", "u/x2 x1"], gruppen.Select(g => string.Join(" ", g!["dateien"]!.AsArray().Select(d => ((string)d!).Substring(ordner.Length + 1)).OrderBy(n => n))));
    }
}

public class ZeitplanTests
{
    [Fact]
    public async Task Taeglich_legt_die_Aufgabe_an_und_aus_entfernt_sie()
    {
        using var app = new App();
        await app.Oeffnen();
        var info = (await app.Ruf("zeitplan.setzen", new() { ["art"] = "taeglich", ["zeit"] = "03:15" }))!;
        Assert.True((bool)info["vorhanden"]!);
        Assert.EndsWith("T03:15:00", (string?)info["naechster"]);
        // Because PATH points to the schtasks stub, the task is expected as a file in the aufgaben
        // folder that holds the command line.
        var aufgabe = app.Pfad("aufgaben/LANVEDOR System Cleaner");
        Assert.Contains("NorriRex.exe\" --aktion scannen", File.ReadAllText(aufgabe));
        info = (await app.Ruf("zeitplan.setzen", new() { ["art"] = "aus" }))!;
        Assert.False((bool)info["vorhanden"]!);
        Assert.False(File.Exists(aufgabe));
    }

    [Fact]
    public void Naechster_Lauf_heute_wenn_die_Zeit_noch_kommt_sonst_morgen()
    {
        var um = new TimeSpan(3, 15, 0);
        Assert.Equal(new DateTime(2026, 5, 1, 3, 15, 0), Dienst.NaechsterLauf(new DateTime(2026, 5, 1, 3, 14, 0), um));
        // At 3:14 the run is due the same day. At exactly 3:15 it moves to the next day, so the
        // time must be strictly later.
        Assert.Equal(new DateTime(2026, 5, 2, 3, 15, 0), Dienst.NaechsterLauf(new DateTime(2026, 5, 1, 3, 15, 0), um));
    }

    [Fact]
    public void Fehlende_Aufgabe_ist_nicht_vorhanden()
    {
        using var app = new App();
        // Dienst is built in-process. The schedule is only saved in the settings and no task file
        // exists, so none is found.
        var dienst = new Dienst(app.Pfad("daten"), null!);
        dienst.Einstellungen.Setzen("zeitplan", new JsonObject { ["art"] = "taeglich", ["zeit"] = "03:15" });
        Assert.False((bool)dienst.ZeitplanInfo(true)["vorhanden"]!);
    }
}

public class UpdateTests
{
    [Fact]
    public async Task Lizenz_abgelehnt_Update_finden_laden_und_beenden()
    {
        using var app = new App();
        app.Server();
        var p = await app.Oeffnen();
        await app.Ruf("setzen", new() { ["k"] = "lizenz", ["v"] = "ABCD-1234" });
        // The server stub answers this key with gesperrt, and offers 9.9.9 against the running
        // 1.0.0.
        Assert.Equal("gesperrt", (string?)(await app.Ruf("lizenz"))!["stand"]);
        var u = (await app.Ruf("update"))!;
        Assert.Equal((true, "9.9.9", "1.0.0"), ((bool)u["neu"]!, (string?)u["version"], (string?)u["aktuell"]));
        // This call does not wait, because installing downloads the setup into TMPDIR and ends the
        // program.
        await app.Ruf("update.installieren", warten: false);
        Assert.True(p.WaitForExit(20000));
        Assert.True(File.Exists(app.Pfad("tmp/NorriRex-Setup-9.9.9.exe")));
    }

    [Fact]
    public void Nur_eine_hoehere_Version_ist_neu()
    {
        // The running version is 1.0.0, so only a strictly higher version counts.
        Assert.True(Dienst.Neuer("1.0.1"));
        Assert.False(Dienst.Neuer("1.0.0"));
        Assert.False(Dienst.Neuer("0.9.9"));
    }

    [Fact]
    public async Task Lizenz_ohne_Schluessel_fragt_keinen_Server()
    {
        using var app = new App();
        var dienst = new Dienst(app.Pfad("daten"), null!);
        // Nothing listens on port 1. Without a key the result is keine with no request made; with
        // a key, the HttpRequestException shows the server was contacted.
        dienst.Einstellungen.Setzen("server", "http://127.0.0.1:1/");
        Assert.Equal("keine", (string?)(await dienst.Lizenz.Nachpruefen())["stand"]);
        dienst.Einstellungen.Setzen("lizenz", "ABCD-1234");
        await Assert.ThrowsAsync<HttpRequestException>(dienst.Lizenz.Nachpruefen);
    }
}
