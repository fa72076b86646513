using BelvoBex.Licence;

namespace BelvoBex.Licence;

using System.Diagnostics;

/// <summary>
/// Comment démarrer X-Plane après l'installation : par Steam, par le lanceur de BelvoBex
/// ou directement, avec ce qu'on en dit à l'utilisateur.
/// </summary>
public static class LancementXPlane
{
    public const string AdresseSteam = "steam://rungameid/2014780";

    /// <summary>
    /// Le lanceur de BelvoBex dans le dossier de X-Plane, s'il y est.
    /// </summary>
    /// <param name="xplane">Le dossier de X-Plane.</param>
    /// <returns>Son chemin, ou <c>null</c> s'il n'est pas là.</returns>
    public static string? LanceurIci(string xplane)
    {
        // On Windows the lookup is delegated to Raccourcis. Every platform other than Windows and
        // Linux gets null, so on Mac Preparer never takes the launcher branch.
        if (OperatingSystem.IsWindows()) return Raccourcis.Lanceur(xplane);
        // Returns an absolute path only when the file exists. Otherwise it returns null, and the
        // launch falls back to the executable.
        if (OperatingSystem.IsLinux()) return File.Exists(EntreesMenuLinux.Lanceur(xplane)) ? Path.GetFullPath(EntreesMenuLinux.Lanceur(xplane)) : null;

        return null;
    }

    /// <summary>
    /// Comment démarrer X-Plane depuis son dossier, d'après les lieux et l'état de l'installation.
    /// </summary>
    /// <param name="xplane">Le dossier de X-Plane.</param>
    /// <returns>Le lancement à effectuer, avec ce qu'on en dit à l'écran.</returns>
    public static Lancement Preparer(string xplane)
    {
        bool deSteam = Steam.EstDeSteam(xplane);
        string? lanceur = LanceurIci(xplane);
        bool? optionSteamPosee = deSteam && lanceur is not null && Steam.Dossier() is { } steam ? Steam.OptionPosee(steam, lanceur) : null;
        // Outside Windows no compatibility setting is read, and both arguments are false.
        var reglage = OperatingSystem.IsWindows() ? Administrateur.ReglageExe(Path.Combine(xplane, "X-Plane.exe")) : new ReglageAdministrateur(false, false);
        // True only when the app runs elevated without a UAC prompt, meaning everything on the
        // machine starts elevated.
        bool applicationElevee = OperatingSystem.IsWindows() && Administrateur.ApplicationElevee && !Administrateur.ElevationParUac();
        // The last argument selects the all-users instruction: the mark is set for all users but
        // not for this account.
        return Preparer(xplane, deSteam, Installation.LireFiche(xplane).Etat, lanceur, optionSteamPosee, OperatingSystem.IsMacOS(), reglage.Marque, applicationElevee, reglage.TousLesUtilisateurs && !reglage.Utilisateur);
    }

