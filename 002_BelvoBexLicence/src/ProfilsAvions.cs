/*
 * Reads, rewrites and installs the per-aircraft settings file, whose lines each hold a quoted
 * aircraft path, a key and a value. Lire parses that text into profiles keyed by path, and Ecrire
 * turns profiles back into the same line form: Citer escapes what LireCite unescapes, and both
 * sort with OrdreOctets. Poser reads the current file, replaces the target aircraft's profile,
 * copies the old file into a timestamped backup folder and writes through a temporary file.
 * Fabriquer and Verifier handle a separate shareable "cle=valeur" form, delegating number
 * canonicalisation and checks to PresetsReglages.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BelvoBex.Licence;

public sealed record ReglagesAvionVerifies(IReadOnlyList<KeyValuePair<string, string>> Reglages);

/// <summary>
/// Poses is the number of distinct known keys written, Ignores the number of unknown pairs dropped,
/// and CopieAvant the backup folder, or null when no file existed before.
/// </summary>
public sealed record ResultatInstallationReglagesAvion(string Chemin, int Poses, int Ignores, string?
    CopieAvant);

/// <summary>
/// Les réglages propres à chaque avion, dans « profils_avions.txt » du dossier du plugin :
/// lecture, écriture et pose d'un profil, fabrication et vérification des réglages d'un avion
/// partagés en « cle=valeur ». Un fichier absent, vide ou aux seules lignes écartées équivaut
/// à aucun profil.
/// </summary>
public static class ProfilsAvions
{
    public const string Fichier = "profils_avions.txt";
    public const string CleActif = "profil_actif";
    /// <summary>
    /// Ecrire writes this as the first line, and Lire skips it because it starts with '#'.
    /// </summary>
    public const string EnTete = "# BelvoBex - reglages propres a chaque avion v1 -- "
        + "\"avion\" cle valeur (" + CleActif + " 1 : en service ; une cle absente : la valeur du plugin)";
    public const string EnTetePartage = "# BelvoBex - reglages avion v1";
    /// <summary>
    /// These limits on size and line count apply only to the shareable form checked by Verifier.
    /// </summary>
    public const int OctetsMax = 2048;
    public const int LignesMax = 20;

    /// <summary>Les clés que cette version connaît.</summary>
    public static readonly IReadOnlyList<string> Cles =
    [
        "faisceau_particules_auto", "faisceau_portee_m", "faisceau_emissif", "halo_actif",
        "halo_emissif", "interface_eclats_nuages", "interface_eclats_nuages_intensite",
        "interface_face_phares", "interface_pluie_phares_avion", "interface_pluie_feux_avion",
        "pluie_feux_avion_gain", "pluie_eclairee_emissif",
    ];

    /// <summary>Une clé d'avion (<see cref="Cles"/>), casse comprise.</summary>
    public static bool EstCle(string cle)
        => Cles.Contains(cle, System.StringComparer.Ordinal);

    public static string CheminFichier(string xplane)
        => Path.Combine(Installation.DossierPlugin(xplane), Fichier);

    public static SortedDictionary<string, ProfilAvion> LireFichier(string xplane)
    {
        string chemin = CheminFichier(xplane);
        // A missing file is read as empty text, which yields an empty dictionary; the count of
        // ignored lines is discarded.
        return Lire(File.Exists(chemin) ? File.ReadAllText(chemin) : "", out _);
    }

    /// <summary>
    /// Les profils d'un fichier d'avions : une ligne « "avion" clé valeur » par réglage. Les
    /// lignes vides et les commentaires sont sautés ; les lignes malformées, les clés inconnues
    /// et les valeurs non numériques sont écartées et comptées.
    /// </summary>
    public static SortedDictionary<string, ProfilAvion> Lire(string texte, out int ignorees)
    {
        // The byte-order comparer is case-sensitive, so "A/x" and "a/x" become two profiles, while
        // repeated lines for one exact path merge into a single profile.
        var profils = new SortedDictionary<string, ProfilAvion>(OrdreOctets.Instance);
        ignorees = 0;
        // Only '\n' splits lines; a trailing '\r' from CRLF files counts as whitespace for the
        // field readers.
        foreach (string brut in texte.Split('\n'))
        {
            int i = 0;
            while (i < brut.Length && brut[i] is '\t' or '\r' or ' ')
            {
                i++;
            }
            if (i == brut.Length || brut[i] == '#')
            {
                continue;
            }
            // Parsing restarts at zero because LireCite skips leading whitespace itself.
            int j = 0;
            // A line needs exactly three fields: `"a b" halo_actif 1` gives path "a b", while a
            // fourth word or an empty quoted path "" rejects the line.
            if (!LireCite(brut, ref j, out string? chemin) || !LireMot(brut, ref j, out string? cle)
                || !LireMot(brut, ref j, out string? valeur) || LireMot(brut, ref j, out _)
                || chemin!.Length == 0)
            {
                ignorees++;
                continue;
            }
            // Every value, including one for a known key, must parse as a finite number, but the
            // original text is stored and not the parsed value; keys match case-sensitively.
            if (Nombre(valeur!) is not { } actif || (cle! != CleActif && !EstCle(cle!)))
            {
                ignorees++;
                continue;
            }
            if (!profils.TryGetValue(chemin!, out var profil))
            {
                profils[chemin!] = profil = new ProfilAvion();
            }
            if (cle! == CleActif)
            {
                // The threshold maps "0.4" to false and "1" to true; for repeated keys, the last
                // line read wins.
                profil.Actif = actif >= 0.5;
            }
            else
            {
                profil.Valeurs[cle!] = valeur!;
            }
        }
        return profils;
    }

    /// <summary>
    /// Les profils en fichier - dans l'ordre des octets du chemin -, un par avion qui a quelque
    /// chose à dire (en service ou des réglages) : la clé du profil actif d'abord, puis les
    /// valeurs dans l'ordre des octets des clés.
    /// </summary>
    public static string Ecrire(IEnumerable<KeyValuePair<string, ProfilAvion>> profils)
    {
        var sb = new StringBuilder(EnTete).Append('\n');
        // Paths are re-sorted here, so the input order does not matter.
        foreach ((string chemin, var profil) in profils.OrderBy(p => p.Key, OrdreOctets.Instance))
        {
            // A profile that is not in service and has no values is dropped, so it disappears from
            // the rewritten file.
            if (!profil.Actif && profil.Valeurs.Count == 0)
            {
                continue;
            }
            string citeChemin = Citer(chemin);
            if (profil.Actif)
            {
                sb.Append(citeChemin).Append(' ').Append(CleActif).Append(" 1\n");
            }
            foreach ((string cle, string valeur) in profil.Valeurs.OrderBy(v => v.Key, OrdreOctets.Instance))
            {
                sb.Append(citeChemin).Append(' ').Append(cle).Append(' ').Append(valeur).Append('\n');
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Keys are taken in the order of Cles, so profile keys outside that list are skipped without
    /// being counted. Values that PresetsReglages.Nombre rejects are counted as ignored. When
    /// nothing is written, the text is null but the counts are still returned.
    /// </summary>
    public static ReglagesAvionFabriques? Fabriquer(ProfilAvion profil)
    {
        if (profil == null || profil.Valeurs.Count == 0)
        {
            return null;
        }
        var sb = new StringBuilder(EnTetePartage).Append('\n');
        int poses = 0, ignores = 0;
        foreach (string cle in Cles)
        {
            if (!profil.Valeurs.TryGetValue(cle, out string? t))
            {
                continue;
            }
            string? canon = PresetsReglages.Nombre(t);
            if (canon == null)
            {
                ignores++;
                continue;
            }
            sb.Append(cle).Append('=').Append(canon).Append('\n');
            poses++;
        }
        return new ReglagesAvionFabriques(poses == 0 ? null : sb.ToString(), poses, ignores);
    }
    public static ReglagesAvionVerifies? Verifier(string contenu, out string? raison, out int ligne)
    {
        // The shared checker gets this file's header and limits, and it reports a failure reason
        // and line through the out parameters.
        var paires = PresetsReglages.VerifierCleValeur(contenu, EnTetePartage, OctetsMax, LignesMax,
            out raison, out ligne);
        return paires == null ? null : new ReglagesAvionVerifies(paires);
    }

    /// <summary>
    /// Only the "entete" reason gets an aircraft-specific message; every other reason uses the
    /// shared wording.
    /// </summary>
    public static string Raison(string raison, int ligne = 0)
        => raison == "entete" ? Textes.T("ce ne sont pas des réglages d'avion de BelvoBex")
            : PresetsReglages.Raison(raison, ligne);

    /// <summary>
    /// Pose les réglages d'un avion, en service, dans le fichier d'avions : un chemin déjà
    /// présent (casse ignorée) est repris, sinon le chemin écrit de l'avion. L'ancien fichier est
    /// d'abord copié dans les sauvegardes. Les clés inconnues sont comptées comme ignorées.
    /// </summary>
    public static ResultatInstallationReglagesAvion Poser(string xplane, string relatifLocal,
        ReglagesAvionVerifies reglages, System.DateTime maintenantUtc)
    {
        // Pairs with unknown keys are filtered out here and later reported as ignored in the
        // result.
        var connues = reglages.Reglages.Where(p => EstCle(p.Key)).ToList();
        if (connues.Count == 0)
        {
            throw new InvalidDataException(Textes.T(
                "Ces réglages d'avion ne portent aucun réglage que cette version de BelvoBex "
                + "connaît : mets l'application à jour. Rien n'a été installé."));
        }
        string dossier = Installation.DossierPlugin(xplane);
        string cheminFichier = Path.Combine(dossier, Fichier);
        bool existait = File.Exists(cheminFichier);
        var profils = Lire(existait ? File.ReadAllText(cheminFichier) : "", out _);
        string cible = SauvegardeReglages.Racine(xplane) + "/" + relatifLocal;
        // If an existing key equals the backup-root form of the path ignoring case, its spelling
        // is reused; otherwise the path comes from BibliothequeFeux.CheminEcrit.
        cible = profils.Keys.FirstOrDefault(k => k.Equals(cible, StringComparison.OrdinalIgnoreCase))
            ?? BibliothequeFeux.CheminEcrit(xplane, relatifLocal);
        // Every key equal to the target ignoring case is removed, so one profile survives per
        // aircraft. ToList snapshots the keys because removing entries while enumerating the
        // dictionary would throw.
        foreach (string cle in profils.Keys.Where(k => k.Equals(cible, StringComparison.OrdinalIgnoreCase))
            .ToList())
        {
            profils.Remove(cle);
        }
        // The new profile replaces the old one whole, so values the old profile had and this set
        // lacks are lost.
        var profil = new ProfilAvion { Actif = true };
        foreach ((string cle, string valeur) in connues)
        {
            profil.Valeurs[cle] = valeur;
        }
        profils[cible] = profil;
        string? sauvegarde = null;
        Directory.CreateDirectory(dossier);
        if (existait)
        {
            // The folder name carries local time to the second, so two installs in the same second
            // share a folder, and File.Copy overwrites the earlier copy.
            sauvegarde = Path.Combine(dossier, SauvegardeReglages.DossierCopies,
                BibliothequeFeux.PrefixeCopie + maintenantUtc.ToLocalTime().ToString("yyyyMMdd-HHmmss",
                    System.Globalization.CultureInfo.InvariantCulture));
            Directory.CreateDirectory(sauvegarde);
            File.Copy(cheminFichier, Path.Combine(sauvegarde, Fichier), true);
        }
        // Writing to ".tmp" and then moving it with overwrite replaces the file in one step. The
        // finally block removes a leftover temporary file if the write or the move fails.
        string temporaire = cheminFichier + ".tmp";
        try
        {
            File.WriteAllText(temporaire, Ecrire(profils), new UTF8Encoding(false));
            File.Move(temporaire, cheminFichier, true);
        }
        finally
        {
            if (File.Exists(temporaire))
            {
                File.Delete(temporaire);
            }
        }
        // With five pairs, two of them unknown and two of the rest sharing a key, Poses is 2 and
        // Ignores is 2.
        return new ResultatInstallationReglagesAvion(cible, profil.Valeurs.Count,
            reglages.Reglages.Count - connues.Count, sauvegarde);
    }

    /// <summary>
    /// Invariant culture and the Float style reject "1,5"; IsFinite rejects "NaN" and "Infinity".
    /// </summary>
    private static double? Nombre(string texte)
        => double.TryParse(texte, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v) && double.IsFinite(v) ? v : null;

    // --- la lecture champ par champ (mots et chemins cités) -------------

    private static bool Blanc(char c) => c is ' ' or '\t' or '\r' or '\n' or '\v' or '\f';

    /// <summary>
    /// The method skips whitespace and then takes the next non-blank run; at the end of the line
    /// the word is empty and it returns false.
    /// </summary>
    private static bool LireMot(string ligne, ref int i, out string mot)
    {
        while (i < ligne.Length && Blanc(ligne[i]))
        {
            i++;
        }
        int debut = i;
        while (i < ligne.Length && !Blanc(ligne[i]))
        {
            i++;
        }
        mot = ligne[debut..i];
        return mot.Length > 0;
    }

    /// <summary>
    /// An unquoted field falls back to LireMot. Inside quotes a backslash keeps the next character,
    /// so `"C:\\X"` yields C:\X. A closing quote is required, and a lone trailing backslash fails
    /// the read.
    /// </summary>
    private static bool LireCite(string ligne, ref int i, out string mot)
    {
        while (i < ligne.Length && Blanc(ligne[i]))
        {
            i++;
        }
        if (i == ligne.Length || ligne[i] != '"')
        {
            return LireMot(ligne, ref i, out mot);
        }
        var sb = new StringBuilder();
        i++;
        while (i < ligne.Length)
        {
            char c = ligne[i];
            if (c == '\\' && i + 1 < ligne.Length)
            {
                sb.Append(ligne[++i]);
            }
            else if (c == '\\')
            {
                break;
            }
            else if (c == '"')
            {
                i++;
                mot = sb.ToString();
                return true;
            }
            else
            {
                sb.Append(c);
            }
            i++;
        }
        mot = "";
        return false;
    }

    /// <summary>Le chemin sur la forme citée du fichier d'avions (guillemets, antislash).</summary>
    private static string Citer(string chemin)
        => "\"" + chemin.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>L'ordre des octets UTF-8 des chaînes, une chaîne nulle en premier.</summary>
    private sealed class OrdreOctets : IComparer<string>
    {
        public static readonly OrdreOctets Instance = new();

        /// <summary>
        /// Nulls sort first, then strings compare by raw UTF-8 bytes, so "B" (0x42) sorts before
        /// "a" (0x61), unlike culture-aware ordering.
        /// </summary>
        public int Compare(string? a, string? b)
        {
            if (ReferenceEquals(a, b))
            {
                return 0;
            }
            if (a == null)
            {
                return -1;
            }
            if (b == null)
            {
                return 1;
            }
            return Encoding.UTF8.GetBytes(a).AsSpan().SequenceCompareTo(Encoding.UTF8.GetBytes(b));
        }
    }
}
