using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelvoBex.Licence;

/// <summary>Ce qu'a laissé une restauration, pour pouvoir l'annoncer et le défaire.</summary>
/// <param name="Fichiers">Les fichiers qui viennent du zip.</param>
/// <param name="CopieAvant">Le dossier où les versions d'avant ont été gardées, s'il y en avait.</param>
/// <param name="CheminsReecrits">Les chemins qu'il a fallu rebaser pour ce dossier.</param>
public sealed record ResultatRestauration(List<string> Fichiers, string? CopieAvant, int CheminsReecrits);

/// <summary>
///     La sauvegarde et la restauration des réglages, en un fichier <c>.zip</c>.
///     <para>
///         Le fichier contient ce que le pilote a mis du temps à régler : les réglages
///         généraux (<see cref="Fichiers" />), les placements de feux (<c>light_placement.txt</c>,
///         <c>beam_calibration_offsets.txt</c>) et ses avions enregistrés (<c>profils_avions.txt</c>).
///         À côté, une fiche (<c>sauvegarde.json</c>) dit de quelle machine, de quel
///         <c>X-Plane 12</c> et de quel jour elle vient : c'est cette fiche qu'on lit avant de restaurer,
///         pour savoir si le fichier convient.
///     </para>
///     <para>
///         Les chemins écrits dans ces fichiers ne valent que pour le X-Plane où ils ont été notés.
///         Ils sont donc rebasés à l'import quand le dossier est un autre.
///     </para>
/// </summary>
public static class SauvegardeReglages
{
    /// <summary>Le format de la fiche. Un fichier d'un format plus grand est refusé.</summary>
    public const int Format = 1;

    /// <summary>Le nom de la fiche, dans le zip.</summary>
    public const string NomFiche = "sauvegarde.json";

    /// <summary>Le dossier, dans <c>plugins/BelvoBex/</c>, où les anciennes versions sont gardées.</summary>
    public const string DossierCopies = "sauvegardes";

    /// <summary>
    ///     La taille max d'un fichier lu dans le zip, une fois décompressé.
    /// </summary>
    public const long TailleMax = 8L * 1024 * 1024;

    /// <summary>Le fichier des avions enregistrés.</summary>
    public const string FichierProfils = "profils_avions.txt";

    /// <summary>Les fichiers que la sauvegarde prend, dans cet ordre.</summary>
    public static readonly string[] Fichiers =
        ["reglages.txt", "light_placement.txt", "beam_calibration_offsets.txt", "profils_avions.txt"];

    /// <summary>Les placements des feux.</summary>
    public static readonly string[] FichiersPlacements = ["light_placement.txt", "beam_calibration_offsets.txt"];