    /// <summary>Le même choix, à partir de ce qu'on sait déjà du X-Plane et de son poste, sans rien lire.</summary>
    public static Lancement Preparer(string xplane, bool deSteam, EtatFiche fiche, string? lanceur, bool? optionSteamPosee, bool mac, bool xplaneEnAdministrateur = false, bool applicationElevee = false, bool marquePourTousSeulement = false)
    {
        string sansPlugin = Textes.T("BelvoBex n'est pas installé dans ce X-Plane : il démarre sans.");
        string illisible = Textes.T("L'installation de BelvoBex dans ce X-Plane est abîmée : « Réparer » (page Installation) la remet en ordre.");
        // Chosen once and shared by the Steam branch and the administrator branch, so both show
        // the same sentence.
        string? administrateur = marquePourTousSeulement ? ConsigneTousLesUtilisateurs(xplane) : ConsigneXPlaneEnAdministrateur(xplane);
    
        // A Steam copy always goes through Steam, even when a launcher exists or the exe is marked
        // administrator. The switch order makes a damaged install outrank a missing one, and both
        // outrank the admin and option warnings.
        if (deSteam)
        {
            return new Lancement(FaconLancement.Steam, new(AdresseSteam) { UseShellExecute = true }, fiche switch
            {
                EtatFiche.Illisible => illisible,
                EtatFiche.Absente => sansPlugin,
                _ when xplaneEnAdministrateur => administrateur,
                _ when optionSteamPosee == false => Textes.T("L'option de lancement n'est pas dans Steam : X-Plane démarre sans la pluie (Rain FX) ni les nuages éclairés. Mets-la depuis la page Installation."),
                _ => null,
            }, false);
        }
    
        string executable = Path.Combine(xplane, Plateforme.ExecutableXPlane);
        // Tested before the launcher so that the admin instruction replaces any install-state
        // warning. On Mac the flag is ignored.
        if (xplaneEnAdministrateur && !mac) // le réglage « en administrateur » ne concerne que Windows
        {
            // X-Plane réglé en administrateur : Windows refuse de le démarrer depuis BelvoBex.
            // On passe par le lanceur s'il est là, sinon par X-Plane directement, et on le dit.
            return new(FaconLancement.Administrateur, new(lanceur ?? executable) { UseShellExecute = false, WorkingDirectory = xplane }, administrateur, false);
        }
    
        // The last argument becomes SansLaCouche. A Steam-less install with an absent record is
        // warned, as on Steam, and starts without the layer.
        if (lanceur is not null) return new(FaconLancement.Lanceur, new(lanceur) { UseShellExecute = false, WorkingDirectory = xplane }, fiche switch
        {
            EtatFiche.Illisible => illisible,
            EtatFiche.Absente => sansPlugin,
            _ when applicationElevee => Textes.T("Sur ce PC, tout démarre en administrateur (contrôle de compte d'utilisateur coupé, ou compte « Administrateur » intégré de Windows) : X-Plane aussi, et la pluie (Rain FX) et les nuages éclairés ne s'y chargent pas. Rétablis le contrôle de compte d'utilisateur (menu Démarrer, « Modifier les paramètres de contrôle de compte d'utilisateur », curseur au-dessus de « Ne jamais m'avertir », puis redémarre le PC), ou ouvre une session avec un autre compte que le compte « Administrateur » intégré."),
            _ => null,
        }, applicationElevee || fiche == EtatFiche.Absente);
    
        // Sans lanceur, X-Plane démarre directement : sur Mac par le système, ailleurs depuis son
        // dossier. Hors Mac, on prévient que la pluie et les nuages éclairés manqueront.
        ProcessStartInfo commande = mac ? new(executable) { UseShellExecute = true, } : new(executable) { UseShellExecute = false, WorkingDirectory = xplane };
        // On Mac, no warning about a missing launcher, because LanceurIci never finds one there.
        return new(FaconLancement.XPlaneSeul, commande, fiche switch
        {
            EtatFiche.Illisible => illisible,
            EtatFiche.Absente => sansPlugin,
            _ when !mac => Textes.T("Le lanceur de BelvoBex manque dans ce X-Plane : il démarre sans la pluie (Rain FX) ni les nuages éclairés. « Réinstaller » (page Installation) le remet."),
            _ => null,
        }, false);
    }

    /// <summary>La consigne quand X-Plane est réglé pour s'exécuter en administrateur — la même phrase pour le message du lancement et la boîte du bouton.</summary>
    public static string ConsigneXPlaneEnAdministrateur(string xplane) => Textes.T("X-Plane est réglé pour s'exécuter en administrateur : Windows refuse alors de le démarrer depuis BelvoBex, et la pluie (Rain FX) et les nuages éclairés ne s'y chargent jamais. Clic droit sur X-Plane.exe (dans {0}) > Propriétés > Compatibilité : décoche « Exécuter ce programme en tant qu'administrateur » (et sous « Modifier les paramètres pour tous les utilisateurs » si la case est grisée), puis recommence.", xplane);

    /// <summary>Même consigne quand le réglage est <b>pour tous les utilisateurs</b> : il se retire par « Modifier les paramètres pour tous les utilisateurs ».</summary>
    public static string ConsigneTousLesUtilisateurs(string xplane) => Textes.T("X-Plane est réglé pour s'exécuter en administrateur pour tous les utilisateurs de ce PC : Windows refuse alors de le démarrer depuis BelvoBex, et la pluie (Rain FX) et les nuages éclairés ne s'y chargent jamais. Clic droit sur X-Plane.exe (dans {0}) > Propriétés > Compatibilité > « Modifier les paramètres pour tous les utilisateurs » (Windows demande les droits d'administrateur) : décoche « Exécuter ce programme en tant qu'administrateur », puis recommence.", xplane);

