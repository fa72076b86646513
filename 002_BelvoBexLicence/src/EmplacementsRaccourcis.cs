using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace BelvoBex.Licence;

/// <summary>Les emplacements des raccourcis à poser ou retirer.</summary>
/// <param name="Dossiers">Chaque dossier où chercher, avec sa marque d'exclusion.</param>
public sealed record EmplacementsRaccourcis(
    IReadOnlyList<(string Chemin, bool Exclus)> Dossiers,
    string Bureau,
    string Programmes,
    string Sauvegarde)
{
    /// <summary>Les dossiers d'après les dossiers connus de Windows (le poste de la personne).</summary>
    public static EmplacementsRaccourcis DeWindows()
    {
        static string D(Environment.SpecialFolder f) => Environment.GetFolderPath(f);
        // The folder that holds the user's pinned taskbar shortcuts, under roaming application
        // data.
        string barre = Path.Combine(
            D(Environment.SpecialFolder.ApplicationData), "Microsoft", "Internet Explorer",
            "Quick Launch", "User Pinned", "TaskBar");
        // Only the two Start-menu program folders, user and common, carry the exclusion mark. The
        // desktops and the taskbar do not.
        return new EmplacementsRaccourcis(
        [
            (D(Environment.SpecialFolder.DesktopDirectory), false),
            (D(Environment.SpecialFolder.CommonDesktopDirectory), false),
            (D(Environment.SpecialFolder.Programs), true),
            (D(Environment.SpecialFolder.CommonPrograms), true),
            (barre, false),
        ],
        Bureau: D(Environment.SpecialFolder.DesktopDirectory),
        Programmes: D(Environment.SpecialFolder.Programs),
        Sauvegarde: Path.Combine(
            D(Environment.SpecialFolder.LocalApplicationData), "BelvoBex", "raccourcis_origine"));
    }
}
