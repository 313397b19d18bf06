/*
 * Writes or removes the program's entry in the current user's Run key and reports whether that
 * entry exists. The stored command quotes the executable path, so the command still works when the
 * path contains spaces.
 */
using Microsoft.Win32;

namespace NorriRex;

/// <summary>Autostart: das Programm im Run-Schlüssel des Benutzers, gestartet mit --tray.</summary>
internal static class WindowsEinbindung
{
    private const string Lauf = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "LANVEDOR System Cleaner";

    public static void Autostart(bool an)
    {
        using var schluessel = Registry.CurrentUser.CreateSubKey(Lauf);
        if (an) schluessel.SetValue(Name, "\"" + Application.ExecutablePath + "\" --tray");
        else schluessel.DeleteValue(Name, false);
    }

    public static bool AutostartAn
    {
        get
        {
            using var schluessel = Registry.CurrentUser.OpenSubKey(Lauf);
            // If the Run key does not exist, OpenSubKey gives null, and that counts as autostart
            // off.
            return schluessel?.GetValue(Name) != null;
        }
    }
}