    /// <summary>Les fichiers où les dossiers sont des chemins : ils se rebasent à l'import.</summary>
    public static readonly string[] FichiersAvecChemins =
        ["light_placement.txt", "beam_calibration_offsets.txt", "profils_avions.txt"];

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>La date du fichier exporté, telle qu'on la montre.</summary>
    /// <param name="maintenant">L'heure actuelle, en local.</param>
    /// <returns>
    ///     Le nom du fichier, pour la boîte <c>Enregistrer sous…</c> : il est là d'avance, on n'a
    ///     plus qu'à demander où le mettre.
    /// </returns>
    public static string NomParDefaut(DateTime maintenant)
    {
        // Invariant culture keeps the date as yyyy-MM-dd whatever the user's locale.
        return Textes.T("BelvoBex - réglages {0}.zip",
                        maintenant.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    /// <summary>
    ///     Les fichiers de la sauvegarde qui existent dans ce dossier<c> plugins/BelvoBex/</c>.
    ///     <para>
    ///         Un fichier qui manque (une instance pas encore lancée, pas encore d'avion enregistré)
    ///         passe : la sauvegarde prend ce qu'il y a à prendre.
    ///     </para>
    /// </summary>
    /// <param name="dossierPlugin">Le dossier du plugin ; peut ne pas exister.</param>
    /// <returns>
    ///     <c>reglages.txt</c>, <c>light_placement.txt</c>, <c>beam_calibration_offsets.txt</c>,
    ///     <c>profils_avions.txt</c>, dans cet ordre.
    /// </returns>
    public static List<string> Presents(string dossierPlugin)
    {
        // The result keeps the order of Fichiers, not the order found on disk.
        return Fichiers.Where(f => File.Exists(Path.Combine(dossierPlugin, f)))
                       .ToList();
    }

    /// <summary>
    ///     Le compte des feux notés par ces placements : un par chemin, pas par ligne.
    /// </summary>
    /// <param name="textes">Les contenus des fichiers de placement de feux.</param>
    /// <returns>
    ///     <c>Avions</c> : les chemins distincts, sans tenir compte de la casse.
    ///     <c>Lignes</c> : le nombre de lignes qui commencent par un chemin.
    /// </returns>
    public static (int Avions, int Lignes) Compter(IEnumerable<string> textes)
    {
        HashSet<string> chemins = new(StringComparer.OrdinalIgnoreCase);
        int              lignes  = 0;
        foreach (string texte in textes) {
            // Each line keeps its '\r', but only after the closing quote, so neither count
            // changes.
            foreach (string brut in texte.Split('\n')) {
                // Indentation is ignored. A line that does not start with a quoted path counts for
                // nothing.
                if (LireChemin(brut.TrimStart(' ', '\t')) is not var (chemin, _)) {
                    continue;
                }
                lignes++;
                chemins.Add(chemin);
            }
        }
        // Two lines naming "C:/XP/a.acf" and "c:/xp/A.ACF" give Avions 1 and Lignes 2.
        return (chemins.Count, lignes);
    }

    /// <summary>
    ///     L'état des réglages locaux, sans les lire tous : ce qu'il y a à sauvegarder.
    ///     <para>
    ///         Compte par <see cref="Compter" /> directement, sans lire de sauvegarde.
    ///     </para>
    /// </summary>
    /// <param name="dossierPlugin">Le dossier du plugin ; peut ne pas exister.</param>
    /// <returns><c>Reglages</c> s'il y a les réglages généraux ou les avions ; <c>Avions</c> comme <see cref="Compter" />.</returns>
    public static (bool Reglages, int Avions) EtatActuel(string dossierPlugin)
    {
        // This is lazy: the placement files are read only when Compter enumerates them.
        IEnumerable<string> placements =
            FichiersPlacements.Select(f => Path.Combine(dossierPlugin, f))
                              .Where(File.Exists)
                              .Select(File.ReadAllText);
        string profils = Path.Combine(dossierPlugin, FichierProfils);
        // && binds tighter than ||. The result is true when reglages.txt exists, or when
        // profils_avions.txt holds at least one line starting with a quoted path.
        return (File.Exists(Path.Combine(dossierPlugin, Fichiers[0]))
             || File.Exists(profils) && Compter([File.ReadAllText(profils)]).Lignes > 0,
                Compter(placements).Avions);
    }

    /// <summary>
    ///     Écrit la sauvegarde des réglages de ce X-Plane dans un zip.
    ///     <para>
    ///         Le flux n'est pas refermé : c'est à l'appelant de le faire.
    ///     </para>
    /// </summary>
    /// <param name="xplane">Le dossier du X-Plane choisi.</param>
    /// <param name="sortie">Le flux du zip ; laissé ouvert.</param>
    /// <param name="maintenantUtc">L'heure, en <c>UTC</c>, notée dans la fiche.</param>
    /// <param name="machine">Le nom de cette machine, pour le montrer à la restauration.</param>
    /// <returns>Ce qui a été sauvegardé : la fiche qui est dans le zip.</returns>
    /// <exception cref="InvalidOperationException">Rien à sauvegarder : aucun fichier n'existe.</exception>
    public static FicheSauvegarde Sauvegarder(string xplane, Stream sortie, DateTime maintenantUtc, string machine)
    {
        string           dossier = Installation.DossierPlugin(xplane);
        List<string>     presents = Presents(dossier);
        if (presents.Count == 0) {
            throw new InvalidOperationException(Textes.T(
                "Rien à sauvegarder : ce X-Plane n'a encore ni réglages ni placements de feux."));
        }
        // Each file is read once, and those same bytes are hashed and zipped. The sheet's sizes
        // and hashes therefore match the zip even if a file changes on disk meanwhile.
        Dictionary<string, byte[]> contenus = presents.ToDictionary(f => f,
                                                                    f => File.ReadAllBytes(
                                                                        Path.Combine(dossier, f)));
        // The root stored here becomes the old root that a restore rebases from. The version is
        // null when no manifest is read.
        FicheSauvegarde fiche = new(Format,
                                    maintenantUtc,
                                    Racine(xplane),
                                    Installation.LireManifeste(xplane)?.Version,
                                    machine,
                                    presents.Select(f => new FichierSauvegarde(f,
                                            contenus[f].Length,
                                            Sha256(contenus[f])))
                                            .ToList());
        using ZipArchive zip = new(sortie, ZipArchiveMode.Create, true);
        Ecrire(zip, NomFiche, JsonSerializer.SerializeToUtf8Bytes(fiche, Json));
        foreach (string nom in presents) {
            Ecrire(zip, nom, contenus[nom]);
        }
        return fiche;
    }

    /// <summary>
    ///     La même chose, à un chemin sur disque, fichier temporaire puis <c>Move</c>.
    ///     <para>
    ///         C'est ici, pas chez l'appelant, que se fait l'écriture sûre : une erreur en plein
    ///         milieu ne laisse pas un zip tronqué à l'endroit choisi, et l'ancien fichier reste
    ///         intact tant que le nouveau n'est pas entièrement écrit.
    ///     </para>
    /// </summary>
    /// <param name="xplane">Le dossier du X-Plane choisi.</param>
    /// <param name="fichier">Le chemin du zip à écrire ; remplacé s'il existe.</param>
    /// <param name="maintenantUtc">L'heure, en <c>UTC</c>, notée dans la fiche.</param>
    /// <param name="machine">Le nom de cette machine, pour le montrer à la restauration.</param>
    /// <returns>Ce qui a été sauvegardé.</returns>
    /// <exception cref="InvalidOperationException">Rien à sauvegarder : aucun fichier n'existe.</exception>
    public static FicheSauvegarde SauvegarderDans(string xplane, string fichier, DateTime maintenantUtc,
                                                  string machine)
    {
        // File.Create truncates a .tmp left over from an earlier run.
        string temporaire = fichier + ".tmp";
        try {
            FicheSauvegarde fiche;
            // The file is closed before the move. The zip itself was completed when Sauvegarder
            // disposed its archive.
            using (FileStream sortie = File.Create(temporaire)) {
                fiche = Sauvegarder(xplane, sortie, maintenantUtc, machine);
            }
            File.Move(temporaire, fichier, true);
            return fiche;
        } finally {
            // After a successful move the .tmp no longer exists, so this only removes a partial
            // file left by a failure.
            if (File.Exists(temporaire)) {
                File.Delete(temporaire);
            }
        }
    }

    /// <summary>
    ///     Lit un zip de sauvegarde, pour l'afficher et le valider sans y toucher.
    /// </summary>
    /// <param name="entree">Le zip ; laissé ouvert.</param>
    /// <returns>Son contenu, validé : format reconnu, fichiers du bon nom, <c>SHA-256</c> conforme.</returns>
    /// <exception cref="InvalidDataException">Pas une sauvegarde, illisible, ou abîmée.</exception>
    public static ContenuSauvegarde Lire(Stream entree)
    {
        return Ouvrir(entree)
            .Contenu;
    }

    /// <summary>
    ///     Lit le zip de la sauvegarde à ce chemin. Voir <see cref="Lire(Stream)" />.
    /// </summary>
    /// <param name="fichier">Le zip.</param>
    /// <returns>Son contenu, validé.</returns>
    /// <exception cref="InvalidDataException">Pas une sauvegarde, illisible, ou abîmée.</exception>
    public static ContenuSauvegarde LireFichier(string fichier)
    {
        using FileStream entree = File.OpenRead(fichier);
        return Lire(entree);
    }

    /// <inheritdoc cref="Restaurer(Stream, string, DateTime)" />
    /// <returns>Le même résultat, lu depuis le fichier choisi.</returns>
    public static ResultatRestauration RestaurerDepuis(string fichier, string xplane, DateTime maintenantUtc)
    {
        using FileStream entree = File.OpenRead(fichier);
        return Restaurer(entree, xplane, maintenantUtc);
    }

    /// <summary>
    ///     Ce que contient une sauvegarde, en une phrase pour l'utilisateur.
    /// </summary>
    /// <param name="c">Le contenu lu dans le zip.</param>
    /// <returns>Ce qui est en clair : réglages, placements, avions.</returns>
    public static string Resume(ContenuSauvegarde c)
    {
        List<string> bouts = [];
        // Either the general settings or the saved aircraft count as "settings" in this sentence.
        if (c.Fiche.Fichiers.Any(f => f.Nom == Fichiers[0] || f.Nom == FichierProfils)) {
            bouts.Add(Textes.T("tes réglages"));
        }
        if (c.Avions > 0) {
            bouts.Add(Textes.T("des placements de feux pour {0} avion(s)", c.Avions));
        }
        // The stored UTC time is shown in local time. The date pattern itself goes through
        // Textes.T.
        string date = c.Fiche.Date.ToLocalTime()
                       .ToString(Textes.T("dd/MM/yyyy à HH:mm"), CultureInfo.InvariantCulture);
        return Textes.T("Sauvegarde du {0}, faite sur {1} : {2}.",
                        date,
                        c.Fiche.Machine,
                        string.Join(Textes.T(" et "), bouts));
    }

    /// <summary>
    ///     Restaure une sauvegarde dans ce dossier, en gardant les versions d'avant.
    ///     <para>
    ///         Chaque fichier arrive par un fichier temporaire puis <c>Move</c> : une erreur en plein
    ///         milieu ne laisse pas un fichier à moitié écrit.
    ///     </para>
    /// </summary>
    /// <param name="entree">Le zip de la sauvegarde ; laissé ouvert.</param>
    /// <param name="xplane">Le dossier du X-Plane choisi.</param>
    /// <param name="maintenantUtc">L'heure, en <c>UTC</c> : le nom du dossier des copies en prend ses secondes.</param>
    /// <returns>Ce qui a été écrit, et ce qui a été gardé.</returns>
    /// <exception cref="InvalidDataException">Pas une sauvegarde, illisible, ou abîmée.</exception>
    public static ResultatRestauration Restaurer(Stream entree, string xplane, DateTime maintenantUtc)
    {
        (ContenuSauvegarde contenu, Dictionary<string, byte[]> fichiers) = Ouvrir(entree);
        string dossier = Installation.DossierPlugin(xplane);
        Directory.CreateDirectory(dossier);

        // Les chemins écrits dans ces fichiers ne valaient que pour le X-Plane de la sauvegarde :
        // on les rebase ici, en écrivant.
        int                         reecrits = 0;
        Dictionary<string, byte[]>  aEcrire  = new();
        // All rewriting happens in memory, before any file on disk is touched.
        foreach ((string nom, byte[] octets) in fichiers) {
            if (FichiersAvecChemins.Contains(nom, StringComparer.OrdinalIgnoreCase)) {
                string texte = RebaserChemins(Encoding.UTF8.GetString(octets),
                                              contenu.Fiche.XPlane,
                                              Racine(xplane),
                                              out int n);
                reecrits += n;
                aEcrire[nom] = Encoding.UTF8.GetBytes(texte);
            } else {
                aEcrire[nom] = octets;
            }
        }

        string?       copie = null;
        // Only files about to be overwritten are copied. Plugin files that the zip does not
        // contain are neither copied nor changed.
        List<string>  avant = aEcrire.Keys.Where(f => File.Exists(Path.Combine(dossier, f)))
                                     .ToList();
        if (avant.Count > 0) {
            // The folder is named in local time to the second, as
            // avant-restauration-yyyyMMdd-HHmmss. Two restores in the same second share it, and
            // the later copies overwrite the earlier ones.
            copie = Path.Combine(dossier,
                                 DossierCopies,
                                 "avant-restauration-"
                               + maintenantUtc.ToLocalTime()
                                              .ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(copie);
            // Every copy is made before the first write, so the folder holds the whole set as it
            // was before the restore.
            foreach (string nom in avant) {
                File.Copy(Path.Combine(dossier, nom), Path.Combine(copie, nom), true);
            }
        }
        foreach ((string nom, byte[] octets) in aEcrire) {
            string cible = Path.Combine(dossier, nom);
            // Each file goes through its own .tmp and a Move, so any one file is either the old
            // version or the complete new one.
            File.WriteAllBytes(cible + ".tmp", octets);
            File.Move(cible + ".tmp", cible, true);
        }
        return new ResultatRestauration(aEcrire.Keys.ToList(), copie, reecrits);
    }

    /// <summary>
    ///     Rebase sur le nouveau dossier les chemins des lignes qui commencent par l'ancien.
    ///     Les autres lignes restent intactes.
    /// </summary>
    /// <param name="texte">Le contenu d'un fichier des feux.</param>
    /// <param name="ancien">Le dossier de X-Plane où elles ont été notées.</param>
    /// <param name="nouveau">Le dossier de X-Plane où on les importe.</param>
    /// <param name="reecrits">Le nombre de chemins réécrits.</param>
    /// <returns>Le contenu, chemins rebasés.</returns>
    public static string RebaserChemins(string texte, string ancien, string nouveau, out int reecrits)
    {
        reecrits = 0;
        ancien   = ancien.TrimEnd('/');
        nouveau  = nouveau.TrimEnd('/');
        // If the old root equals the new one, nothing needs rewriting. An empty old root, as left
        // when "/" is trimmed, is skipped too, because otherwise every absolute path would start
        // with the prefix "/".
        if (string.Equals(ancien, nouveau, StringComparison.Ordinal) || ancien.Length == 0) {
            return texte;
        }
        StringBuilder resultat = new(texte.Length);
        string[]      lignes = texte.Split('\n');
        for (int i = 0; i < lignes.Length; i++) {
            string ligne = lignes[i];
            int    indent = ligne.Length - ligne.TrimStart(' ', '\t')
                                               .Length;
            (string chemin, int fin)? lu;
            lu = LireChemin(ligne[indent..]);
            // The "/" after the old root stops a sibling folder from matching. With old root
            // "C:/XP", the path "C:/XP2/a.acf" is left alone. The match ignores case, but the rest
            // of the path keeps its own case.
            if (lu is var (c, f) && c.StartsWith(ancien + "/", StringComparison.OrdinalIgnoreCase)) {
                // The indentation and everything after the closing quote are copied unchanged, so
                // only the quoted path differs. With old root "C:/XP" and new root "D:/Sim", the
                // line `  "C:/XP/Aircraft/a.acf" 1 2` becomes `  "D:/Sim/Aircraft/a.acf" 1 2`.
                resultat.Append(ligne, 0, indent)
                    .Append(Citer(nouveau + c[ancien.Length..]))
                    .Append(ligne, indent + f, ligne.Length - indent - f);
                reecrits++;
            } else {
                resultat.Append(ligne);
            }
            // '\n' is put back only between pieces, so a final newline and any '\r' at a line end
            // survive the rewrite.
            if (i < lignes.Length - 1) {
                resultat.Append('\n');
            }
        }
        return resultat.ToString();
    }

    /// <summary>
    ///     La racine de X-Plane, en chemin complet et en <c>/</c>, sans <c>/</c> de fin.
    /// </summary>
    /// <param name="xplane">Un dossier éventuellement en <c>\</c>, ou avec un <c>/</c> de fin.</param>
    /// <returns>La même chose, normalisée.</returns>
    public static string Racine(string xplane)
    {
        // GetFullPath resolves a relative folder against the current directory. "C:\X-Plane 12\"
        // gives "C:/X-Plane 12", which can then be compared with paths written with '/'.
        return Path.GetFullPath(xplane)
                   .Replace('\\', '/')
                   .TrimEnd('/');
    }

    private static void Ecrire(ZipArchive zip, string nom, byte[] octets)
    {
        using Stream sortie = zip.CreateEntry(nom, CompressionLevel.Optimal)
                                 .Open();
        sortie.Write(octets);
    }

    private static string Sha256(byte[] octets)
    {
        // 64 lowercase hex characters, the form written into the sheet.
        return Convert.ToHexString(SHA256.HashData(octets))
                      .ToLowerInvariant();
    }

    /// <summary>
    ///     L'erreur d'un fichier qui n'est pas une sauvegarde lisible.
    /// </summary>
    /// <returns>L'exception à lancer.</returns>
    private static InvalidDataException Refus()
    {
        return new InvalidDataException(Textes.T("Ce fichier n'est pas une sauvegarde de BelvoBex."));
    }

    /// <summary>
    ///     Lit le zip et en retire les fichiers des réglages, en les prenant par leur nom.
    /// </summary>
    /// <param name="entree">Le flux du zip.</param>
    /// <returns>Le contenu et les fichiers, contrôlés.</returns>
    /// <exception cref="InvalidDataException">Pas de fiche de ce format, ou un fichier qui ne correspond pas à sa fiche.</exception>
    private static (ContenuSauvegarde Contenu, Dictionary<string, byte[]> Fichiers) Ouvrir(Stream entree)
    {
        ZipArchive zip;
        try {
            // A stream that is not a zip raises InvalidDataException here, which becomes the
            // generic refusal.
            zip = new ZipArchive(entree, ZipArchiveMode.Read, true);
        } catch (InvalidDataException) {
            throw Refus();
        }
        using (zip) {
            // Lookups are case-sensitive: an entry must carry exactly the name listed in the
            // sheet.
            Dictionary<string, ZipArchiveEntry> entrees = zip.Entries.ToDictionary(e => e.FullName,
                    StringComparer.Ordinal);
            if (!entrees.TryGetValue(NomFiche, out ZipArchiveEntry? entreeFiche)) {
                throw Refus();
            }
            FicheSauvegarde? fiche;
            try {
                fiche = JsonSerializer.Deserialize<FicheSauvegarde>(LireEntree(entreeFiche));
            } catch (JsonException) {
                throw Refus();
            }
            // A sheet without a valid format, a file list or a root is refused before anything
            // else is read. The root is needed later to rebase paths.
            if (fiche is null || fiche.Format < 1 || fiche.Fichiers is null || fiche.XPlane is null) {
                throw Refus();
            }
            // A newer format gets its own message, so the user is told to update instead of being
            // told the file is not a backup.
            if (fiche.Format > Format) {
                throw new InvalidDataException(Textes.T(
                    "Cette sauvegarde vient d'une version plus récente de BelvoBex : mets l'application à jour."));
            }
            if (fiche.Fichiers.Count == 0) {
                throw Refus();
            }
            List<string> noms = fiche.Fichiers.Select(f => f.Nom)
                                     .ToList();
            // On a case-insensitive disk, two listed names that differ only by case would land on
            // the same file, so the sheet is refused.
            if (noms.Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count()
             != noms.Count) {
                throw Refus();
            }
            // A single entry that the sheet does not list gets the whole file refused; it is not
            // skipped.
            bool inconnu = entrees.Keys.Any(k => k != NomFiche && !noms.Contains(k, StringComparer.Ordinal));
            if (inconnu) {
                throw Refus();
            }
            Dictionary<string, byte[]> fichiers = new(StringComparer.Ordinal);
            foreach (FichierSauvegarde f in fiche.Fichiers) {
                // Only names from Fichiers are accepted, so every file restored later is one of
                // those four plain names inside the plugin folder.
                if (!Fichiers.Contains(f.Nom, StringComparer.Ordinal)
                 || !entrees.TryGetValue(f.Nom, out ZipArchiveEntry? entreeFichier)) {
                    throw Refus();
                }
                byte[] octets = LireEntree(entreeFichier);
                // Size and hash are checked here, inside Ouvrir, which Restaurer calls before it
                // writes anything. A damaged file therefore leaves the install untouched. The hash
                // comparison ignores case because Sha256 writes lowercase and the sheet might not.
                if (octets.Length != f.Taille
                 || !string.Equals(Sha256(octets), f.Sha256, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException(Textes.T(
                        "Cette sauvegarde est abîmée (le fichier {0} ne correspond plus) : rien n'a été restauré.",
                        f.Nom));
                }
                fichiers[f.Nom] = octets;
            }
            (int Avions, int Lignes) compte = Compter(fichiers.Where(p => FichiersPlacements.Contains(
                p.Key,
                StringComparer.Ordinal))
                .Select(
                    p => Encoding.UTF8
                                 .GetString(p.Value)));
            // Only the two placement files feed the counts; profils_avions.txt is not counted.
            return (new ContenuSauvegarde(fiche, compte.Avions, compte.Lignes), fichiers);
        }
    }

    /// <summary>
    ///     Les octets d'une entrée du zip, dans la limite de <see cref="TailleMax" />.
    /// </summary>
    /// <param name="e">L'entrée du zip.</param>
    /// <returns>Ses octets.</returns>
    /// <exception cref="InvalidDataException">L'entrée dépasse <see cref="TailleMax" />.</exception>
    private static byte[] LireEntree(ZipArchiveEntry e)
    {
        using Stream        lecture = e.Open();
        using MemoryStream  memoire = new();
        byte[]              tampon = new byte[81920];
        int                 lu;
        while ((lu = lecture.Read(tampon, 0, tampon.Length)) > 0) {
            memoire.Write(tampon, 0, lu);
            // The size is checked on the bytes actually decompressed, not on the size the entry
            // declares. A total of exactly TailleMax, 8,388,608 bytes, passes; one byte more is
            // refused.
            if (memoire.Length > TailleMax) {
                throw Refus();
            }
        }
        return memoire.ToArray();
    }

    /// <summary>
    ///     Le chemin entre guillemets en tête de ligne, s'il y en a un. L'antislash échappe le
    ///     caractère qui le suit.
    /// </summary>
    /// <param name="ligne">La ligne, sans son indentation.</param>
    /// <returns>
    ///     Le chemin, et l'indice du premier caractère d'après les guillemets fermants, ou
    ///     <c>null</c> s'il n'y en a pas ou s'il est vide.
    /// </returns>
    private static (string Chemin, int Suite)? LireChemin(string ligne)
    {
        if (ligne.Length == 0 || ligne[0] != '"') {
            return null;
        }
        StringBuilder chemin = new();
        for (int i = 1; i < ligne.Length; i++) {
            char c = ligne[i];
            // A backslash keeps the next character literally, so \" stays inside the path. A
            // backslash that is the last character is kept as itself.
            if (c == '\\' && i + 1 < ligne.Length) {
                chemin.Append(ligne[++i]);
                continue;
            }
            if (c == '"') {
                // An empty path "" counts as no path. The index points just past the closing
                // quote: for `"a" 1` it is 3.
                return chemin.Length > 0 ? (chemin.ToString(), i + 1) : null;
            }
            chemin.Append(c);
        }
        // A line whose quote is never closed has no path.
        return null;
    }

    /// <summary>
    ///     Guillemets et antislash échappés : un chemin ordinaire ne change pas, mais il tient
    ///     aussi quand il en a.
    /// </summary>
    /// <param name="chemin">Le chemin.</param>
    /// <returns>Le chemin entre guillemets, prêt à mettre derrière l'indentation.</returns>
    private static string Citer(string chemin)
    {
        // Backslashes are doubled before quotes are escaped. In the other order, the backslash
        // added in front of each quote would be doubled as well. The result reads back through
        // LireChemin as the same path.
        return "\"" + chemin.Replace("\\", "\\\\")
                            .Replace("\"", "\\\"")
             + "\"";
    }
}
