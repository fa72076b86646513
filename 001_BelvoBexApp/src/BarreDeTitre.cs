using System.Runtime.InteropServices;
using System.Windows;

namespace BelvoBex.App;

/// <summary>
/// La barre de titre reprend la nuance nocturne de la feuille : mode sombre, couleurs du fond,
/// du texte et du bord de la fenêtre.
/// </summary>
internal static class BarreDeTitre
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint fenetre, int attribut, ref int valeur, int taille);

    private const int ModeSombreAvant20H1 = 19;
    private const int ModeSombre = 20;
    private const int CouleurBord = 34;
    private const int CouleurBarre = 35;

    private const int CouleurTexte = 36;

    /// <summary>Tant que la fenêtre n'a pas encore de handle, rien ne change.</summary>
    public static void Appliquer(Window w)
    {
        var h = new System.Windows.Interop.WindowInteropHelper(w).Handle;

        // There is no handle before the window is initialised; the caller must call this again
        // later.
        if (h == nint.Zero) return;

        // Older Windows builds reject this attribute number, hence the older one as a fallback.
        if (!Regler(h, ModeSombre, 1))
            Regler(h, ModeSombreAvant20H1, 1);

        // Failures are ignored: on systems without these attributes the default bar stays.
        Regler(h, CouleurBarre, Bgr(6, 20, 33));    // --nuit-fond
        Regler(h, CouleurTexte, Bgr(238, 248, 255)); // --nuit-texte
        Regler(h, CouleurBord, Bgr(22, 81, 107));    // --nuit-bord-actif
    }

    private static bool Regler(nint h, int attribut, int valeur)
        => DwmSetWindowAttribute(h, attribut, ref valeur, 4) == 0;

    /// <summary>COLORREF : bleu, vert puis rouge.</summary>
    private static int Bgr(byte r, byte g, byte b) => r | g << 8 | b << 16;

}
