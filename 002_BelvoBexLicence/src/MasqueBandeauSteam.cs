using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BelvoBex.Licence;

/// <summary>
/// Les X-Plane pour lesquels le bandeau Steam est masqué.
/// Un fichier par ordinateur, comme la licence : c'est une préférence de
/// celui qui pilote. Une liste vide ou absente = rien masqué, jamais une
/// erreur (un réglage lisible ne doit pas bloquer le logiciel). Les chemins
/// sont absolus ET normalisés, et comparés sans la casse sous Windows —
/// "F:\X-Plane 12" et "f:\x-plane 12\" sont le même X-Plane.
/// </summary>
public static class MasqueBandeauSteam
{
    public const string NomFichier = "bandeau_steam_masque.txt";
    public static string Fichier => Path.Combine(Plateforme.DossierDonnees, NomFichier);

    private static StringComparer Comparaison => OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    /// <summary>
    /// GetFullPath resolves a relative path against the current directory. Trimming the trailing
    /// separator makes "X-Plane 12\" and "X-Plane 12" one key. An invalid path throws here; only Lire catches
    /// that.
    /// </summary>
    private static string Cle(string xplane) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(xplane));

    public static HashSet<string> Lire(string? fichier = null)
    {
        var masques = new HashSet<string>(Comparaison);
        try
        {
            var chemin = fichier ?? Fichier;
            if (!File.Exists(chemin)) return masques;
            foreach (var ligne in File.ReadAllLines(chemin))
            {
                var texte = ligne.Trim();
                if (texte.Length == 0) continue;
                try { masques.Add(Cle(texte)); }
                catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
                { /* un chemin illisible n'est pas masqué — sans erreur */ }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            masques.Clear();   // illisible = rien masqué, jamais une erreur
        }
        return masques;
    }

    public static bool EstMasque(string xplane, string? fichier = null) =>
        Lire(fichier).Contains(Cle(xplane));

    public static bool Masquer(string xplane, string? fichier = null)
    {
        var masques = Lire(fichier);
        // When Add returns false the X-Plane is already hidden: nothing is written and true is
        // returned. Otherwise the result is whether the write succeeded.
        return !masques.Add(Cle(xplane)) || Ecrire(masques, fichier ?? Fichier);
    }

    public static bool Retablir(string xplane, string? fichier = null)
    {
        var masques = Lire(fichier);
        // An X-Plane that was not hidden gives true without touching the file.
        return !masques.Remove(Cle(xplane)) || Ecrire(masques, fichier ?? Fichier);
    }

    private static bool Ecrire(HashSet<string> masques, string fichier)
    {
        try
        {
            if (masques.Count == 0)
            {
                // Plus rien masqué : pas de fichier vide inutile.
                if (File.Exists(fichier)) File.Delete(fichier);
                return true;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(fichier)!);
            // Sorted with the same comparer, so the file reads the same whatever order the set
            // holds.
            File.WriteAllLines(fichier, masques.Order(Comparaison));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
