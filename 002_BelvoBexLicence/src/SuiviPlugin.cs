using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelvoBex.Licence;

/// <summary>
/// Surveiller le plugin dans chaque X-Plane, et le rétablir quand il est en retard ou abîmé.
/// </summary>
/// <remarks>
/// L'état d'un X-Plane est une fonction de sa fiche, de l'empreinte du paquet
/// et de ce qui tourne.
/// </remarks>
public static class SuiviPlugin
{
    /// <summary>Le drapeau d'une version écartée dans un X-Plane.</summary>
    public const string FichierIgnoree = "ignoree.txt";

    /// <summary>Le drapeau d'une mise à jour préparée, qui se termine au lancement suivant.</summary>
    public const string FichierPrete = "prete.txt";

    /// <summary>Le fichier plugin précédent, gardé pendant une mise à jour en cours.</summary>
    public const string SuffixeAncien = ".ancien";

    /// <summary>Le plugin est en retard : une pose est attendue.</summary>
    public static bool PoseAttendue(EtatSuivi e) => e == EtatSuivi.EnRetard || e == EtatSuivi.EnRetardOuvert;

    /// <summary>Les états que la surveillance suit : une pose attendue ou une mise à jour en chemin.</summary>
    public static bool Surveille(EtatSuivi e) => PoseAttendue(e) || e == EtatSuivi.MiseAJourEnCours || e == EtatSuivi.MiseAJourAuLancement;

    /// <summary>Les états pour lesquels le bandeau peut être masqué.</summary>
    public static bool Masquable(EtatSuivi e) => e == EtatSuivi.Ecartee || e == EtatSuivi.FichierDifferent || e == EtatSuivi.MiseAJourEnCours || e == EtatSuivi.MiseAJourAuLancement;

    /// <summary>Le fichier plugin dans l'archive.</summary>
    public static string EntreeBinaire => "BelvoBex/64/" + Plateforme.FichierPlugin;

    /// <summary>
    /// Le fichier plugin posé dans un X-Plane : <c>plugins/BelvoBex/64/…</c>.
    /// </summary>
    public static string BinairePose(string xplane) => Path.Combine(Installation.DossierPlugin(xplane), "64", Plateforme.FichierPlugin);

    /// <summary>
    /// SHA-256 gives 32 bytes, so this is always 64 lowercase hex characters.
    /// </summary>
    private static string Hex(byte[] h) => Convert.ToHexString(h).ToLowerInvariant();

    /// <summary>
    /// L'empreinte du plugin qu'un paquet livre. <c>null</c> si l'archive ne
    /// le contient pas.
    /// </summary>
    public static string? EmpreinteDuPaquet(Stream paquet)
    {
        // leaveOpen keeps the caller's stream open after the archive is disposed; the caller still
        // owns and closes it.
        using var archive = new ZipArchive(paquet, ZipArchiveMode.Read, leaveOpen: true);
        // Backslashes are turned into slashes first, so an archive written with Windows separators
        // still matches. If several entries match, only the first is hashed.
        var entree = archive.Entries.FirstOrDefault(z => z.FullName.Replace('\\', '/') == EntreeBinaire);
        if (entree == null) return null;
        using var flux = entree.Open();
        return Hex(SHA256.HashData(flux));
    }

    /// <summary>
    /// L'empreinte du plugin qui est posé — <c>null</c> s'il a disparu ou ne
    /// se lit pas. On le lit en <c>FileMode.Open</c> : le lire ne le crée jamais.
    /// </summary>
    public static string? EmpreintePosee(string xplane)
    {
        var chemin = BinairePose(xplane);
        try
        {
            if (!File.Exists(chemin)) return null;
            // The share flags let a running X-Plane or an installer keep writing or deleting the
            // file while it is hashed. If the file vanishes after the Exists check, Open throws
            // and the catch below returns null.
            using var flux = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return Hex(SHA256.HashData(flux));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file counts as missing. In Juger, a null hash never equals the
            // expected one, so the state becomes FichierDifferent.
            return null;
        }
    }

    private static string FichierEcart(string xplane) => Path.Combine(Installation.DossierPlugin(xplane), "mise_a_jour", FichierIgnoree);

