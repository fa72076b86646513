using System.Globalization;

namespace BelvoBex.Licence;

/// <summary>
/// Pose les entrées du menu des applications sous Linux, au format freedesktop.
/// Il y en a une pour l'application et une par copie de X-Plane. Le nom de
/// l'entrée d'une copie est dérivé de son chemin complet. La clé
/// <c>X-BelvoBex-XPlane</c> y désigne la copie visée.
/// </summary>
public static class EntreesMenuLinux
{
    /// <summary>Le nom du fichier de l'entrée de l'application.</summary>
    public const string NomApplication = "belvobex.desktop";

    /// <summary>
    /// Le nom que porte l'entrée de <paramref name="xplane"/>. Il est formé des
    /// quatre premiers octets du SHA-256 de son chemin complet, en hexadécimal.
    /// </summary>
    public static string NomXPlane(string xplane)
    {
        // Hashing the full path gives a copy the same name whether it is given by a relative or an
        // absolute path. Four bytes make eight lowercase hex digits, so the name is
        // "belvobex-xplane12-" plus eight hex digits plus ".desktop".
        byte[] hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.IO.Path.GetFullPath(xplane)));
        return "belvobex-xplane12-" + Convert.ToHexString(hash, 0, 4).ToLowerInvariant() + ".desktop";
    }

    /// <summary>
    /// Une valeur d'<c>Exec</c>, entre guillemets. Ses guillemets, contre-obliques,
    /// dollars et accents graves sont protégés. Les contre-obliques et les
    /// pourcentages sont ensuite doublés, comme le veut le format.
    /// </summary>
    public static string ArgumentExec(string argument)
    {
        // Quoting comes first: the four characters that stay special inside a double-quoted Exec
        // argument get a backslash.
        System.Text.StringBuilder texte = new();
        texte.Append('"');
        foreach (char c in argument)
        {
            switch (c)
            {
                case '\\' or '"' or '$' or '`':
                    texte.Append('\\');
                    break;
            }
            texte.Append(c);
        }
        texte.Append('"');
        // Doubling must come after quoting, because the file's string unescaping strips one
        // backslash level first. For a"b, quoting gives "a\"b" and doubling gives "a\\"b". Percent
        // signs are doubled so they are not read as field codes.
        return texte.ToString().Replace(@"\", @"\\").Replace("%", "%%");
    }

    /// <summary>
    /// Une valeur tenue sur une seule ligne : les retours à la ligne deviennent
    /// des espaces et les contre-obliques sont doublées.
    /// </summary>
    private static string Valeur(string s) => s.Replace(@"\", @"\\").Replace('\n', ' ').Replace('\r', ' ');

    /// <summary>
    /// Le texte de l'entrée de la copie <paramref name="xplane"/>. Elle lance son
    /// lanceur depuis le dossier de la copie, et porte le chemin de cette copie
    /// sous la clé <c>X-BelvoBex-XPlane</c>.
    /// </summary>
    public static string TexteXPlane(string xplane, string? icone)
    {
        System.Text.StringBuilder texte = new();
        texte.Append("""
            [Desktop Entry]
            Type=Application
            Version=1.0
            Name=X-Plane 12 (BelvoBex)
            Comment=X-Plane 12 avec BelvoBex : Rain FX et nuages éclairés
            Comment[en]=X-Plane 12 with BelvoBex: Rain FX and lit clouds

            """);
        texte.Append(CultureInfo.InvariantCulture, $"Exec={ArgumentExec(Lanceur(xplane))}\n");
        // The full path is the same one that NomXPlane hashes, so the entry's name and its stored
        // path agree.
        texte.Append(CultureInfo.InvariantCulture, $"Path={Valeur(System.IO.Path.GetFullPath(xplane))}\n");
        texte.Append(CultureInfo.InvariantCulture, $"Icon={Valeur(icone ?? "applications-games")}\n");
        texte.Append("Terminal=false\nCategories=Game;Simulation;\n");
        // XPlaneDe reads this value back and undoes only the backslash doubling done by Valeur.
        texte.Append("X-BelvoBex-XPlane=").Append(Valeur(System.IO.Path.GetFullPath(xplane))).Append('\n');
        return texte.ToString();
    }

    /// <summary>
    /// Le texte de l'entrée de l'application. Sans icône, l'entrée prend
    /// l'icône générique des jeux.
    /// </summary>
    public static string TexteApplication(string executable, string? icone)
    {
        System.Text.StringBuilder texte = new();
        texte.Append("""
            [Desktop Entry]
            Type=Application
            Version=1.0
            Name=BelvoBex
            Comment=Licence, installation et mises à jour de BelvoBex pour X-Plane 12
            Comment[en]=BelvoBex for X-Plane 12: license, installation and updates

            """);
        texte.Append(CultureInfo.InvariantCulture, $"Exec={ArgumentExec(executable)}\n");
        texte.Append(CultureInfo.InvariantCulture, $"Icon={Valeur(icone ?? "applications-games")}\n");
        texte.Append("Terminal=false\nCategories=Game;Utility;\n");
        return texte.ToString();
    }

    /// <summary>
    /// Le PNG posé à côté de l'exécutable. S'il est introuvable, la valeur est
    /// <c>null</c>.
    /// </summary>
    private static string? IconeApplication()
    {
        string? executable = Environment.ProcessPath;
        string? png = executable == null ? null : System.IO.Path.Combine(System.IO.Path.GetDirectoryName(executable)!, "belvobex.png");
        if (png == null || !System.IO.File.Exists(png))
            return null;
        return png;
    }

    private static void Ecrire(string fichier, string texte)
    {
        // The applications folder may not exist yet on a fresh account.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fichier)!);
        // Identical content is left untouched, so calling this again rewrites nothing.
        if (System.IO.File.Exists(fichier) && System.IO.File.ReadAllText(fichier) == texte)
            return;
        // The text is written to a side file and then moved over the entry, so the entry is never
        // seen half written.
        string temporaire = fichier + ".tmp";
        // This is UTF-8 without a byte-order mark, so the file starts directly with the [Desktop
        // Entry] header.
        System.IO.File.WriteAllText(temporaire, texte, new System.Text.UTF8Encoding(false));
        // The mode is 0744 (rwxr--r--). It is set before the move, so the final name never carries
        // another mode.
        if (!OperatingSystem.IsWindows())
            System.IO.File.SetUnixFileMode(temporaire,
                System.IO.UnixFileMode.UserRead | System.IO.UnixFileMode.UserWrite | System.IO.UnixFileMode.UserExecute
                | System.IO.UnixFileMode.GroupRead | System.IO.UnixFileMode.OtherRead);
        System.IO.File.Move(temporaire, fichier, true);
    }

    /// <summary>
    /// Pose l'entrée de la copie <paramref name="xplane"/>, si son lanceur existe.
    /// Une autre entrée dont le lanceur existe encore fait renoncer, sauf lors
    /// d'une <paramref name="premiereInstallation"/>. Dans ce cas, ou si son
    /// lanceur manque, l'autre entrée est retirée.
    /// </summary>
    public static bool PoserXPlane(string xplane, string? dossier = null, bool premiereInstallation = false)
    {
        // Off Linux, this runs only when a folder is passed explicitly.
        if (!OperatingSystem.IsLinux() && dossier == null)
            return false;
        string fichier = NomXPlane(xplane);
        // Without a launcher, nothing is written and no other entry is touched.
        if (!System.IO.File.Exists(Lanceur(xplane)))
            return false;
        string repertoire = dossier ?? Dossier();
        // Only other copy entries are examined. Files without the key are ignored, and this copy's
        // own file is simply overwritten below.
        if (System.IO.Directory.Exists(repertoire))
            foreach (string entree in System.IO.Directory.GetFiles(repertoire, "belvobex-xplane12-*.desktop"))
                if (System.IO.Path.GetFileName(entree) != fichier)
                    if (XPlaneDe(entree) is { } cible)
                    {
                        // Another copy whose launcher still exists wins, and nothing is written.
                        // Entries already deleted earlier in the loop stay deleted.
                        if (System.IO.File.Exists(Lanceur(cible)) && !premiereInstallation)
                            return false;
                        // Once this line is reached, the entry being written replaces every other
                        // readable copy entry.
                        System.IO.File.Delete(entree);
                    }
        // Write failures propagate to the caller here, unlike in PoserApplication.
        Ecrire(System.IO.Path.Combine(repertoire, fichier), TexteXPlane(xplane, IconeApplication()));
        return true;
    }

    /// <summary>
    /// La copie que désigne une entrée : la valeur de sa clé
    /// <c>X-BelvoBex-XPlane</c>. Pour un fichier qui n'en a pas ou qu'on ne
    /// peut lire, la valeur est <c>null</c>.
    /// </summary>
    private static string? XPlaneDe(string fichier)
    {
        try
        {
            // Only the first line with this exact, case-sensitive prefix counts.
            string? ligne = System.IO.File.ReadLines(fichier).FirstOrDefault(l => l.StartsWith("X-BelvoBex-XPlane=", StringComparison.Ordinal));
            return ligne?["X-BelvoBex-XPlane=".Length..].Replace(@"\\", @"\");
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            // Plus de fichier, ou plus de droits pour le lire.
        }
        return null;
    }

    /// <summary>
    /// Retire l'entrée de la copie <paramref name="xplane"/>, et seulement la sienne.
    /// </summary>
    public static void RetirerXPlane(string xplane, string? dossier = null)
    {
        if (!OperatingSystem.IsLinux() && dossier == null)
            return;
        // The name comes from the hash of the full path, so only the entry posed for this same
        // copy is removed.
        string fichier = System.IO.Path.Combine(dossier ?? Dossier(), NomXPlane(xplane));
        if (System.IO.File.Exists(fichier))
            System.IO.File.Delete(fichier);
    }

    /// <summary>
    /// Pose l'entrée de l'application. Un échec d'écriture est ignoré.
    /// </summary>
    public static void PoserApplication()
    {
        if (!OperatingSystem.IsLinux())
            return;
        // Without a known executable path there is nothing to put in Exec.
        if (Environment.ProcessPath is not { } executable)
            return;
        try
        {
            Ecrire(System.IO.Path.Combine(Dossier(), NomApplication), TexteApplication(executable, IconeApplication()));
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            // Une entrée manquante n'empêche rien : un second passage la posera.
        }
    }

    /// <summary>
    /// Le dossier des applications de l'utilisateur au sens freedesktop :
    /// <c>$XDG_DATA_HOME/applications</c>, ou <c>~/.local/share/applications</c>.
    /// </summary>
    public static string Dossier()
    {
        string? xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // An empty or relative XDG_DATA_HOME is ignored, as the XDG base directory rules require.
        string racine = !string.IsNullOrEmpty(xdg) && System.IO.Path.IsPathRooted(xdg)
            ? xdg
            : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        return System.IO.Path.Combine(racine, "applications");
    }

    /// <summary>
    /// Le lanceur de la copie <paramref name="xplane"/>, dans le dossier de son plugin.
    /// </summary>
    public static string Lanceur(string xplane) =>
        System.IO.Path.Combine(Installation.DossierPlugin(xplane), "rain_streak_release", "BelvoBexLauncher");
}
