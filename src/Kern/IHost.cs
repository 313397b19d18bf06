namespace NorriRex.Kern;

/// <summary>Was der Dienst vom Fenster braucht, das ihn trägt.</summary>
public interface IHost
{
    string Exe { get; }
    void Oeffnen(string ziel);
    void Autostart(bool an);
    bool AutostartAn { get; }
    string? OrdnerWaehlen(string vorschlag);
}