    /// <summary>Le numéro de version qu'un drapeau porte, ou <c>null</c>.</summary>
    private static string? LireNumero(string fichier)
    {
        try
        {
            if (!File.Exists(fichier)) return null;
            var s = File.ReadAllText(fichier).Trim();
            // The content is trimmed, and anything that is not a version number is treated as if
            // there were no flag.
            return ManifesteVersion.EstNumero(s) ? s : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>La version écartée dans ce X-Plane, ou <c>null</c>.</summary>
    public static string? VersionEcartee(string xplane) => LireNumero(FichierEcart(xplane));

    /// <summary>La version d'une mise à jour préparée dans ce X-Plane, ou <c>null</c>.</summary>
    public static string? VersionPreparee(string xplane) =>
        LireNumero(Path.Combine(Installation.DossierPlugin(xplane), "mise_a_jour", FichierPrete));

    /// <summary>
    /// La version préparée, si elle n'est pas plus ancienne que <paramref name="version"/> ;
    /// <c>null</c> sinon.
    /// </summary>
    public static string? PrepareeAJour(string xplane, string version)
    {
        var preparee = VersionPreparee(xplane);
        // A prepared version equal to or newer than version is returned; an older one is ignored.
        if (preparee == null || PlusieursXPlane.PlusAncienne(preparee, version)) return null;
        return preparee;
    }

    /// <summary>
    /// Lever l'écart posé pour <paramref name="version"/> dans chaque X-Plane.
    /// Rend la liste des X-Plane libérés.
    /// </summary>
    public static List<string> LeverEcartApresMiseAJour(IEnumerable<string> xplanes, string version)
    {
        var leves = new List<string>();
        // The same path in another case is handled once.
        foreach (var x in xplanes.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Only a flag naming exactly this version, by ordinal string equality, is removed. A
            // flag that cannot be deleted is skipped and left out of the result.
            if (VersionEcartee(x) != version) continue;
            try
            {
                File.Delete(FichierEcart(x));
                leves.Add(x);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
        }
        return leves;
    }

    /// <summary>
    /// L'état d'un X-Plane : <c>null</c> s'il n'a pas de fiche. Une mise à jour
    /// préparée ou en cours passe avant la fiche ; un X-Plane qui tourne la
    /// garde en cours.
    /// </summary>
    public static SuiviXPlane? Juger(string xplane, string version, string? empreinteAttendue, Func<string, bool> tourne, IReadOnlyDictionary<string, string>? quandMeme = null)
    {
        var (etat, fiche) = Installation.LireFiche(xplane);
        if (etat == EtatFiche.Absente) return null;
        // An unreadable sheet gives an empty installed version here.
        var posee = fiche?.Version ?? "";

        var preparee = VersionPreparee(xplane);
        // A prepared flag or a leftover .ancien file means an update is under way. This is checked
        // before the sheet, so a sheet that is stale or unreadable mid-update does not show as
        // EnRetard or FicheIllisible.
        if (preparee != null || File.Exists(BinairePose(xplane) + SuffixeAncien))
        {
            // While running, the update counts as in progress even with only the .ancien file and
            // no prepared version.
            if (tourne(xplane))
                return new SuiviXPlane(xplane, posee, EtatSuivi.MiseAJourEnCours, preparee);
            // When closed, only a prepared version that is not older than version wins. Otherwise
            // the sheet decides below.
            if (preparee != null && !PlusieursXPlane.PlusAncienne(preparee, version))
                return new SuiviXPlane(xplane, posee, EtatSuivi.MiseAJourAuLancement, preparee);
        }

        // The sheet exists but could not be read.
        if (fiche == null) return new SuiviXPlane(xplane, "", EtatSuivi.FicheIllisible, null);

        if (PlusieursXPlane.PlusAncienne(fiche.Version, version))
        {
            var ecarte = VersionEcartee(xplane);
            // A skip is overridden only when quandMeme holds exactly the skipped version for this
            // X-Plane.
            var ecartContourne = quandMeme != null && quandMeme.TryGetValue(xplane, out var prop) && prop == ecarte;
            // A skip older than version is ignored: skipping 2.1 does not hold back 2.3. With
            // version 2.3, skip 2.4 and quandMeme[x] = "2.4", the state is EnRetard, not Ecartee.
            var etatFiche = ecarte != null && !PlusieursXPlane.PlusAncienne(ecarte, version) && !ecartContourne
                ? EtatSuivi.Ecartee
                : tourne(xplane) ? EtatSuivi.EnRetardOuvert : EtatSuivi.EnRetard;
            return new SuiviXPlane(xplane, fiche.Version, etatFiche, null);
        }
        // A newer installed plugin is left alone and its file is not hashed.
        if (PlusieursXPlane.PlusAncienne(version, fiche.Version))
            return new SuiviXPlane(xplane, fiche.Version, EtatSuivi.PlusRecente, null);

        // The file is compared only when an expected hash is given. The comparison ignores case,
        // and a missing file counts as different.
        var fichierDifferent = empreinteAttendue != null && !string.Equals(EmpreintePosee(xplane), empreinteAttendue, StringComparison.OrdinalIgnoreCase);
        return new SuiviXPlane(xplane, fiche.Version, fichierDifferent ? EtatSuivi.FichierDifferent : EtatSuivi.AJour, null);
    }

    /// <summary>Les installations montrées, dans l'ordre donné, les doublons une fois — par chemin, sans tenir compte de la casse.</summary>
    public static List<SuiviXPlane> Etats(IEnumerable<string> xplanes, string version, string? empreinteAttendue, Func<string, bool> tourne, IReadOnlyDictionary<string, string>? quandMeme = null)
        => UnAUn(xplanes, version, empreinteAttendue, tourne, quandMeme).ToList();

    private static IEnumerable<SuiviXPlane> UnAUn(IEnumerable<string> xplanes, string version, string? empreinteAttendue, Func<string, bool> tourne, IReadOnlyDictionary<string, string>? quandMeme)
        => xplanes.Distinct(StringComparer.OrdinalIgnoreCase).Select(x => Juger(x, version, empreinteAttendue, tourne, quandMeme)).OfType<SuiviXPlane>();

    /// <summary>
    /// Surveiller : mettre à jour chaque X-Plane en retard et fermé.
    /// <c>paquet</c> donne le paquet ouvert juste avant chaque pose et refermé
    /// aussitôt. Une pose qui échoue est notée dans les échecs.
    /// </summary>
    public static ResultatSuivi Suivre(IEnumerable<string> xplanes, string version, Func<Stream> paquet, Func<string, bool> tourne, string? empreinteAttendue, IReadOnlyDictionary<string, string>? quandMeme = null)
    {
        // Failures are keyed by path, ignoring case, like the deduplication.
        var res = new ResultatSuivi([], [], new Dictionary<string, EchecPose>(StringComparer.OrdinalIgnoreCase));
        foreach (var e in UnAUn(xplanes, version, empreinteAttendue, tourne, quandMeme))
        {
            // Only a closed, outdated X-Plane is installed. EnRetardOuvert waits for X-Plane to
            // close and is only recorded.
            if (e.Etat != EtatSuivi.EnRetard) { res.Etats.Add(e); continue; }
            try
            {
                // A fresh stream for each install means every install reads the package from its
                // start. It is closed even when the install throws.
                using var flux = paquet();
                Installation.Installer(flux, e.XPlane, version);
                res.MisAJour.Add(e.XPlane);
                // The state is set to AJour without judging again.
                res.Etats.Add(e with { Version = version, Etat = EtatSuivi.AJour, VersionPreparee = null });
            }
            catch (Exception ex) when (EchecPose.EstEchecDePose(ex))
            {
                res.Echecs[e.XPlane] = EchecPose.De(ex);
                // A failed X-Plane keeps its previous state.
                res.Etats.Add(e);
            }
        }
        return res;
    }

    /// <summary>
    /// Réparer : reposer le plugin là où l'état l'appelle et où X-Plane est
    /// fermé. Les X-Plane ouverts sont rendus à part.
    /// </summary>
    public static ResultatPartout Reparer(IEnumerable<string> xplanes, string version, Func<Stream> paquet, Func<string, bool> tourne, string? empreinteAttendue)
    {
        var res = new ResultatPartout([], [], []);
        // Every X-Plane is judged before the first install. No quandMeme is passed, so skips stay
        // Ecartee.
        foreach (var e in Etats(xplanes, version, empreinteAttendue, tourne))
        {
            // Every state that needs no repair lands in AJour, whatever it is.
            if (!AReparer(e.Etat)) { res.AJour.Add(e.XPlane); continue; }
            // Repair states do not record whether X-Plane runs, so it is checked here.
            if (tourne(e.XPlane)) { res.Ouverts.Add(e.XPlane); continue; }
            try
            {
                using var flux = paquet();
                Installation.Installer(flux, e.XPlane, version);
                res.MisAJour.Add(e.XPlane);
            }
            catch (Exception ex) when (EchecPose.EstEchecDePose(ex))
            {
                res.Echecs[e.XPlane] = EchecPose.De(ex);
            }
        }
        return res;
    }

    /// <summary>
    /// Installer quand même là où la mise à jour a été écartée : l'écart d'une
    /// version plus récente que la nôtre est contourné par <paramref name="quandMeme"/>,
    /// les autres écarts sont levés. Un écart qui ne se lève pas est rendu en échec.
    /// </summary>
    public static ResultatSuivi InstallerQuandMeme(IEnumerable<string> xplanes, string version, Func<Stream> paquet, Func<string, bool> tourne, string? empreinteAttendue, Dictionary<string, string> quandMeme)
    {
        // Passing quandMeme means X-Plane installs already overridden no longer come out as
        // Ecartee and are not picked again.
        var reamorces = Etats(xplanes, version, empreinteAttendue, tourne, quandMeme)
            .Where(e => e.Etat == EtatSuivi.Ecartee).Select(e => e.XPlane).ToList();
        var refuses = new Dictionary<string, EchecPose>(StringComparer.OrdinalIgnoreCase);
        foreach (var x in reamorces)
        {
            var ecarte = VersionEcartee(x);
            // A skip of a version newer than ours is kept, and the override goes into the caller's
            // dictionary. With version 2.3 and skip 2.4, quandMeme[x] = "2.4". Any other skip flag
            // is deleted.
            if (ecarte != null && PlusieursXPlane.PlusAncienne(version, ecarte))
                quandMeme[x] = ecarte;
            else
                try { File.Delete(FichierEcart(x)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { refuses[x] = EchecPose.De(ex); }
        }
        // Suivre judges again with the updated quandMeme, so these now come out EnRetard, or
        // EnRetardOuvert and left waiting if X-Plane runs.
        var res = Suivre(reamorces.Where(x => !refuses.ContainsKey(x)), version, paquet, tourne, empreinteAttendue, quandMeme);
        // A flag that could not be deleted is reported with the install failures.
        foreach (var (x, echec) in refuses) res.Echecs[x] = echec;
        return res;
    }

    /// <summary>Les X-Plane où une pose est attendue, dans l'ordre des états.</summary>
    public static List<string> PosesEnAttente(IEnumerable<SuiviXPlane> etats)
        => etats.Where(e => PoseAttendue(e.Etat))
            .Select(e => e.XPlane).ToList();

    /// <summary>
    /// Les X-Plane dont la pose attend leur fermeture : ouverts et en retard,
    /// ou en retard sans refus.
    /// </summary>
    public static List<string> AttenteFermeture(IEnumerable<SuiviXPlane> etats, IReadOnlyCollection<string> refuses) =>
        etats.Where(e => e.Etat == EtatSuivi.EnRetardOuvert || (e.Etat == EtatSuivi.EnRetard && !refuses.Contains(e.XPlane, StringComparer.OrdinalIgnoreCase)))
            .Select(e => e.XPlane).ToList();

    /// <summary>Les boutons que le bandeau montre pour ces installations.</summary>
    public static BoutonsBandeau Boutons(IReadOnlyCollection<SuiviXPlane> montres)
    {
        // Only states the banner has something to say about are counted. The hide button needs at
        // least one such state, and all of them hideable.
        var l = montres.Where(e => PoseAttendue(e.Etat) || Masquable(e.Etat) || AReparer(e.Etat)).ToList();
        return new BoutonsBandeau(
            l.Any(e => AReparer(e.Etat)),
            l.Any(e => e.Etat == EtatSuivi.Ecartee),
            l.Count > 0 && l.All(e => Masquable(e.Etat)));
    }

    /// <summary>
    /// Ce que le bandeau dit à chaque installation, sur les mêmes états que la
    /// page Surveillance. Les installations sans rien à dire n'ont pas de ligne.
    /// </summary>
    public static List<string> LignesBandeau(IEnumerable<SuiviXPlane> etats, string version, IReadOnlyCollection<string>? refuses = null, IReadOnlyCollection<string>? discrets = null, Func<string, bool>? lanceurSeul = null) =>
        etats.Select<SuiviXPlane, string?>(e => e.Etat switch
        {
            EtatSuivi.EnRetardOuvert => (lanceurSeul?.Invoke(e.XPlane) ?? false)
                ? Textes.T("Application {0} · plugin {1} dans {2}. Le lanceur de BelvoBex est ouvert : X-Plane démarre, ou une fenêtre « BelvoBex » attend que tu cliques sur OK. Laisse l'application ouverte ; le plugin se mettra à jour une fois X-Plane et le lanceur fermés.", version, e.Version, e.XPlane)
                : Textes.T("Application {0} · plugin {1} dans {2}. Laisse l'application ouverte et ferme X-Plane : le plugin se mettra à jour.", version, e.Version, e.XPlane),
            EtatSuivi.EnRetard => (discrets?.Contains(e.XPlane, StringComparer.OrdinalIgnoreCase) ?? false)
                ? Textes.T("Application {0} · plugin {1} dans {2} : X-Plane vient de se fermer, nouvel essai dans {3} s.", version, e.Version, e.XPlane, (int)RelancesPose.Delais[0].TotalSeconds)
                : (refuses?.Contains(e.XPlane, StringComparer.OrdinalIgnoreCase) ?? false)
                ? Textes.T("Application {0} · plugin {1} dans {2} : le plugin n'a pas pu être mis à jour, nouvel essai dans quelques minutes et à la prochaine fermeture d'X-Plane.", version, e.Version, e.XPlane)
                : Textes.T("Application {0} · plugin {1} dans {2} : le plugin va être mis à jour.", version, e.Version, e.XPlane),
            EtatSuivi.Ecartee => Textes.T("Application {0} · plugin {1} dans {2} : la mise à jour du plugin a été écartée dans ce X-Plane (« Ignorer cette version » ou « Revenir à la … ») ; elle ne se fait pas d'elle-même.", version, e.Version, e.XPlane),
            EtatSuivi.FichierDifferent => Textes.T("Le plugin posé dans {0} n'est pas celui de BelvoBex {1} (remplacé à la main ?) : « Réparer » le réinstalle.", e.XPlane, version),
            EtatSuivi.FicheIllisible => Textes.T("L'installation de BelvoBex dans {0} est abîmée (sa fiche d'installation est illisible : une pose interrompue ?) : « Réparer » repose le plugin.", e.XPlane),
            EtatSuivi.MiseAJourEnCours => e.VersionPreparee != null
                ? Textes.T("Plugin {0} dans {1} : sa mise à jour vers la {2} est en cours, elle se termine à la fermeture d'X-Plane.", Posee(e), e.XPlane, e.VersionPreparee)
                : Textes.T("Plugin {0} dans {1} : sa mise à jour est en cours, elle se termine à la fermeture d'X-Plane.", Posee(e), e.XPlane),
            EtatSuivi.MiseAJourAuLancement => Textes.T("Plugin {0} dans {1} : sa mise à jour vers la {2} est prête, elle se termine au prochain lancement d'X-Plane.", Posee(e), e.XPlane, e.VersionPreparee ?? "?"),
            _ => null,
        }).OfType<string>().ToList();

    /// <summary>
    /// An empty version comes from an unreadable sheet and is shown as "?".
    /// </summary>
    private static string Posee(SuiviXPlane e) => e.Version.Length > 0 ? e.Version : "?";

    /// <summary>
    /// L'état appelle une réparation.
    /// </summary>
    public static bool AReparer(EtatSuivi e) => e == EtatSuivi.FichierDifferent || e == EtatSuivi.FicheIllisible;

    /// <summary>
    /// Le message d'état général : l'application et le plugin, à jour ou non.
    /// <c>null</c> quand il n'y a rien à dire.
    /// </summary>
    public static string? Message(string version, IReadOnlyCollection<string> poses, IReadOnlyCollection<SuiviXPlane> etats, bool apresMiseAJour)
    {
        // With no states at all, this is true.
        var partout = etats.All(e => e.Etat == EtatSuivi.AJour || e.Etat == EtatSuivi.PlusRecente);
        if (poses.Count > 0)
        {
            // If any X-Plane is not up to date or newer, only the count is given.
            if (!partout) return Textes.T("BelvoBex {0} est installé dans {1} X-Plane.", version, poses.Count);
            if (poses.Count <= 1)
                return Textes.T("BelvoBex {0} est installé : l'application et le plugin sont à jour.", version);
            return Textes.T("BelvoBex {0} est installé dans {1} X-Plane : l'application et le plugin sont à jour.", version, poses.Count);
        }

        // With nothing installed this run, a message is given only right after an application
        // update.
        if (!apresMiseAJour) return null;
        return etats.Count == 0
            ? Textes.T("L'application est à jour ({0}). Le plugin n'est installé dans aucun X-Plane : page Installation, « Installer ».", version)
            : partout ? Textes.T("BelvoBex {0} : l'application et le plugin sont à jour.", version) : Textes.T("L'application est à jour ({0}).", version);
    }

    /// <summary>
    /// Le message d'une pose qui a échoué dans un X-Plane, selon sa raison.
    /// </summary>
    public static string? MessageEchec(string xplane, EchecPose echec)
    {
        switch (echec.Raison)
        {
            case RaisonEchec.Droits: return Textes.T("Le plugin n'a pas pu être installé dans {0} : l'accès à son dossier est refusé (droits du dossier, antivirus, ou X-Plane en train de démarrer).", xplane);
            case RaisonEchec.DisquePlein: return Textes.T("Le plugin n'a pas pu être installé dans {0} : le disque est plein. Libère de la place sur ce disque.", xplane);
            case RaisonEchec.FichierPris: return Textes.T("Le plugin n'a pas pu être installé dans {0} : un de ses fichiers est encore utilisé (X-Plane en train de démarrer, antivirus ?).", xplane);
            // Unclassified failures show their detail text.
            default: return Textes.T("Le plugin n'a pas pu être installé dans {0} ({1}).", xplane, echec.Detail);
        }
    }

    /// <summary>Les messages de plusieurs échecs, un par ligne.</summary>
    public static string MessagesEchec(IEnumerable<KeyValuePair<string, EchecPose>> echecs)
        => string.Join("\n", echecs.Select(e => MessageEchec(e.Key, e.Value)));

    /// <summary>La question posée à la fermeture quand des poses attendent encore.</summary>
    public static string? QuestionFermeture(IReadOnlyCollection<string> attente)
    {
        // The X-Plane paths are listed on one line, separated by commas.
        return Textes.T("Le plugin n'est pas encore à jour dans {0}. C'est l'application qui l'installe, dès que X-Plane est fermé : la garder ouverte, réduite, jusque-là ? Elle se fermera d'elle-même une fois le plugin à jour.", string.Join(", ", attente));
    }

    /// <summary>
    /// La question posée quand le plugin a déjà préparé une autre mise à jour.
    /// </summary>
    public static string? QuestionPreparee(string preparee, string version)
    {
        // {0} appears twice, so both places show the prepared version.
        return Textes.T("Le plugin de ce X-Plane a préparé sa mise à jour vers la {0} : elle se termine au prochain lancement d'X-Plane. Installer la {1} à la place ? La {0} serait abandonnée.", preparee, version);
    }
}
