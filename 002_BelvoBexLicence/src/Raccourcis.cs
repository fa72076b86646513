using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace BelvoBex.Licence;

/// <summary>
/// Les raccourcis .lnk du Bureau et du menu Démarrer, sous-dossiers compris, qui lancent X-Plane.
/// L'installation les fait pointer vers le lanceur de BelvoBex après en avoir gardé une copie.
/// La désinstallation les rend à X-Plane.
/// Les cibles sont lues et écrites par WScript.Shell, au travers de dynamic.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Raccourcis
{
    public const string Nom = "X-Plane 12 (BelvoBex).lnk";
    private const string Fiche = "raccourcis.txt";

    /// <summary>Le lanceur déjà en place. null tant que le plugin n'est pas installé.</summary>
    public static string? Lanceur(string xplane)
    {
        string l = CheminLanceur(xplane);
        return File.Exists(l) ? l : null;
    }

    private static string CheminLanceur(string xplane) =>
        Path.GetFullPath(Path.Combine(Installation.DossierPlugin(xplane), "rain_streak_release", "BelvoBexLauncher.exe"));

    /// <summary>Le WSH de Windows : il crée les .lnk et en lit les cibles.</summary>
    private static dynamic Shell() =>
        Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell absent"))!;

    private static bool Meme(string? a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
        {
            return false;
        }

        try
        {
            // Paths are compared after normalising and ignoring case, e.g. "C:\XP\X-Plane.exe"
            // equals "c:/xp/./x-plane.exe".
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;                                   // chemin illisible : ce n'est pas le même
        }
    }

    /// <summary>
    /// Tous les .lnk sous les dossiers donnés. Les sous-dossiers ne sont parcourus que pour les
    /// dossiers marqués récursifs.
    /// </summary>
    private static IEnumerable<string> Liens(EmplacementsRaccourcis e)
    {
        foreach ((string racine, bool recursif) in e.Dossiers)
        {
            if (string.IsNullOrEmpty(racine) || !Directory.Exists(racine))
            {
                continue;
            }

            IEnumerable<string> liens;
            try
            {
                // ToList runs the whole enumeration inside the try, because C# allows no yield
                // return inside a try that has a catch.
                liens = Directory.EnumerateFiles(racine, "*.lnk",
                    recursif ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToList();
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            foreach (string lnk in liens)
            {
                yield return lnk;
            }
        }
    }

    /// <summary>
    /// Demande au lanceur de poser son identité de barre des tâches sur le raccourci (--set-appid).
    /// L'attente dure au plus cinq secondes.
    /// </summary>
    private static void IdentiteBarre(string lanceur, string lnk)
    {
        try
        {
            ProcessStartInfo psi = new(lanceur, "--set-appid \"" + lnk + "\"");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            using System.Diagnostics.Process? p = System.Diagnostics.Process.Start(psi);
            // Waits up to 5000 ms. A launcher that is still running after that is left running.
            p?.WaitForExit(5000);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // le lanceur n'a pas pu être démarré : le raccourci reste valable
        }
    }

    private static bool EstUnLanceur(string? cible) =>
        !string.IsNullOrWhiteSpace(cible) &&
        Path.GetFileName(cible).Equals("BelvoBexLauncher.exe", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Path.GetFileName(Path.GetDirectoryName(cible)), "rain_streak_release", StringComparison.OrdinalIgnoreCase);

    /// <summary>Le raccourci est le nôtre s'il porte notre nom et vise un lanceur de BelvoBex.</summary>
    private static bool EstLaNotre(string lnk, string cible) =>
        Path.GetFileName(lnk).Equals(Nom, StringComparison.OrdinalIgnoreCase) && EstUnLanceur(cible);

    /// <summary>
    /// Les dossiers X-Plane visés par les raccourcis qui ne sont pas les nôtres. La cible est
    /// X-Plane.exe, ou bien un lanceur de BelvoBex rangé sous le dossier de X-Plane.
    /// </summary>
    public static HashSet<string> XPlanesDesIcones(EmplacementsRaccourcis? emplacements = null)
    {
        EmplacementsRaccourcis e = emplacements ?? EmplacementsRaccourcis.DeWindows();
        HashSet<string> trouves = new(StringComparer.OrdinalIgnoreCase);
        dynamic shell;
        try
        {
            shell = Shell();
        }
        catch (Exception)
        {
            return trouves;                                 // sans WSH, inutile de passer en revue
        }

        foreach (string lnk in Liens(e))
        {
            string? cible;
            try
            {
                cible = (string?)shell.CreateShortcut(lnk).TargetPath;
            }
            catch (Exception)
            {
                continue;                                   // fichier verrouillé ou rompu : passons au suivant
            }

            if (string.IsNullOrWhiteSpace(cible) || EstLaNotre(lnk, cible))
            {
                continue;
            }

            string? xplane = Path.GetFileName(cible).Equals("X-Plane.exe", StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(cible)
                : Path.GetFileName(cible).Equals("BelvoBexLauncher.exe", StringComparison.OrdinalIgnoreCase)
                    ? Path.GetFullPath(Path.Combine(Path.GetDirectoryName(cible)!, "..", "..", "..", ".."))
                    : null;
            if (xplane is not null)
            {
                // Trailing separators are trimmed so "C:\XP\" and "C:\XP" give a single entry in
                // the case-insensitive set.
                trouves.Add(Path.GetFullPath(xplane).TrimEnd('\\', '/'));
            }
        }
        return trouves;
    }

    /// <summary>
    /// Passe en administrateur les raccourcis qui visent le lanceur. La fonction retourne le nombre
    /// de ces raccourcis qui sont en administrateur.
    /// </summary>
    public static int VersLeLanceurEnAdministrateur(string xplane, EmplacementsRaccourcis? emplacements = null)
    {
        string? lanceur = Lanceur(xplane);
        if (lanceur is null)
        {
            return 0;
        }

        EmplacementsRaccourcis e = emplacements ?? EmplacementsRaccourcis.DeWindows();
        dynamic shell;
        try
        {
            shell = Shell();
        }
        catch (Exception)
        {
            return 0;                                       // sans WSH, inutile de passer en revue
        }

        int posé = 0;
        foreach (string lnk in Liens(e))
        {
            string? cible;
            try
            {
                cible = (string?)shell.CreateShortcut(lnk).TargetPath;
            }
            catch (Exception)
            {
                continue;
            }

            // Counts only shortcuts that aim at the launcher and are confirmed as administrator.
            if (Meme(cible, lanceur) && Administrateur.RaccourciEnAdministrateur(lnk))
            {
                posé++;
            }
        }
        return posé;
    }

    private static List<string> LireFiche(EmplacementsRaccourcis e)
    {
        string f = Path.Combine(e.Sauvegarde, Fiche);
        // Blank lines are skipped, so splitting a line always gives a kind tag to check.
        return File.Exists(f) ? File.ReadAllLines(f).Where(l => l.Length > 0).ToList() : new List<string>();
    }

    /// <summary>
    /// The trailing bar keeps one shortcut path from matching a longer path that starts with it.
    /// </summary>
    private static bool DeLaFiche(List<string> fiche, string lnk) =>
        fiche.Any(l => l.StartsWith("repris|" + lnk + "|", StringComparison.OrdinalIgnoreCase) || l.Equals("cree|" + lnk, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Fait pointer vers le lanceur les raccourcis de X-Plane, après en avoir gardé une copie dans
    /// la sauvegarde. S'il n'y a aucun raccourci, il en crée un sur le Bureau et dans Programmes.
    /// La fonction retourne le nombre de raccourcis rendus à BelvoBex.
    ///
    /// premiereInstallation : nos propres raccourcis sont repointés même si leur cible existe
    /// encore, sauf quand un autre lanceur de BelvoBex est en place.
    /// </summary>
    public static int Reprendre(string xplane, EmplacementsRaccourcis? emplacements = null, bool premiereInstallation = false)
    {
        EmplacementsRaccourcis e = emplacements ?? EmplacementsRaccourcis.DeWindows();
        string? lanceur = Lanceur(xplane);
        if (lanceur is null)
        {
            return 0;                               // BelvoBex n'est pas encore installé : rien vers quoi pointer
        }

        string exe = Path.Combine(xplane, "X-Plane.exe");
        // Unlike the scans above, a missing WSH throws to the caller here.
        dynamic shell = Shell();
        List<string> fiche = LireFiche(e);

        // L'identité de barre est reposée sur les raccourcis à chaque nouvelle version du lanceur.
        string identité = "identite|" + File.GetLastWriteTimeUtc(lanceur).Ticks;
        // The identity is keyed on the launcher's write time, so a new launcher build triggers
        // --set-appid again on every shortcut.
        bool barreÀRefaire = !fiche.Contains(identité);
        int rendus = 0;
        List<string> nosRaccourcis = new();
        bool autreLanceur = false;              // un autre lanceur de BelvoBex existe déjà
        foreach (string lnk in Liens(e))
        {
            dynamic lien;
            string? cible;
            try
            {
                lien = shell.CreateShortcut(lnk);
                cible = (string?)lien.TargetPath;
            }
            catch (Exception)
            {
                continue;                                   // fichier verrouillé ou rompu : passons au suivant
            }
            // Our own named shortcuts are checked first, so they land in nosRaccourcis even when
            // they already aim at the current launcher; the last branch below counts those.
            if (EstLaNotre(lnk, cible!))
            {
                nosRaccourcis.Add(lnk);
            }
            else if (Meme(cible, lanceur))
            {
                if (barreÀRefaire)
                {
                    IdentiteBarre(lanceur, lnk);
                }
                // Only shortcuts listed in the backup list lose their run-as-administrator flag.
                if (DeLaFiche(fiche, lnk))           // hors de notre fiche, le licencié a pu le poser à la main
                {
                    try
                    {
                        Administrateur.RetirerDrapeauRunAs(lnk);
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                    {
                        // raccourci verrouillé ou en lecture seule : on le laisse tel quel
                    }
                }
                rendus++;
            }
            else if (EstUnLanceur(cible) && File.Exists(cible))
            {
                autreLanceur = true;
            }
            else if (Meme(cible, exe))
            {
                try
                {
                    Directory.CreateDirectory(e.Sauvegarde);
                    // Backup names follow the list length, e.g. a list of 2 lines gives "003.lnk".
                    // The line is added only after Save succeeds, so a failed attempt reuses the
                    // name and overwrite replaces the partial copy.
                    // A name that a kept line still uses is skipped, so its copy is not overwritten.
                    int n = fiche.Count + 1;
                    while (fiche.Any(l => l.EndsWith("|" + Path.Combine(e.Sauvegarde, $"{n:000}.lnk"), StringComparison.OrdinalIgnoreCase)))
                    {
                        n++;
                    }
                    string s = Path.Combine(e.Sauvegarde, $"{n:000}.lnk");
                    File.Copy(lnk, s, overwrite: true);
                    lien.TargetPath = lanceur;
                    lien.WorkingDirectory = xplane;
                    // sans icône propre, le raccourci prend celle de X-Plane.exe
                    string? icone = (string?)lien.IconLocation;
                    // An IconLocation like ",0" has an index but no file, so it counts as missing.
                    if (string.IsNullOrWhiteSpace(icone) || icone.StartsWith(",", StringComparison.Ordinal))
                    {
                        lien.IconLocation = exe + ",0";
                    }
                    lien.Save();
                    fiche.Add("repris|" + lnk + "|" + s);
                    IdentiteBarre(lanceur, lnk);
                    Administrateur.RetirerDrapeauRunAs(lnk);
                    rendus++;
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or COMException)
                {
                    // raccourci verrouillé ou en lecture seule : on le laisse tel quel
                }
            }
        }

        // Once any shortcut is taken over, all our named ones are deleted, even those aiming at
        // the current launcher. Their "cree" lines stay and Rendre drops them when the file is
        // gone.
        if (rendus > 0)
        {
            // d'autres raccourcis sont déjà rendus : nos raccourcis en trop sont supprimés
            foreach (string l in nosRaccourcis)
            {
                try
                {
                    File.Delete(l);
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                {
                }
            }
        }
        else if (nosRaccourcis.Count == 0)
        {
            // Aucun raccourci : on en crée sur le Bureau et dans Programmes, sauf si un autre lanceur est déjà en place.
            foreach (string dossier in autreLanceur ? Array.Empty<string>() : new[] { e.Bureau, e.Programmes })
            {
                if (string.IsNullOrEmpty(dossier) || !Directory.Exists(dossier))
                {
                    continue;
                }

                string lnk = Path.Combine(dossier, Nom);
                dynamic lien = shell.CreateShortcut(lnk);
                lien.TargetPath = lanceur;
                lien.WorkingDirectory = xplane;
                lien.IconLocation = exe + ",0";
                lien.Description = Textes.T("X-Plane 12 avec BelvoBex (Rain FX et nuages éclairés)");
                lien.Save();
                fiche.Add("cree|" + lnk);
                IdentiteBarre(lanceur, lnk);
                rendus++;
            }
        }
        else
        {
            // Il ne reste que nos raccourcis : ceux qui visent un lanceur disparu sont repointés.
            foreach (string lnk in nosRaccourcis)
            {
                dynamic lien = shell.CreateShortcut(lnk);
                string? cible = (string?)lien.TargetPath;
                if (Meme(cible, lanceur))
                {
                    if (barreÀRefaire)
                    {
                        IdentiteBarre(lanceur, lnk);
                    }
                    Administrateur.RetirerDrapeauRunAs(lnk);
                    rendus++;
                }
                else if (!File.Exists(cible) || premiereInstallation && !autreLanceur)
                {
                    try
                    {
                        lien.TargetPath = lanceur;
                        lien.WorkingDirectory = xplane;
                        lien.IconLocation = exe + ",0";
                        lien.Save();
                        // Keeps the list free of duplicate "cree" lines. The write below also
                        // applies Distinct.
                        if (!fiche.Contains("cree|" + lnk))
                        {
                            fiche.Add("cree|" + lnk);
                        }
                        IdentiteBarre(lanceur, lnk);
                        Administrateur.RetirerDrapeauRunAs(lnk);
                        rendus++;
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or COMException)
                    {
                    }
                }
            }
        }

        // The identity is recorded only when some shortcut was handled, so a run that finds
        // nothing retries it next time.
        if (rendus > 0 && barreÀRefaire)
        {
            // Only the latest identity line is kept.
            fiche.RemoveAll(l => l.StartsWith("identite|", StringComparison.Ordinal));
            fiche.Add(identité);
        }

        // The file is written only when the list has lines, so an empty list leaves no file.
        if (fiche.Count > 0)
        {
            Directory.CreateDirectory(e.Sauvegarde);
            File.WriteAllLines(Path.Combine(e.Sauvegarde, Fiche), fiche.Distinct());
        }

        return rendus;
    }

    /// <summary>
    /// Rend à X-Plane les raccourcis sauvegardés et supprime ceux qui ont été créés vers le lanceur.
    /// La fonction retourne le nombre de raccourcis traités.
    /// </summary>
    public static int Rendre(string xplane, EmplacementsRaccourcis? emplacements = null)
    {
        EmplacementsRaccourcis e = emplacements ?? EmplacementsRaccourcis.DeWindows();
        // Uses the expected launcher path, not Lanceur, so shortcuts still match after the
        // launcher file has been deleted.
        string lanceur = CheminLanceur(xplane);
        string exe = Path.Combine(xplane, "X-Plane.exe");
        dynamic shell = Shell();

        int rendus = 0;
        List<string> fiche = LireFiche(e);
        List<string> gardees = new();
        foreach (string l in fiche)
        {
            string[] morceaux = l.Split('|');
            bool garder = false;
            try
            {
                // Split always yields at least one piece, so morceaux[0] exists. Lines whose file
                // is gone are dropped from the list.
                if (morceaux[0] == "repris" && morceaux.Length == 3 && File.Exists(morceaux[2]))
                {
                    // A backup is restored only if it still aims at this X-Plane.exe. Otherwise
                    // its line is kept.
                    if (Meme((string?)shell.CreateShortcut(morceaux[2]).TargetPath, exe))
                    {
                        File.Copy(morceaux[2], morceaux[1], overwrite: true);
                        File.Delete(morceaux[2]);
                        rendus++;
                    }
                    else
                    {
                        garder = true;                // la copie ne vise plus X-Plane : on la garde
                    }
                }
                else if (morceaux[0] == "cree" && morceaux.Length == 2 && File.Exists(morceaux[1]))
                {
                    if (Meme((string?)shell.CreateShortcut(morceaux[1]).TargetPath, lanceur))
                    {
                        File.Delete(morceaux[1]);
                        rendus++;
                    }
                    else
                    {
                        garder = true;
                    }
                }
                else if (morceaux[0] == "identite")
                {
                    garder = true;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // A refused access keeps the line so a later uninstall can retry it.
                garder = true;
            }
            if (garder)
            {
                gardees.Add(l);
            }
        }

        // nos raccourcis qui visent encore le lanceur, même absents de la fiche
        foreach (string l in Liens(e).Where(l => Path.GetFileName(l).Equals(Nom, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            if (File.Exists(l) && Meme((string?)shell.CreateShortcut(l).TargetPath, lanceur))
            {
                File.Delete(l);
                rendus++;
            }
        }

        // With no "repris" or "cree" line left, the whole backup folder goes, including the
        // identity line.
        if (!gardees.Any(l => l.StartsWith("repris|", StringComparison.Ordinal) || l.StartsWith("cree|", StringComparison.Ordinal)))
        {
            if (Directory.Exists(e.Sauvegarde))
            {
                Directory.Delete(e.Sauvegarde, recursive: true);
            }
        }
        else if (gardees.Count != fiche.Count)
        {
            File.WriteAllLines(Path.Combine(e.Sauvegarde, Fiche), gardees);
        }

        return rendus;
    }
}
