using System;
using System.IO;
using System.Linq;

namespace BelvoBex.Licence;

/// <summary>
///     Le test, hors interface, des scènes <c>XPME_*</c> : un dossier dans <c>Orthos</c>, ou une
///     ligne dans le fichier <c>Custom Scenery/scenery_packs.ini</c>.
///     <para>
///         Il regarde les deux : un pilote peut avoir le dossier sans la ligne, ou l'inverse.
///     </para>
/// </summary>
public static class ScenesXpme
{
    private const string Prefixe = "XPME_";

    // Un scenery_packs.ini d'une vraie installation pèse quelques Ko ; au-delà, on ne le lit pas.
    private const long IniOctetsMax = 8L * 1024 * 1024;

    /// <summary>
    ///     Y a-t-il des scènes <c>XPME_*</c> dans cette installation.
    /// </summary>
    /// <param name="dossierXPlane">La racine d'une installation X-Plane 12 ; un nom vide donne <c>false</c>.</param>
    /// <returns>Oui, dès qu'il y a un dossier dans <c>Orthos</c> ou un nom dans le <c>scenery_packs.ini</c>.</returns>
    public static bool Presentes(string dossierXPlane)
    {
        // A blank or null root gives false without touching the disk. The ini file is read only
        // when Orthos has no match.
        return !string.IsNullOrWhiteSpace(dossierXPlane) && (DansOrthos(dossierXPlane)
                                                          || DansLeFichierIni(dossierXPlane));
    }

    /// <summary>
    ///     Un dossier <c>XPME_*</c> dans <c>Orthos</c>.
    /// </summary>
    /// <param name="dossierXPlane">La racine d'une installation X-Plane 12.</param>
    /// <returns>Oui ; un dossier absent ou qu'on n'a pas le droit de lire répond <c>false</c>.</returns>
    public static bool DansOrthos(string dossierXPlane)
    {
        try {
            // A missing Orthos folder raises DirectoryNotFoundException, which is an IOException,
            // and so gives false.
            return Directory.EnumerateDirectories(Path.Combine(dossierXPlane, "Orthos"))
                            .Any(d => Path.GetFileName(d)
                                          .StartsWith(Prefixe, StringComparison.OrdinalIgnoreCase));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                     or NotSupportedException) {
            return false;
        }
    }

    /// <summary>
    ///     Une ligne avec le nom d'un pack <c>XPME_*</c> dans le <c>scenery_packs.ini</c>.
    /// </summary>
    /// <param name="dossierXPlane">La racine d'une installation X-Plane 12.</param>
    /// <returns>
    ///     Oui ; un fichier trop gros pour être lu, illisible, ou absent donne <c>false</c>.
    /// </returns>
    public static bool DansLeFichierIni(string dossierXPlane)
    {
        string chemin = Path.Combine(dossierXPlane, "Custom Scenery", "scenery_packs.ini");
        try {
            using FileStream flux = new(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // The size is checked before reading, so an oversized file is never read line by line.
            if (flux.Length > IniOctetsMax) {
                return false;
            }
            using StreamReader lecture = new(flux);
            while (lecture.ReadLine() is { } ligne) {
                if (LigneNommeXpme(ligne)) {
                    return true;
                }
            }
            return false;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or
                                         NotSupportedException) {
            return false;
        }
    }

    /// <summary>
    ///     Les deux noms reconnus par X-Plane : <c>SCENERY_PACK</c> et <c>SCENERY_PACK_DISABLED</c>.
    ///     Une ligne désactivée compte aussi.
    /// </summary>
    /// <param name="ligne">Une ligne du fichier.</param>
    /// <returns>Oui si un élément du chemin commence par <c>XPME_</c>.</returns>
    public static bool LigneNommeXpme(string ligne)
    {
        string l = ligne.Trim();
        if (!l.StartsWith("SCENERY_PACK", StringComparison.Ordinal) || l.Length == "SCENERY_PACK".Length
         || !char.IsWhiteSpace(l["SCENERY_PACK".Length])) {
            return false;
        }
        // Every path element is tested, not just the last one, with either separator.
        // "SCENERY_PACK Custom Scenery/XPME_Alps/" matches through "XPME_Alps". Case is ignored.
        return l["SCENERY_PACK".Length..]
              .Split(['/', '\\'])
              .Any(e => e.Trim()
                         .StartsWith(Prefixe, StringComparison.OrdinalIgnoreCase));
    }
}
