using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BelvoBex.Licence;

/// <summary>
/// La bibliothèque de feux : le fichier partagé de placements se remplit avion par
/// avion. Ce module lit et écrit ce fichier partagé (light_placement.txt, dans le
/// dossier du plugin), l'extrait pour un partage et installe un partage reçu.
/// </summary>
public static class BibliothequeFeux
{
    /// <summary>Le fichier partagé des placements, dans le dossier du plugin.</summary>
    public const string Fichier = "light_placement.txt";

    /// <summary>
    /// Les copies du fichier faites avant une installation commencent par ce motif,
    /// dans le dossier « sauvegardes » du plugin.
    /// </summary>
    public const string PrefixeCopie = "avant-bibliotheque-";

    /// <summary>Le plafond des octets d'un partage de placements.</summary>
    public const int OctetsMax = 65536;

    /// <summary>Le plafond des feux d'un partage de placements.</summary>
    public const int FeuxMax = 500;

    /// <summary>La longueur maximale d'une description, en unités UTF-16 comme String.Length.</summary>
    public const int DescriptionMax = 300;

    /// <summary>
    /// La ligne d'en-tête d'un fichier de placements créé par l'application : chaque
    /// ligne de placement suit l'ordre qu'elle décrit.
    /// </summary>
    public const string EnTete = "# BelvoBex - placement des feux par l'utilisateur v1 -- \"avion\" role indice x_mm y_mm z_mm (position ecrite dans l'OBJ) x_m y_m z_m (decalage, +X droite +Y haut +Z arriere) cap_deg site_deg rayon";

    /// <summary>La profondeur de dossiers explorée sous /Aircraft/ pour trouver les .acf.</summary>
    public const int ProfondeurAvions = 6;

    /// <summary>Vrai si c'est un nom de fichier d'avion valable (un .acf sans caractère interdit).</summary>
    public static bool EstNomAvion(string? avion)
    {
        return avion != null && NomAvion.IsMatch(avion);
    }

    /// <summary>Pseudo normalisé (espaces resserrés), ou null s'il ne suit pas le motif.</summary>
    public static string? Pseudo(string? brut)
    {
        if (brut == null) return null;
        // The text is trimmed and each run of whitespace collapsed, so "  Jean   Luc " gives "Jean
        // Luc". The 3 to 24 limit applies to the collapsed form.
        var pseudo = Regex.Replace(brut.Trim(), @"\s+", " ");
        return FormePseudo.IsMatch(pseudo) ? pseudo : null;
    }

    private static string FichierPlacements(string xplane)
    {
        return Path.Combine(Installation.DossierPlugin(xplane), Fichier);
    }

    private static string LireTexte(string fichier)
    {
        return File.Exists(fichier) ? File.ReadAllText(fichier) : "";
    }

    /// <summary>Le chemin relatif à la racine de ce X-Plane, ou null s'il n'y est pas.</summary>
    public static string? Relatif(string xplane, string chemin)
    {
        var racine = SauvegardeReglages.Racine(xplane) + "/";
        // The prefix match ignores case and requires the separator. With root "R",
        // "R/Aircraft/a.acf" gives "Aircraft/a.acf", while "R2/a.acf" and "R/" give null.
        if (!chemin.StartsWith(racine, StringComparison.OrdinalIgnoreCase) || chemin.Length <= racine.Length)
            return null;
        return chemin[racine.Length..];
    }

