namespace BelvoBex.Licence;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

public static class PresetsReglages
{
    public const string EnTete = "# BelvoBex - preset v1";
    public const string Fichier = "reglages.txt";

    public const int OctetsMax = 8192;
    public const int LignesMax = 120;
    public const double ValeurMax = 1000000;
    public const int NomMax = 40;
    public const int DescriptionMax = 300;
    public const int MotifMax = 300;

    /// <summary>Le préfixe des dossiers de sauvegarde posés avant d'installer un preset</summary>
    public const string PrefixeCopie = "avant-preset-";

    /// <summary>L'en-tête d'un fichier de réglages créé de zéro</summary>
    public const string EnTeteReglages = "# BelvoBex -- reglages. Une cle par ligne. Se modifie aussi depuis le menu Plugins.";

    /// <summary>La ressource embarquée qui liste les clés d'un preset</summary>
    public const string RessourceListe = "cles_preset.txt";

    private static readonly Regex FormeCle = new(@"^[a-z0-9_]{1,64}$", RegexOptions.CultureInvariant);
    private static readonly Regex FormeValeur = new(@"^-?[0-9]+(?:\.[0-9]+)?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Un nom affiché tel quel : lettres, chiffres, et au milieu seulement espaces et « _ . - ' ( ) + ».
    /// </summary>
    private static readonly Regex FormeNom = new(
        @"^[\p{L}\p{N}](?:[\p{L}\p{N} _.\-'()+]{1,38})[\p{L}\p{N}]$", RegexOptions.CultureInvariant);

    private const string MarqueHors = "# hors preset :";
    /// <summary>Pas plus de 20 presets par pilote côté serveur</summary>
    public const int PresetsMax = 20;

    public static IReadOnlyList<string> Cles => Liste.Value.Cles;
    public static IReadOnlyList<string> HorsPreset => Liste.Value.Hors;

    public static bool EstCle(string cle) => Liste.Value.Ensemble.Contains(cle);

    public static string TexteListe()
    {
        // If the resource is absent, this returns an empty string. The catalogue is then empty, so
        // Fabriquer finds nothing to share and Installer finds no known key.
        using var flux = typeof(PresetsReglages).Assembly.GetManifestResourceStream(RessourceListe);
        return flux is null ? "" : new StreamReader(flux, Encoding.UTF8).ReadToEnd();
    }

    /// <summary>
    /// Les clés d'une liste, dans son ordre, et à part les réglages hors preset, introduits par
    /// une ligne « # hors preset : ». Une clé mal formée ou en double est une erreur.
    /// </summary>
    public static (List<string> Cles, List<string> Hors) LireListe(string texte)
    {
        var cles = new List<string>();
        var hors = new List<string>();
        foreach (var brut in texte.Split('\n'))
        {
            var ligne = brut.Trim();
            // The marker is tested before comments are stripped because it starts with '#' and
            // would otherwise be dropped as a comment. Only the first word after it is taken as
            // the key.
            if (ligne.StartsWith(MarqueHors, StringComparison.Ordinal))
            {
                var cle = ligne[MarqueHors.Length..].Trim().Split(' ', '\t')[0];
                if (!FormeCle.IsMatch(cle))
                    throw new InvalidDataException($"{RessourceListe} : « {ligne} »");
                hors.Add(cle);
                continue;
            }
            var diese = ligne.IndexOf('#');
            if (diese >= 0) ligne = ligne[..diese].Trim();
            if (ligne.Length == 0) continue;
            // Duplicates are rejected only among preset keys. Keys listed after a marker are never
            // checked for duplicates.
            if (!FormeCle.IsMatch(ligne) || cles.Contains(ligne, StringComparer.Ordinal))
                throw new InvalidDataException($"{RessourceListe} : « {ligne} »");
            cles.Add(ligne);
        }
        return (cles, hors);
    }

    /// <summary>
    /// Le cache de la liste : la ressource est immuable, elle n'est lue qu'une fois.
    /// </summary>
    private sealed record ListeCles(
        IReadOnlyList<string> Cles, IReadOnlyList<string> Hors, HashSet<string> Ensemble);

    /// <summary>
    /// Lazy's default mode runs the factory once across threads and caches an exception too. A
    /// malformed resource therefore fails every later access the same way.
    /// </summary>
    private static readonly Lazy<ListeCles> Liste = new(() =>
    {
        var (cles, hors) = LireListe(PresetsReglages.TexteListe());
        return new ListeCles(cles, hors, new HashSet<string>(cles, StringComparer.Ordinal));
    });

    public static string CheminReglages(string xplane) =>
        Path.Combine(Installation.DossierPlugin(xplane), Fichier);

    /// <summary>Le nom tel qu'il est stocké et montré : les espaces de tête, de queue et dupliqués sont ôtés</summary>
    public static string? Nom(string? brut)
    {
        if (brut is null) return null;
        // Any whitespace run, tabs and newlines included, becomes one space. "  My   preset "
        // becomes "My preset". The pattern then requires 3 to 40 characters.
        var propre = Regex.Replace(brut.Trim(), @"\s+", " ");
        return propre.Length <= NomMax && FormeNom.IsMatch(propre) ? propre : null;
    }

    /// <summary>Une ligne à montrer : les blancs sont réduits à un espace, le texte coupé à <paramref name="max"/></summary>
    public static string UneLigne(string? brut, int max = DescriptionMax)
    {
        var propre = Regex.Replace(brut ?? "", @"\s+", " ").Trim();
        // Trailing spaces are trimmed after the cut, so the result can be shorter than max.
        return propre.Length <= max ? propre : propre[..max].TrimEnd();
    }

    /// <summary>
    /// Le preset fait à partir du fichier de réglages du dossier plugin de ce X-Plane. Sans
    /// réglages, pas de preset : dire où les poser.
    /// </summary>
    public static PresetFabrique Fabriquer(string xplane)
    {
        var chemin = CheminReglages(xplane);
        if (!File.Exists(chemin))
            throw new InvalidOperationException(Textes.T(
                "Pas encore de réglages dans ce X-Plane : règle BelvoBex dans X-Plane, puis reviens ici."));
        return FabriquerDepuis(File.ReadAllText(chemin));
    }

    /// <summary>
    /// (Depuis un texte, sans jamais toucher à un X-Plane)
    /// </summary>
    public static PresetFabrique FabriquerDepuis(string reglages)
    {
        var lus = LireReglages(reglages);
        var sb = new StringBuilder(EnTete).Append('\n');
        int gardes = 0, exclus = 0;
        // Catalogue keys marked as outside the preset are never kept. File keys unknown to the
        // catalogue are skipped silently and are not counted as excluded.
        foreach (var cle in Cles)                 // l'ordre du catalogue, pas celui du fichier
        {
            if (!lus.TryGetValue(cle, out var brute)) continue;
            var nombre = Nombre(brute);
            // Une valeur que le serveur refuserait (raison `valeur` / `bornes`) : ce réglage-là
            // est exclu et compté, pas le partage entier.
            if (nombre is null) { exclus++; continue; }
            sb.Append(cle).Append('=').Append(nombre).Append('\n');
            gardes++;
        }
        if (gardes == 0)
            throw new InvalidOperationException(Textes.T(
                "Aucun réglage de BelvoBex à partager dans ce X-Plane : règle-le dans X-Plane, puis reviens ici."));
        return new PresetFabrique(sb.ToString(), gardes, exclus);
    }

    /// <summary>Les réglages clé=valeur d'un texte ; pour une clé en double, la dernière ligne l'emporte</summary>
    public static Dictionary<string, string> LireReglages(string texte)
    {
        var lus = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var brut in texte.Split('\n'))
        {
            var ligne = brut.TrimEnd('\r', ' ', '\t');
            if (ligne.Length == 0 || ligne[0] == '#') continue;
            var egal = ligne.IndexOf('=');
            if (egal <= 0) continue;
            // Keys are not trimmed, so "a = 1" gives the key "a ", which matches no catalogue key.
            // Leading spaces also stop a '#' line from counting as a comment.
            lus[ligne[..egal]] = ligne[(egal + 1)..];
        }
        return lus;
    }

