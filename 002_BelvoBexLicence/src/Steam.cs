namespace BelvoBex.Licence;

using Microsoft.Win32;
using System.Diagnostics;
using System.Text;

/// <summary>
/// <para>X-Plane 12 sur Steam (appid 2014780) : c'est Steam qui le démarre. Pour que le lanceur
/// de BelvoBex passe avant X-Plane, on pose une option de lancement
/// (<c>"lanceur" %command%</c>) dans les réglages de Steam.</para>
/// <para>Dans <c>Steam\userdata\&lt;id&gt;\config\localconfig.vdf</c>,
/// sous <c>UserLocalConfigStore / Software / Valve / Steam / apps / 2014780</c> : le VDF <b>Valve</b>
/// (accolades), <b>pas</b> du JSON — même famille qu'<c>appmanifest.acf</c>.</para>
/// </summary>
public static class Steam
{
    /// <summary>X-Plane 12 sur Steam.</summary>
    public const string AppXPlane12 = "2014780";
    /// <summary>
    /// Suffix of the one-time backup copy made next to each localconfig.vdf before it is first
    /// rewritten.
    /// </summary>
    private const string Sauvegarde = ".avant-belvobex";

    /* ---------------------------------------------------------------------------------
       Où est Steam — ET où sont les X-Plane, car Steam ne range pas tout dans un dossier :
       l'utilisateur peut avoir mis X-Plane sur un autre disque, dans une « bibliothèque ».
       ---------------------------------------------------------------------------------- */

    /// <summary>
    /// Le dossier de Steam, ou null s'il n'est pas là. Sur Windows, lu dans le registre ;
    /// ailleurs, cherché sur disque aux emplacements habituels.
    /// </summary>
    public static string? Dossier()
    {
        // No registry off Windows: the first candidate folder that exists wins, and on Linux
        // ~/.steam/steam is tried before ~/.local/share/Steam.
        if (!OperatingSystem.IsWindows())
        {
            var maison = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var candidats = OperatingSystem.IsMacOS()
                ? new[] { Path.Combine(maison, "Library", "Application Support", "Steam") }
                : new[] { Path.Combine(maison, ".steam", "steam"), Path.Combine(maison, ".local", "share", "Steam") };
            return candidats.Where(Directory.Exists).Select(d => Path.GetFullPath(d)).FirstOrDefault();
        }

        try
        {
            using var cle = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            // SteamPath may be stored with forward slashes; they are turned into backslashes so
            // the path has the usual Windows form.
            var chemin = (cle?.GetValue("SteamPath") as string)?.Replace('/', '\\');
            // A registry value pointing at a folder that no longer exists counts as no Steam.
            return chemin is not null && Directory.Exists(chemin) ? Path.GetFullPath(chemin) : null;
        }
        catch (Exception e) when (e is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            // An unreadable registry key is treated like an absent Steam, not as an error.
            return null;
        }
    }

    /// <summary>Steam tourne-t-il — s'il tourne, il réécrira ses paramètres à la fermeture.</summary>
    public static bool Tourne() => Process.GetProcessesByName("steam").Length > 0;