    /// <summary>
    /// Les avions de la bibliothèque : ceux qui ont des placements dans le fichier
    /// partagé, plus ceux qui ont des réglages propres dans les profils du plugin,
    /// comptés à 0 feu s'ils n'ont aucun placement.
    /// </summary>
    public static List<AvionPlace> MesAvions(string xplane)
    {
        // Le fichier une fois pour tous les comptes.
        var feux = new Dictionary<string, int>(StringComparer.Ordinal);
        // A missing file reads as empty, so only aircraft with profiles are listed.
        foreach (var ligne in LireTexte(FichierPlacements(xplane))
                     .Split('\n', StringSplitOptions.None))
        {
            var chemin = LireChemin(ligne.Trim([' ', '\t', '\r']));
            if (chemin == null) continue;
            // Lights are counted by exact path. Two lines whose paths differ only by case count as
            // two aircraft.
            feux[chemin.Value.Chemin] = feux.GetValueOrDefault(chemin.Value.Chemin) + 1;
        }
        var profils = ProfilsAvions.LireFichier(xplane);
        // A profile with no values does not add an aircraft on its own.
        return feux.Keys
            .Union(profils.Where(p => p.Value.Valeurs.Count > 0).Select(p => p.Key),
                StringComparer.Ordinal)
            .Select(c =>
            {
                var profil = profils.GetValueOrDefault(c);
                // Relatif is null for an aircraft outside this X-Plane's root, and such an
                // aircraft is still listed.
                return new AvionPlace(NomDe(c), c, Relatif(xplane, c), feux.GetValueOrDefault(c),
                    profil?.Valeurs.Count ?? 0, profil?.Actif == true);
            })
            .OrderBy(a => a.Avion, StringComparer.OrdinalIgnoreCase)
            .ThenBy(a => a.Chemin, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Les lignes du fichier partagé qui visent cet avion, réécrites avec son chemin
    /// relatif pour être partagées.
    /// </summary>
    public static string Extraire(string xplane, string chemin)
    {
        var relatif = Relatif(xplane, chemin) ?? throw new InvalidOperationException(
            Textes.T("Cet avion n'est pas dans ce X-Plane : ses placements ne se partagent pas d'ici."));
        var lignes = Lignes(xplane, chemin, relatif);
        // Lignes returns "" when no line matches.
        if (lignes.Length == 0)
            throw new InvalidOperationException(
                Textes.T("Cet avion n'a plus de placements de feux dans ce X-Plane."));
        return lignes;
    }

    /// <summary>Les lignes du fichier partagé qui visent cet avion, chemin réécrit.</summary>
    private static string Lignes(string xplane, string chemin, string relatif)
    {
        var serie = new StringBuilder();
        foreach (var brute in LireTexte(FichierPlacements(xplane))
                     .Split('\n', StringSplitOptions.None))
        {
            var ligne = brute.Trim([' ', '\t', '\r']);
            var cheminLu = LireChemin(ligne);
            // The match is ordinal, so a line whose path differs only by case is not taken.
            if (cheminLu == null || cheminLu.Value.Chemin != chemin) continue;
            // The rest of the line keeps its separator and its fields as written.
            serie.Append(Citer(relatif)).Append(ligne[cheminLu.Value.Suite..]).Append('\n');
        }
        return serie.ToString();
    }

    /// <summary>
    /// Ce qu'il y a à partager pour cet avion : ses placements de feux, ses réglages propres
    /// à lui, ou les deux.
    /// </summary>
    public static PartageAvion PreparerPartage(string xplane, string chemin, bool avecReglages)
    {
        var relatif = Relatif(xplane, chemin) ?? throw new InvalidOperationException(
            Textes.T("Cet avion n'est pas dans ce X-Plane : il ne se partage pas d'ici."));
        var lignes = Lignes(xplane, chemin, relatif);
        var reglages = ProfilsAvions.LireFichier(xplane).GetValueOrDefault(chemin);
        // Fabriquer runs only when settings are asked for. A null Contenu counts as no settings.
        var fabrique = avecReglages ? ProfilsAvions.Fabriquer(reglages) : null;
        if (lignes.Length == 0 && fabrique?.Contenu == null)
        {
            // Des réglages existent mais n'ont pas été demandés : le message le dit.
            var aDesReglages = !avecReglages && reglages?.Valeurs is { Count: > 0 };
            throw new InvalidOperationException(aDesReglages
                ? Textes.T("Cet avion n'a pas de placements de feux : coche « Avec mes réglages pour cet avion » pour partager ses réglages.")
                : Textes.T("Rien à partager pour cet avion : ni placements de feux, ni réglages propres dans ce X-Plane."));
        }
        // The light count is the number of newlines, one per extracted line.
        return new PartageAvion(lignes, fabrique?.Contenu,
            lignes.Count(c => c == '\n'), fabrique?.Contenu == null ? 0 : fabrique.Reglages,
            fabrique?.Ecartes ?? 0);
    }

    /// <summary>
    /// Le chemin complet à garder pour un avion : celui déjà écrit dans le fichier
    /// partagé s'il n'en diffère que par la casse, le chemin local sinon.
    /// </summary>
    public static string CheminEcrit(string xplane, string relatifLocal)
    {
        var local = SauvegardeReglages.Racine(xplane) + "/" + relatifLocal;
        foreach (var ligne in LireTexte(FichierPlacements(xplane))
                     .Split('\n', StringSplitOptions.None))
        {
            var chemin = LireChemin(ligne.Trim([' ', '\t', '\r']));
            // The first line matching without regard to case decides, so the file keeps the
            // spelling already in it.
            if (chemin != null && chemin.Value.Chemin.Equals(local, StringComparison.OrdinalIgnoreCase))
                return chemin.Value.Chemin;
        }
        return local;
    }

    /// <summary>
    /// Les placements qu'on va poser, prêts à écrire, ou null avec la raison s'ils ne
    /// tiennent pas : un seul avion, un chemin relatif qui finit par son fichier, des
    /// lignes complètes et des valeurs dans leurs bornes. Deux lignes pour le même feu
    /// (même rôle, indice et position) n'en font qu'une, la dernière.
    /// </summary>
    public static PlacementsVerifies? Verifier(string? contenu, string avion, out string raison)
    {
        raison = "";
        if (!EstNomAvion(avion)) { raison = "avion"; return null; }
        if (string.IsNullOrEmpty(contenu)) { raison = "vide"; return null; }
        // The size is counted in UTF-8 bytes, not characters, and before any parsing, so an
        // oversized share is refused without being split.
        if (Encoding.UTF8.GetByteCount(contenu) > OctetsMax) { raison = "taille"; return null; }
        string? cheminCommun = null;
        // Des lignes pour le même feu valent un seul feu.
        var lignesParFeu = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var brute in contenu.Split('\n', StringSplitOptions.None))
        {
            var ligne = brute.Trim([' ', '\t', '\r']);
            // Blank lines and # comments, a header included, are skipped. A share made only of
            // them ends as "vide" below.
            if (ligne.Length == 0 || ligne[0] == '#') continue;
            if (LireChemin(ligne) is not { } chemin) { raison = "ligne"; return null; }
            var relatif = chemin.Chemin;
            // The path must be relative and must name this aircraft's file, ignoring case, either
            // as its last segment or on its own.
            if (!CheminRelatif(relatif) || !(relatif.EndsWith("/" + avion, StringComparison.OrdinalIgnoreCase) || relatif.Equals(avion, StringComparison.OrdinalIgnoreCase))) { raison = "chemin"; return null; }
            // The first path seen is the one written back. Later lines may differ from it only by
            // case.
            if (cheminCommun == null) cheminCommun = relatif;
            else if (!cheminCommun.Equals(relatif, StringComparison.OrdinalIgnoreCase)) { raison = "avions"; return null; }
            var champs = ligne[chemin.Suite..].Split((char[])[' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            // Eleven fields follow the path: role, index, three integer millimetre positions and
            // six reals, in the order EnTete gives.
            if (champs.Length != 11 || !Roles.Contains(champs[0], StringComparer.Ordinal)) { raison = "ligne"; return null; }
            if (!int.TryParse(champs[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out _)) { raison = "ligne"; return null; }
            for (var i = 0; i < 3; i++)
                if (!long.TryParse(champs[2 + i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var mm) || Math.Abs(mm) > 1_000_000) { raison = "ligne"; return null; }
            var reels = new double[6];
            for (var i = 0; i < 6; i++)
                if (!double.TryParse(champs[5 + i], NumberStyles.Float, CultureInfo.InvariantCulture, out reels[i]) || !double.IsFinite(reels[i])) { raison = "ligne"; return null; }
            // The bounds, in order: offsets up to 50 m either way on X, Y and Z, heading within
            // ±180, elevation within ±90, radius from 0.25 to 4.
            if (Math.Abs(reels[0]) > 50 || Math.Abs(reels[1]) > 50 || Math.Abs(reels[2]) > 50 || Math.Abs(reels[3]) > 180 || Math.Abs(reels[4]) > 90 || reels[5] < 0.25 || reels[5] > 4) { raison = "bornes"; return null; }
            // The key is the role, the index and the three millimetre fields as written, so a
            // later line for the same light replaces the earlier one. The fields are rejoined with
            // single spaces, so tabs and repeated spaces do not survive.
            lignesParFeu[$"{champs[0]} {champs[1]} {champs[2]} {champs[3]} {champs[4]}"] = string.Join(' ', champs);
            // This is checked after insertion, so only distinct lights count toward FeuxMax: 500
            // pass and the 501st fails.
            if (lignesParFeu.Count > FeuxMax) { raison = "nombre"; return null; }
        }
        if (cheminCommun == null) { raison = "vide"; return null; }
        var serie = new StringBuilder();
        foreach (var partagee in lignesParFeu.Values)
            serie.Append(Citer(cheminCommun)).Append(' ').Append(partagee).Append('\n');
        var barre = cheminCommun.LastIndexOf('/');
        // The third value is the folder part. "Aircraft/A330/A330.acf" gives "Aircraft/A330", and
        // a bare "A330.acf" gives "".
        return new PlacementsVerifies(serie.ToString(), lignesParFeu.Count, barre < 0 ? "" : cheminCommun[..barre]);
    }

    /// <summary>La raison d'un refus de Verifier, en mots.</summary>
    public static string Raison(string raison)
    {
        // Any code not listed, "ligne" included, reads as an unreadable line.
        return raison switch
        {
            "avion" => Textes.T("le nom du fichier de l'avion"),
            "vide" => Textes.T("aucun feu"),
            "taille" => Textes.T("trop gros"),
            "chemin" => Textes.T("le chemin de l'avion"),
            "avions" => Textes.T("plusieurs avions à la fois"),
            "bornes" => Textes.T("un réglage hors des bornes du plugin"),
            "nombre" => Textes.T("trop de feux"),
            _ => Textes.T("une ligne illisible"),
        };
    }

    /// <summary>
    /// Les avions installés de ce X-Plane, chemins relatifs comme le fichier partagé : les
    /// .acf de /Aircraft/ à six niveaux de dossier au plus, dossiers inaccessibles ignorés.
    /// </summary>
    public static List<string> AvionsInstalles(string xplane)
    {
        var racine = Path.Combine(xplane, "Aircraft");
        if (!Directory.Exists(racine)) return [];
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
            MatchCasing = MatchCasing.CaseInsensitive, MaxRecursionDepth = ProfondeurAvions };
        return Directory.EnumerateFiles(racine, "*.acf", options)
            .Select(f => Path.GetRelativePath(xplane, f).Replace('\\', '/'))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// L'avion installé de ce nom le plus proche du dossier reçu : celui dont les derniers
    /// dossiers ressemblent le plus au dossier reçu, puis par ordre alphabétique.
    /// </summary>
    public static string? Choisir(IEnumerable<string> installes, string avion, string dossier)
    {
        var segmentsDossier = dossier.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return installes
            .Where(i => NomDe(i).Equals(avion, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(i => FinCommune(
                i.Split('/', StringSplitOptions.RemoveEmptyEntries)[..^1], segmentsDossier))
            .ThenBy(i => i, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>Les derniers segments communs de deux chemins (ce qui les sépare le moins l'un de l'autre).</summary>
    private static int FinCommune(string[] a, string[] b)
    {
        var n = 0;
        // Segments are compared from the end, stopping at the first difference or at the end of
        // the shorter path.
        while (n < a.Length && n < b.Length &&
               a[^(n + 1)].Equals(b[^(n + 1)], StringComparison.OrdinalIgnoreCase)) n++;
        return n;
    }

    /// <summary>
    /// Pose des placements dans le fichier partagé : ceux de cet avion remplacés, ceux
    /// des autres gardés. Le résultat porte le nombre de feux posés et, si le fichier
    /// existait, le chemin de sa copie de sauvegarde.
    /// </summary>
    public static ResultatInstallationFeux Installer(string xplane, string relatifLocal,
        string? contenu, DateTime maintenantUtc)
    {
        var avion = NomDe(relatifLocal);
        // The content is verified again even when InstallerPartage already checked it, so this
        // throws before any write on bad content.
        var verifies = Verifier(contenu, avion, out var raison) ??
            throw new InvalidDataException(Textes.T("Ces placements ne sont pas valables ({0}) : rien n'a été installé.", Raison(raison)));
        var dossier = Installation.DossierPlugin(xplane);
        var fichier = Path.Combine(dossier, Fichier);
        var existant = LireTexte(fichier);
        string cible = SauvegardeReglages.Racine(xplane) + "/" + relatifLocal;
        // A missing or empty file starts with the header. CRLF is folded to LF and trailing
        // newlines are dropped, so repeated installs do not pile up blank lines.
        var lignes = existant.Length == 0 ? new List<string> { EnTete }
            : existant.Replace("\r\n", "\n").TrimEnd('\n').Split('\n').ToList();
        // Le chemin déjà écrit (éventuellement en casse différente) est gardé quand il existe.
        foreach (var l in lignes)
        {
            var c = LireChemin(l.Trim([' ', '\t', '\r']));
            // The first line matching without regard to case fixes the spelling of the path.
            if (c != null && c.Value.Chemin.Equals(cible, StringComparison.OrdinalIgnoreCase)) { cible = c.Value.Chemin; break; }
        }
        // Every line for this aircraft is removed, whatever the case of its path. retirees counts
        // them.
        var retirees = lignes.RemoveAll(l => LireChemin(l.Trim([' ', '\t', '\r'])) is { } c && c.Chemin.Equals(cible, StringComparison.OrdinalIgnoreCase));
        foreach (var ligne in verifies.Contenu.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            lignes.Add(Citer(cible) + ligne[LireChemin(ligne)!.Value.Suite..]);
        string? copie = null;
        // The plugin folder is created so that a first install can write.
        Directory.CreateDirectory(dossier);
        if (File.Exists(fichier))
        {
            // The folder name is local time to the second. Two installs in the same second share a
            // folder, and the later copy overwrites the earlier one.
            copie = Path.Combine(dossier, SauvegardeReglages.DossierCopies,
                PrefixeCopie + maintenantUtc.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(copie);
            File.Copy(fichier, Path.Combine(copie, Fichier), true);
        }
        // Un fichier partiel ne doit jamais prendre la place de l'autre.
        var temporaire = fichier + ".tmp";
        try
        {
            // The text is written as UTF-8 without a byte order mark, with LF endings and one
            // final newline.
            File.WriteAllText(temporaire, string.Join('\n', lignes) + "\n", new UTF8Encoding(false));
            // The old file is replaced only once the new text has been written in full.
            File.Move(temporaire, fichier, true);
        }
        finally
        {
            // The temporary file is only left over when the write or the move failed. The
            // exception still propagates after this cleanup.
            if (File.Exists(temporaire)) File.Delete(temporaire);
        }
        return new ResultatInstallationFeux(cible, verifies.Feux, retirees, copie);
    }

    /// <summary>
    /// Pose à la fois les placements de feux partagés d'un avion et ses réglages s'il en a.
    /// Refusé si X-Plane est ouvert ; tout est vérifié avant la moindre écriture. Des
    /// réglages dont aucun n'est connu de cette version sont ignorés s'il y a des feux
    /// à poser, refusés sinon.
    /// </summary>
    public static ResultatInstallationPartage InstallerPartage(string xplane, string relatifLocal,
        string? contenu, string? reglages, DateTime maintenantUtc,
        IEnumerable<string>? ouverts = null)
    {
        // The refusal comes before anything is read or written.
        var refus = PlusieursXPlane.RefusOuvert(xplane, TexteFermerXPlane(), ouverts);
        if (refus != null) throw new InvalidOperationException(refus);
        var placements = !string.IsNullOrEmpty(contenu);
        var avecReglages = !string.IsNullOrEmpty(reglages);
        if (!placements && !avecReglages)
            throw new InvalidDataException(Textes.T("Ce partage est vide : ni placements de feux, ni réglages. Rien n'a été installé."));
        // Placements are checked here, before the settings and before any write. Installer checks
        // them again.
        if (placements && Verifier(contenu, NomDe(relatifLocal), out var raisonFeux) == null)
            throw new InvalidDataException(Textes.T("Ces placements ne sont pas valables ({0}) : rien n'a été installé.", Raison(raisonFeux)));
        ReglagesAvionVerifies? reglagesVerifies = null;
        var reglagesIgnores = 0;
        if (avecReglages)
        {
            reglagesVerifies = ProfilsAvions.Verifier(reglages, out var raisonReglages, out var detailReglages) ??
                throw new InvalidDataException(Textes.T("Les réglages de cet avion ne sont pas valables ({0}) : rien n'a été installé.",
                    ProfilsAvions.Raison(raisonReglages, detailReglages)));
            // When no setting has a key this version knows, the settings are dropped and counted
            // as ignored if there are lights to install, and refused otherwise.
            if (!reglagesVerifies.Reglages.Any(p => ProfilsAvions.EstCle(p.Key)))
            {
                if (!placements)
                    throw new InvalidDataException(Textes.T("Ces réglages d'avion ne portent aucun réglage que cette version de BelvoBex connaît : mets l'application à jour. Rien n'a été installé."));
                reglagesIgnores = reglagesVerifies.Reglages.Count;
                reglagesVerifies = null;
            }
        }
        // Lights are written before settings.
        var feux = placements ? Installer(xplane, relatifLocal, contenu, maintenantUtc) : null;
        var resultatReglages = reglagesVerifies == null ? null
            : ProfilsAvions.Poser(xplane, relatifLocal, reglagesVerifies, maintenantUtc);
        // The ignored count adds both dropped sets. The reported backup is the settings copy when
        // there is one, and the lights copy otherwise.
        return new ResultatInstallationPartage(feux, resultatReglages, reglagesIgnores + (resultatReglages?.Ignores ?? 0), resultatReglages?.CopieAvant ?? feux?.CopieAvant);
    }

    /// <summary>Le texte du refus d'installer quand X-Plane est ouvert.</summary>
    public static string TexteFermerXPlane()
    {
        return Textes.T("Ferme X-Plane avant d'installer : il réécrit les placements de feux et les réglages propres des avions.");
    }

    /// <summary>Le message de la confirmation selon ce que le partage transporte : feux, réglages, ou les deux.</summary>
    public static string QuestionInstaller(VuePartageFeux p, string local)
    {
        // A settings count of zero or less means lights only.
        if (p.Reglages <= 0)
            return Textes.T("Installer les placements de {0} ({1} feu(x)) pour {2} ?", p.Pseudo, p.Feux, local) + "\n\n" + Textes.T("Ils remplacent tes placements pour cet avion ; ceux d'avant sont gardés dans une copie.");
        // A light count of zero or less means settings only.
        if (p.Feux <= 0)
            return Textes.T("Installer les réglages de {0} ({1} réglage(s)) pour {2} ?", p.Pseudo, p.Reglages, local) + "\n\n" + Textes.T("Ils remplacent tes réglages propres à cet avion et sont allumés pour lui seul ; ceux d'avant sont gardés dans une copie. Tes placements de feux ne changent pas.");
        // The placeholders are numbered so that the pseudo stays the first argument.
        return Textes.T("Installer les placements ({1} feu(x)) et les réglages ({2} réglage(s)) de {0} pour {3} ?", p.Pseudo, p.Feux, p.Reglages, local) + "\n\n" + Textes.T("Ils remplacent tes placements et tes réglages propres à cet avion ; les réglages sont allumés pour lui seul. Ceux d'avant sont gardés dans une copie.");
    }

    /// <summary>
    /// Le bilan d'une installation complète (feux, réglages, ou les deux), avec les
    /// réglages d'une version plus récente ignorés au lieu d'arrêter.
    /// </summary>
    public static string MessageInstalle(ResultatInstallationPartage r, string local)
    {
        var feux = r.Feux?.Feux ?? 0;
        // Lights only, with nothing ignored, gets the short message.
        if (r.Reglages == null && r.ReglagesIgnores == 0)
            return r.CopieAvant != null
                ? Textes.T("Installé : {0} feu(x) pour {1}. Charge cet avion dans X-Plane pour les voir ; les placements d'avant sont gardés dans {2}.", feux, local, r.CopieAvant)
                : Textes.T("Installé : {0} feu(x) pour {1}. Charge cet avion dans X-Plane pour les voir.", feux, local);
        var texte = r.Reglages == null
            ? Textes.T("Installé : {0} feu(x) pour {1}. Charge cet avion dans X-Plane pour les voir.", feux, local)
            : Textes.T("Installé. Les réglages de cet avion sont allumés pour lui seul.") + " " +
              (r.Feux != null
                ? Textes.T("{0} feu(x) et {1} réglage(s) pour {2}. Charge cet avion dans X-Plane pour les voir.", feux, r.Reglages.Poses, local)
                : Textes.T("{0} réglage(s) pour {1}. Charge cet avion dans X-Plane pour les voir.", r.Reglages.Poses, local));
        if (r.ReglagesIgnores > 0)
            texte += " " + Textes.T("{0} réglage(s) d'une version plus récente ignoré(s) : mets l'application à jour pour les avoir.", r.ReglagesIgnores);
        if (r.CopieAvant != null)
            texte += " " + Textes.T("Ce qu'il y avait avant est gardé dans {0}.", r.CopieAvant);
        return texte;
    }

    /// <summary>
    /// Une phrase pour un code de refus du portail ; un code inconnu garde le message
    /// du portail tel quel.
    /// </summary>
    public static string MessageRefus(string code, string messagePortail)
    {
        return code switch
        {
            "PartageVide" => Textes.T("Rien à partager pour cet avion : ni placements de feux, ni réglages propres."),
            "ReglagesInvalides" => messagePortail.Length > 0
                ? messagePortail
                : Textes.T("Le serveur a refusé les réglages de cet avion : ils ne sont pas valables."),
            _ => messagePortail,
        };
    }

    // Le nom de fichier de l'avion : le dernier segment du chemin.
    private static string NomDe(string chemin)
    {
        return chemin[(chemin.LastIndexOf('/') + 1)..];
    }

    // Un chemin relatif sain : ni absolu, ni \ ni :, ni caractère de contrôle, ni segment vide, . ou ..
    private static bool CheminRelatif(string c)
    {
        // The length cap is 512 UTF-16 units. Splitting on '/' gives an empty segment for a
        // leading, trailing or doubled slash, so "a//b.acf" and "a/" fail here, as do "." and
        // "..".
        return c.Length is > 0 and <= 512 && c[0] != '/' && !c.Contains('\\') && !c.Contains(':')
            && !c.Any(char.IsControl) && !c.Split('/').Any(s => s is "" or "." or "..");
    }

    // Le chemin entre guillemets en tête de ligne (\ échappe le caractère suivant) et
    // la position qui suit le guillemet fermant, ou null.
    private static (string Chemin, int Suite)? LireChemin(string ligne)
    {
        if (ligne.Length == 0 || ligne[0] != '"') return null;
        var chemin = new StringBuilder();
        for (var i = 1; i < ligne.Length; i++)
        {
            var c = ligne[i];
            // A backslash takes the next character as it is, so \" does not end the path. A
            // backslash that is the last character of the line is kept as itself.
            if (c == '\\' && i + 1 < ligne.Length) { chemin.Append(ligne[++i]); continue; }
            // Suite points just past the closing quote, so the rest of the line starts with its
            // separator. An empty quoted path is refused like a line with no path.
            if (c == '"') return chemin.Length == 0 ? null : (chemin.ToString(), i + 1);
            chemin.Append(c);
        }
        // With no closing quote, the line is not a placement line.
        return null;
    }

    // Le chemin entre guillemets, \ et " échappés, tel que LireChemin le relit.
    private static string Citer(string chemin)
    {
        // Backslashes are doubled before quotes are escaped. In the other order, the backslashes
        // added for the quotes would be doubled too, and LireChemin would read the path back
        // wrong.
        return "\"" + chemin.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    // Les rôles de feu reconnus dans une ligne de placement.
    public static readonly string[] Roles = ["landing", "taxi", "spot", "navigation", "strobe", "beacon", "generic"];

    /// <summary>
    /// Un nom de fichier .acf sans caractère interdit : `/` `\` `:` `*` `?` `"` `<` `>` `|`
    /// ni caractère de contrôle.
    /// </summary>
    private static readonly Regex NomAvion = new(@"^[^/\\:*?""<>|\x00-\x1F]{1,120}\.acf$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Un pseudo de 3 à 24 caractères : lettres, chiffres, espace, _ . - au milieu.
    private static readonly Regex FormePseudo = new(@"^[\p{L}\p{N}](?:[\p{L}\p{N} _.\-]{1,22})[\p{L}\p{N}]$",
        RegexOptions.CultureInvariant);
}

/// <summary>
/// Un point d'un bilan : son état, son titre et son détail.
/// </summary>
public sealed record PointBilan(EtatPoint Etat, string Titre, string Detail);