    /// <summary>
    /// La forme que le serveur accepterait telle quelle, ou null : les notations avec exposant
    /// sont réécrites en décimal.
    /// </summary>
    public static string? Nombre(string brute)
    {
        var t = brute.Trim();
        // A value already in server form is returned trimmed but otherwise unchanged, leading
        // zeros included.
        if (FormeValeur.IsMatch(t))
            return double.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                       CultureInfo.InvariantCulture, out var d) && Math.Abs(d) <= ValeurMax ? t : null;
        if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            || !double.IsFinite(v) || Math.Abs(v) > ValeurMax)
            return null;
        // Decimal formatting never uses an exponent: "1e3" becomes "1000" and "1.5E-2" becomes
        // "0.015". NaN, infinities and out-of-range values have already returned null.
        var canonique = ((decimal)v).ToString(CultureInfo.InvariantCulture);
        return FormeValeur.IsMatch(canonique) ? canonique : null;
    }

    /// <summary>
    /// Même forme que le serveur : en-tête, 120 lignes max, 8 Ko max, une clé par ligne,
    /// valeur dans les bornes, pas de doublon.
    /// Le motif est un <c>raison</c> du serveur (chaînes), la ligne le numéro de celle qui a
    /// échoué (1 pour l'en-tête), 0 sans objet.
    /// </summary>
    public static PresetVerifie? Verifier(string? contenu, out string raison, out int ligne)
    {
        var paires = VerifierCleValeur(contenu, EnTete, OctetsMax, LignesMax, out raison, out ligne);
        return paires is null ? null : new PresetVerifie(paires);
    }

    /// <summary>
    /// Le contrôle clé=valeur commun : l'en-tête et les bornes de taille sont passés en paramètres.
    /// </summary>
    internal static List<KeyValuePair<string, string>>? VerifierCleValeur(
        string? contenu, string enTete, int octetsMax, int lignesMax, out string raison, out int ligne)
    {
        raison = "";
        ligne = 0;
        if (string.IsNullOrEmpty(contenu)) { raison = "vide"; return null; }
        if (Encoding.UTF8.GetByteCount(contenu) > octetsMax) { raison = "taille"; return null; }
        var brutes = contenu.Split('\n');
        // Split leaves an empty last piece after a final newline, and that piece is not counted.
        // With "header\na=1\n", n is 2. An empty line in the middle still fails as "ligne".
        var n = brutes[^1].Length == 0 ? brutes.Length - 1 : brutes.Length;  // le \n final
        // Lines are compared without trimming. Content with CRLF endings fails here as "entete",
        // because the header still carries its '\r'.
        if (n == 0 || brutes[0] != enTete) { raison = "entete"; ligne = 1; return null; }
        var vus = new HashSet<string>(StringComparer.Ordinal);
        var paires = new List<KeyValuePair<string, string>>();
        for (var i = 1; i < n; i++)
        {
            ligne = i + 1;
            var s = brutes[i];
            var eq = s.IndexOf('=');
            if (eq < 0 || !FormeCle.IsMatch(s[..eq])) { raison = "ligne"; return null; }
            var cle = s[..eq]; var v = s[(eq + 1)..];
            if (!FormeValeur.IsMatch(v)
                || !double.TryParse(v, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                       CultureInfo.InvariantCulture, out var d))
            { raison = "valeur"; return null; }
            if (Math.Abs(d) > ValeurMax) { raison = "bornes"; return null; }
            if (!vus.Add(cle)) { raison = "double"; return null; }
            paires.Add(new(cle, v));
            if (paires.Count > lignesMax) { raison = "nombre"; return null; }
        }
        // The line number is reset so that a header-only preset reports "vide" with no line
        // number.
        ligne = 0;
        if (paires.Count == 0) { raison = "vide"; return null; }
        return paires;
    }

    /// <summary>La raison du serveur (et son numéro de ligne quand il y en a un) en phrase lisible.</summary>
    public static string Raison(string raison, int ligne = 0)
    {
        var phrase = raison switch
        {
            "vide" => Textes.T("aucun réglage"),
            "taille" => Textes.T("trop gros"),
            "entete" => Textes.T("ce n'est pas un preset de BelvoBex"),
            "valeur" => Textes.T("une valeur qui n'est pas un nombre"),
            "bornes" => Textes.T("un nombre hors des bornes"),
            "double" => Textes.T("une clé en double"),
            "nombre" => Textes.T("trop de réglages"),
            _ => Textes.T("une ligne illisible"),
        };
        return ligne <= 1 ? phrase : Textes.T("ligne {0} : {1}", ligne, phrase);
    }

    /// <summary>
    /// La raison stable du serveur en phrase affichée au pilote (pas de code brut).
    /// <paramref name="messagePortail"/> est repris tel quel pour les raisons qui portent la leur.
    /// </summary>
    public static string MessageRefus(string code, string messagePortail) => code switch
    {
        "PseudoManquant" => Textes.T("Choisis d'abord un pseudo : c'est le nom que les autres pilotes verront."),
        "LicenceRequise" => Textes.T("Pour partager un preset, il faut une licence rattachée à ton compte (page Licence)."),
        "PresetInvalide" when messagePortail.Length > 0 => messagePortail,
        "PresetInvalide" => Textes.T("Le serveur a refusé ce preset : il n'est pas valable."),
        "NomInvalide" => Textes.T("Ce nom n'est pas valable : 3 à 40 lettres ou chiffres (espaces et « _ . - ' ( ) + » permis au milieu)."),
        "TropDePresets" => Textes.T("Tu as déjà {0} presets : retires-en un avant d'en partager un autre.", PresetsMax),
        "TropDePartages" => Textes.T("Trop de partages en 24 heures : réessaie demain."),
        "Introuvable" => Textes.T("Ce preset n'existe plus : son auteur ou la modération l'a retiré."),
        "PasLeTien" => Textes.T("Ce preset n'est pas le tien."),
        "DejaSignale" => Textes.T("Tu as déjà signalé ce preset : merci, la modération va regarder."),
        "PresetRetire" => Textes.T("La modération a retiré ce preset : il ne peut plus être remis ni effacé. Partage tes réglages sous un autre nom."),
        "ProprePreset" => Textes.T("C'est ton preset : tu ne peux pas le signaler."),
        "MotifManquant" => Textes.T("Dis en quelques mots ce qui ne va pas avant d'envoyer le signalement."),
        _ => messagePortail,
    };

    /// <summary>
    /// Poser un preset dans le fichier de réglages du X-Plane donné, après l'avoir vérifié
    /// (<c>Verifier</c>, le même contrôle que le serveur). Échec de vérification =
    /// exception typée, rien n'est touché.
    /// </summary>
    /// <param name="ouverts">
    /// Les X-Plane lancés, passés tels quels au test qui refuse un X-Plane ouvert.
    /// </param>
    public static ResultatInstallationPreset Installer(
        string xplane,
        string contenu,
        DateTime maintenantUtc,
        IEnumerable<string>? ouverts = null)
    {
        // X-Plane réécrit ses réglages en quittant : un preset posé pendant qu'il tourne serait perdu.
        var refus = PlusieursXPlane.RefusOuvert(
            xplane, Textes.T("Ferme X-Plane avant d'installer un preset : il réécrit tes réglages en quittant."),
            ouverts);
        // Every refusal happens before any file is read or written.
        if (refus != null) throw new InvalidOperationException(refus);
        var verifie = Verifier(contenu, out var motif, out var ligne)
            ?? throw new InvalidDataException(Textes.T(
                "Ce preset n'est pas valable ({0}) : rien n'a été installé.", Raison(motif, ligne)));
        // Seules les clés que cette version connaît sont posées ; les autres sont comptées à part.
        var pose = verifie.Reglages.Where(p => EstCle(p.Key)).ToList();
        if (pose.Count == 0)
            throw new InvalidDataException(Textes.T(
                "Ce preset ne porte aucun réglage que cette version de BelvoBex connaît : mets l'application à jour. Rien n'a été installé."));
        var dossier = Installation.DossierPlugin(xplane);
        if (!Directory.Exists(dossier))
            throw new InvalidOperationException(Textes.T(
                "BelvoBex n'est pas installé dans ce X-Plane : installe-le d'abord (page Installation)."));
        var fichier = Path.Combine(dossier, PresetsReglages.Fichier);
        var avant = File.Exists(fichier);
        var entree = avant ? File.ReadAllBytes(fichier) : Array.Empty<byte>();
        // The byte order mark is stripped before Poser so it cannot stick to the first line, then
        // written back so the file keeps its encoding form.
        var bom = entree.Length >= 3 && entree[0] == 239 && entree[1] == 187 && entree[2] == 191;
        var ancien = Encoding.UTF8.GetString(entree, bom ? 3 : 0, entree.Length - (bom ? 3 : 0));
        var nouveau = Encoding.UTF8.GetBytes(Poser(ancien, pose));
        string? dossierCopie = null;
        // A backup is made only when a settings file already existed. For a new file, the returned
        // folder stays null.
        if (avant)
        {
            // The folder name is accurate only to the second. Two installs in the same second
            // share a folder, and the second copy overwrites the first.
            dossierCopie = Path.Combine(dossier, SauvegardeReglages.DossierCopies,
                PrefixeCopie + maintenantUtc.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(dossierCopie);
            File.Copy(fichier, Path.Combine(dossierCopie, PresetsReglages.Fichier), true);
        }
        // Écriture dans un fichier temporaire puis remplacement : jamais de fichier à moitié écrit.
        var tmp = fichier + ".tmp";
        try
        {
            using (var ecriture = File.Create(tmp))
            {
                if (bom) ecriture.Write(new byte[] { 239, 187, 191 });
                ecriture.Write(nouveau);
            }
            // If the move throws, the finally block removes the leftover temporary file and the
            // original stays as it was.
            File.Move(tmp, fichier, true);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
        // The second count is the verified settings this version does not know, which were left
        // out.
        return new(pose.Count, verifie.Reglages.Count - pose.Count, dossierCopie);
    }

    /// <summary>
    /// Reprendre TOUTES les lignes du fichier dans leur ordre et donner à chaque ligne d'une clé
    /// du lot sa nouvelle valeur, puis ajouter en fin de fichier les clés qui n'y figuraient pas,
    /// avec le même retour à la ligne. Un fichier vide reçoit d'abord l'en-tête des réglages.
    /// Les sauts de ligne sont conservés.
    /// </summary>
    public static string Poser(string ancien, IReadOnlyCollection<KeyValuePair<string, string>> aPoser)
    {
        var valeurs = new Dictionary<string, string>(StringComparer.Ordinal);
        var ordre = new List<string>();
        foreach (var (cle, valeur) in aPoser)
        {
            // For a key given twice, the last value wins but the key keeps its first position for
            // appending.
            if (!valeurs.ContainsKey(cle)) ordre.Add(cle);
            valeurs[cle] = valeur;
        }
        // A single CRLF anywhere makes appended lines use CRLF. An empty file always gets "\n".
        var fin = ancien.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var sb = new StringBuilder(ancien.Length + 64 * valeurs.Count);
        var posees = new HashSet<string>(StringComparer.Ordinal);
        if (ancien.Length == 0)
            sb.Append(EnTeteReglages).Append(fin);
        else
        {
            var lignes = ancien.Split('\n');
            for (var i = 0; i < lignes.Length; i++)
            {
                var brute = lignes[i];
                var nue = brute.TrimEnd('\r', ' ', '\t');
                var egal = nue.IndexOf('=');
                if (nue.Length > 0 && nue[0] != '#' && egal > 0
                    && valeurs.TryGetValue(nue[..egal], out var valeur))
                {
                    // Every line with a matching key is rewritten, so a key that appears twice in
                    // the old file gets the new value on both lines.
                    sb.Append(nue, 0, egal).Append('=').Append(valeur);
                    // Trailing spaces and tabs are dropped from a rewritten line, but its '\r' is
                    // kept so the line ending does not change.
                    if (brute.EndsWith('\r')) sb.Append('\r');
                    posees.Add(nue[..egal]);
                }
                else sb.Append(brute);
                // This restores each '\n' removed by Split except after the last piece. Whether
                // the file ends with a newline is therefore preserved.
                if (i < lignes.Length - 1) sb.Append('\n');
            }
        }
        var restantes = ordre.Where(c => !posees.Contains(c)).ToList();
        // If the file did not end with a newline, one is added so the first appended key starts
        // its own line.
        if (restantes.Count > 0 && sb.Length > 0 && sb[^1] != '\n') sb.Append(fin);
        foreach (var cle in restantes) sb.Append(cle).Append('=').Append(valeurs[cle]).Append(fin);
        return sb.ToString();
    }
}

/// <summary>
/// Reglages counts the settings kept, and Ecartes counts those dropped for a value the server would
/// refuse.
/// </summary>
public sealed record PresetFabrique(string Contenu, int Reglages, int Ecartes);
