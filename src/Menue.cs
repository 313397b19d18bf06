using System.Drawing;

namespace NorriRex;

/// <summary>Das Menü im Infobereich, in den Farben der Oberfläche: Hintergrund und Akzent werden
/// vor jedem Öffnen gesetzt.</summary>
internal sealed class Menue : ProfessionalColorTable
{
    public Color Hg { get; set; }
    public Color Akzent { get; set; }

    public override Color ToolStripDropDownBackground => Hg;
    public override Color MenuBorder => Akzent;
    public override Color MenuItemBorder => Akzent;
    public override Color MenuItemSelected => Akzent;
    public override Color SeparatorDark => Akzent;

    public static ContextMenuStrip Neu(Menue farben) => new() { Renderer = new Maler(farben), ShowImageMargin = false };

    public static ToolStripMenuItem Eintrag(string text, EventHandler klick, bool fett = false)
    {
        var eintrag = new ToolStripMenuItem(text, null, klick);
        if (fett) eintrag.Font = new Font(eintrag.Font, FontStyle.Bold);
        return eintrag;
    }

    // Schrift hell auf dunklem Grund, dunkel auf hellem.
    private sealed class Maler(Menue farben) : ToolStripProfessionalRenderer(farben)
    {
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = farben.Hg.GetBrightness() < 0.5 ? Color.White : Color.Black;
            base.OnRenderItemText(e);
        }
    }
}
