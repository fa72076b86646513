namespace BelvoBex.Licence;

/// <summary>Où ranger la copie de travail et ses raccourcis. Pas de chemin fixe dans le code :
/// le bureau vient du système, l’installateur peut choisir son dossier, un test range ce qu’il veut.</summary>
public sealed record EmplacementsApplication(string Dossier, string MenuDemarrer, string Bureau,
    string CleDesinstallation = EmplacementsApplication.CleWindows, string? Donnees = null)
{
    public const string NomExecutable = "BelvoBex.exe";
    public const string NomRaccourci = "BelvoBex.lnk";

    /// <summary>Sous-clé posée dans HKCU — HKCU pour tenir sans élévation et pour que la fiche n’appartienne
    /// à personne d’autre que l’utilisateur.</summary>
    public const string CleWindows = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BelvoBex";

    /// <summary>
    /// Every shortcut, registry value and path comparison goes through this path, so changing
    /// NomExecutable moves all of them together.
    /// </summary>
    public string Executable => Path.Combine(Dossier, NomExecutable);

    /// <summary>Les emplacements de l’utilisateur courant, les siens sous Windows.</summary>
    public static EmplacementsApplication DeWindows()
    {
        string D(Environment.SpecialFolder f) => Environment.GetFolderPath(f);
        // The program folder and the data folder are separate under LocalApplicationData. Deleting
        // the program folder leaves the data folder for Retirer to empty one file at a time.
        return new EmplacementsApplication(
            Path.Combine(D(Environment.SpecialFolder.LocalApplicationData), "Programs", "BelvoBex"),
            D(Environment.SpecialFolder.Programs), D(Environment.SpecialFolder.DesktopDirectory),
            CleWindows, Path.Combine(D(Environment.SpecialFolder.LocalApplicationData), "BelvoBex"));
    }
}