    /// <summary>
    /// Une installation est-elle de Steam ?  Son chemin contient <c>…/steamapps/common/</c> — c'est
    /// le seul signe fiable, celui que Steam écrit partout.
    /// </summary>
    public static bool EstDeSteam(string xplane) =>
        Path.GetFullPath(xplane).Replace('\\', '/').Contains("/steamapps/common/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Les installations d'X-Plane que Steam connaît RÉELLEMENT — lues dans les manifestes
    /// <c>appmanifest_2014780.acf</c>, écrits par Steam lui-même, dans chaque bibliothèque.
    /// </summary>
    public static List<string> XPlanes(string? dossierSteam)
    {
        var xplanes = new List<string>();
        if (dossierSteam is null)
        {
            return xplanes;
        }

        // Les bibliothèques de Steam : le dossier d'origine et celles de libraryfolders.vdf.
        var bibliotheques = new List<string> { dossierSteam };
        try
        {
            var fichierBibliotheques = Path.Combine(dossierSteam, "steamapps", "libraryfolders.vdf");
            if (File.Exists(fichierBibliotheques))
            {
                var noeud = NoeudVdf.Lire(File.ReadAllText(fichierBibliotheques)).BlocExistant("libraryfolders");
                if (noeud is not null)
                {
                    // Only block entries describe libraries; plain key/value entries in
                    // libraryfolders are skipped.
                    foreach (var entree in noeud.Entrees.Where(x => x.Bloc is not null))
                    {
                        if (entree.Bloc?.Valeur("path") is { Length: > 0 } chemin)
                        {
                            bibliotheques.Add(chemin);
                        }
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Le dossier d'origine suffit.
        }

        // Les installations d'X-Plane que Steam connaît dans CETTE bibliothèque…
        foreach (var dossier in bibliotheques.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // … lues dans les manifestes que Steam a écrits LUI-MÊME.
                var manifeste = Path.Combine(dossier, "steamapps", $"appmanifest_{AppXPlane12}.acf");
                if (!File.Exists(manifeste))
                {
                    continue;
                }

                var installation = NoeudVdf.Lire(File.ReadAllText(manifeste))
                    .BlocExistant("AppState")?.Valeur("installdir");
                if (string.IsNullOrEmpty(installation))
                {
                    continue;
                }

                // installdir is only a folder name, relative to that library's steamapps/common.
                var chemin = Path.Combine(dossier, "steamapps", "common", installation);
                // A manifest whose folder no longer holds an X-Plane (deleted or moved by hand) is
                // ignored.
                if (Installation.EstXPlane(chemin))
                {
                    xplanes.Add(Path.GetFullPath(chemin));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
            {
                // Une bibliothèque illisible ne doit pas empêcher de voir les autres.
            }
        }

        return xplanes.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /* ---------------------------------------------------------------------------------
       Les paramètres de lancement — Steam démarre le lanceur, qui démarre X-Plane.
       ---------------------------------------------------------------------------------- */

    /// <summary>
    /// L'option que BelvoBex pose : le lanceur entre guillemets, suivi de <c>%command%</c>.
    /// </summary>
    public static string Option(string lanceur) => "\"" + lanceur + "\" %command%";

    /// <summary>
    /// Le premier X-Plane de Steam dont le lanceur n'est posé dans aucune configuration Steam —
    /// ou null s'il n'y en a pas.
    /// </summary>
    public static string? SansOption(IEnumerable<string> xplanes, string? dossierSteam,
        Func<string, string?> lanceur) =>
        dossierSteam is null
            ? null
            : xplanes.Where(EstDeSteam).FirstOrDefault(xp =>
                lanceur(xp) is { } pose && !OptionPosee(dossierSteam, pose));

    /// <summary>
    /// Une configuration Steam du PC porte-t-elle l'option de ce lanceur ?
    /// </summary>
    public static bool OptionPosee(string dossierSteam, string lanceur) =>
        Configurations(dossierSteam).Any(fichier =>
        {
            // An unreadable configuration counts as not carrying the option, so one bad account
            // never hides the others.
            try
            {
                return AppXPlane(NoeudVdf.Lire(File.ReadAllText(fichier)), false)
                    ?.Valeur("LaunchOptions")?.Contains(lanceur, StringComparison.OrdinalIgnoreCase) == true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                return false;
            }
        });

    /// <summary>
    /// Pose ou retire l'option de lancement dans <b>chaque</b> configuration Steam du PC. On ne
    /// remplace RIEN de ce que l'utilisateur a mis : on ajoute ou on enlève notre morceau.
    /// Steam doit ÊTRE fermé : il réécrit ses paramètres à la fermeture.
    /// L'écriture est ATOMIQUE (un .tmp puis un renommage) avec sauvegarde d'origine.
    /// Rend le nombre de fichiers réécrits.
    /// </summary>
    public static int Ecrire(string dossierSteam, string lanceur, bool poser, Func<bool>? steamTourne = null)
    {
        // Checked before touching anything: a running Steam would overwrite these files when it
        // closes.
        if ((steamTourne ?? Tourne)())
        {
            throw new InvalidOperationException(
                Textes.T("Ferme Steam d'abord (menu Steam → Quitter)."));
        }

        var ecrits = 0;
        // Read and write errors are not caught here; files rewritten before a failure stay
        // rewritten.
        foreach (var fichier in Configurations(dossierSteam).ToList())
        {
            var contenu = File.ReadAllText(fichier);
            var vdf = NoeudVdf.Lire(contenu);
            // When removing, missing blocks are not created, so an account without X-Plane
            // settings is left untouched.
            var bloc = AppXPlane(vdf, poser);
            if (bloc is null)
            {
                continue; // Ce compte n'a pas de réglages pour X-Plane.
            }

            var actuelles = bloc.Valeur("LaunchOptions");
            var nouvelles = poser ? AvecLanceur(actuelles, lanceur) : SansLanceur(actuelles, lanceur);
            // A null value and an empty result both mean no change: no backup and no write happen.
            if (nouvelles == (actuelles ?? ""))
            {
                continue;
            }

            // Our option alone removed leaves nothing, so the key is dropped rather than left
            // empty.
            if (nouvelles.Length == 0)
            {
                bloc.Retirer("LaunchOptions");
            }
            else
            {
                bloc.Poser("LaunchOptions", nouvelles);
            }

            // Only the first rewrite makes a backup; later runs never overwrite the untouched
            // original.
            if (!File.Exists(fichier + Sauvegarde))
            {
                File.Copy(fichier, fichier + Sauvegarde);
            }

            var tmp = fichier + ".tmp";
            // Keeps the file's line endings (CRLF if any are present, else LF) and writes UTF-8
            // without a BOM.
            File.WriteAllText(tmp, vdf.Ecrire(contenu.Contains("\r\n") ? "\r\n" : "\n"), new UTF8Encoding(false));
            // The overwrite replaces the file in one step; an interrupted write leaves the
            // original intact, plus a stray .tmp.
            File.Move(tmp, fichier, true);
            ecrits++;
        }

        return ecrits;
    }

    /// <summary>
    /// Les options avec notre lanceur, en gardant ce que l'utilisateur y mettait déjà.
    /// </summary>
    public static string AvecLanceur(string? actuelles, string lanceur)
    {
        var option = Option(lanceur);
        var réglages = (actuelles ?? "").Trim();
        // The launcher path already present anywhere means nothing to add, so posing twice changes
        // nothing.
        if (réglages.Contains(lanceur, StringComparison.OrdinalIgnoreCase))
        {
            return réglages;
        }
        if (réglages.Length == 0)
        {
            return option;
        }
        // The first %command% is swapped for our option, keeping the user's text around it: "A=1
        // %command% -x" gives "A=1 "L" %command% -x". Without %command%, "-x" becomes ""L"
        // %command% -x".
        var position = réglages.IndexOf("%command%", StringComparison.OrdinalIgnoreCase);
        return position >= 0
            ? réglages[..position] + option + réglages[(position + "%command%".Length)..]
            : option + " " + réglages; // Une option sans %command% reste une option de démarrage (Vulkan…)
    }

    /// <summary>L'inverse exact — ce qui la précédait revient tel quel.</summary>
    public static string SansLanceur(string? actuelles, string lanceur)
    {
        var réglages = (actuelles ?? "").Trim();
        // Matches the exact form Option writes: quoted launcher followed by a space.
        var réf = "\"" + lanceur + "\" ";
        var position = réglages.IndexOf(réf, StringComparison.OrdinalIgnoreCase);
        if (position < 0)
        {
            return réglages;
        }
        réglages = (réglages[..position] + réglages[(position + réf.Length)..]).Trim();
        // Only %command% left means the options were ours alone.
        if (réglages.Equals("%command%", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }
        // A leading "%command% " comes from options that had none: ""L" %command% -x" gives
        // "%command% -x", then "-x".
        return réglages.StartsWith("%command% ", StringComparison.OrdinalIgnoreCase)
            ? réglages["%command% ".Length..].Trim()
            : réglages;
    }

    /// <summary>
    /// Tous les localconfig.vdf du PC — un par compte Steam.
    /// </summary>
    private static IEnumerable<string> Configurations(string dossierSteam)
    {
        // No userdata folder yields no files; account folders without a localconfig.vdf are
        // skipped.
        var userdata = Path.Combine(dossierSteam, "userdata");
        if (!Directory.Exists(userdata))
        {
            yield break;
        }
        foreach (var répertoire in Directory.EnumerateDirectories(userdata))
        {
            var fichier = Path.Combine(répertoire, "config", "localconfig.vdf");
            if (File.Exists(fichier))
            {
                yield return fichier;
            }
        }
    }

    /// <summary>
    /// Le bloc de paramètres de l'X-Plane 12 de Steam, par son chemin complet (jamais « le premier
    /// qu'on trouve »). <paramref name="creer"/> : crée les blocs manquants.
    /// </summary>
    private static NoeudVdf? AppXPlane(NoeudVdf racine, bool creer)
    {
        NoeudVdf noeud = racine;
        // Every level is named, so a 2014780 block elsewhere in the file is never used.
        foreach (var nom in new[] { "UserLocalConfigStore", "Software", "Valve", "Steam", "apps", AppXPlane12 })
        {
            var suivant = creer ? noeud.Bloc(nom) : noeud.BlocExistant(nom);
            if (suivant is null)
            {
                return null;
            }
            noeud = suivant;
        }
        return noeud;
    }
}