    /// <summary>La consigne de ce réglage sur ce X-Plane : celle du réglage pour tous quand il n'est pas propre au compte, celle de la case sinon ; <c>null</c> s'il n'y en a pas.</summary>
    public static string? ConsigneMarque(string xplane, ReglageAdministrateur reglage) => reglage.Marque ? !reglage.Utilisateur ? ConsigneTousLesUtilisateurs(xplane) : ConsigneXPlaneEnAdministrateur(xplane) : null;

    /// <summary>Le réglage peut se retirer ici : il est posé pour ce compte.</summary>
    public static bool Corrigeable(ReglageAdministrateur reglage) => reglage.Utilisateur;

    /// <summary>La phrase du résultat de la correction d'après ce qui <b>subsiste</b> du réglage : plus rien → ça marche ; le pour-tous seul → retiré pour ton compte, reste la case pour tous les utilisateurs ; encore là → le dire.</summary>
    /// <returns>Phrase, compte-t-il encore pour le démarrage normal.</returns>
    public static (string Texte, bool Gene) ApresCorrection(string xplane, ReglageAdministrateur apres)
    {
        // If the mark is gone for this account but remains for all users, the start is still
        // blocked (Gene true), and the all-users instruction follows.
        if (!apres.Utilisateur) return apres.TousLesUtilisateurs ? (Textes.T("Retiré pour ton compte.") + " " + ConsigneTousLesUtilisateurs(xplane), true) : (Textes.T("C'est corrigé : X-Plane ne s'exécute plus en administrateur. Lance-le avec « Lancer X-Plane » ou par son icône."), false);

        return (Textes.T("Le réglage « Exécuter ce programme en tant qu'administrateur » est toujours là.") + " " + ConsigneXPlaneEnAdministrateur(xplane), true);
    }

    /// <summary>Ce qui s'affiche au lancement : comment X-Plane démarre, suivi de l'avertissement s'il y en a un.</summary>
    public static string? Message(Lancement l)
    {
        // An administrator launch shows only its instruction, without a "starting" sentence.
        if (l.Facon == FaconLancement.Administrateur) return l.Avertissement ?? "";

        // Example: a Steam launch with a warning gives "X-Plane démarre par Steam." plus a space
        // and the warning.
        return (l.Facon switch
        {
            FaconLancement.Steam => Textes.T("X-Plane démarre par Steam."),
            FaconLancement.Lanceur => l.SansLaCouche ? Textes.T("X-Plane démarre.") : Textes.T("X-Plane démarre avec BelvoBex : la pluie et les nuages éclairés sont là."),
            _ => Textes.T("X-Plane démarre."),
        }) + (l.Avertissement is { } a ? " " + a : "");
    }

    /// <summary>Suit le lanceur jusqu'à sa sortie ou la fin du délai : si son journal montre depuis <paramref name="depuis"/> le refus <c>740</c> de Windows, renvoie la consigne du réglage en administrateur ; <c>null</c> sinon.</summary>
    public static async Task<string?> RefusDuLanceur(Process lanceur, string xplane, DateTime depuis, TimeSpan? attente = null)
    {
        string journal = Administrateur.CheminJournalLanceur(xplane);
        var fin = DateTime.UtcNow + (attente ?? AttenteRefus);
        while (true)
        {
            bool sorti;
            // HasExited throws when no process is attached. The loop then stops and returns null.
            try { sorti = lanceur.HasExited; }
            catch (InvalidOperationException) { break; }
            // The log is read before the exit test, so a refusal written just before exiting is
            // still caught on the last pass. Entries older than depuis are ignored.
            if (Administrateur.Refus740(BilanXPlane.LireLignes(journal), depuis)) return ConsigneXPlaneEnAdministrateur(xplane);
            if (sorti || DateTime.UtcNow >= fin) break;

            // Attendre par tranches de 250 ms, sans bloquer.
            using var tranche = new CancellationTokenSource(TimeSpan.FromMilliseconds(250));
            // Returns at exit or after 250 ms. The cancellation is swallowed, so with the default
            // 4 s there are about 16 passes.
            try { await lanceur.WaitForExitAsync(tranche.Token); }
            catch (OperationCanceledException) { }
        }

        // Reached on exit, timeout or a detached process without a 740 refusal in the log.
        return null;
    }

    /// <summary>Le temps laissé par défaut au lanceur pour sortir.</summary>
    public static readonly TimeSpan AttenteRefus = TimeSpan.FromSeconds(4);
}
