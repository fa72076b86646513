namespace BelvoBex.Licence;

// Le canal de mises à jour que suit ce PC : le stable (pas de fichier) ou
// l'essai (un fichier texte dans son dossier plugin).
public static class CanalMisesAJour
{
    public const string Stable = "stable";
    public const string Essai = "essai";
    public const string Fichier = "canal.txt";

    public static bool EssaiChoisi(string dossierPlugin)
    {
        try
        {
            var fichier = Path.Combine(dossierPlugin, Fichier);
            // A missing or unreadable file means stable. The content is trimmed and compared
            // ignoring case, so "ESSAI\n" counts as trial.
            return File.Exists(fichier)
                   && string.Equals(File.ReadAllText(fichier).Trim(), Essai, StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Unlike the read, I/O errors here are not caught. Choosing stable deletes the file, and
    /// choosing trial creates the folder if needed.
    /// </summary>
    public static void Choisir(string dossierPlugin, bool essai)
    {
        var fichier = Path.Combine(dossierPlugin, Fichier);
        if (essai)
        {
            Directory.CreateDirectory(dossierPlugin);
            File.WriteAllText(fichier, Essai + "\n");
        }
        else if (File.Exists(fichier))
        {
            File.Delete(fichier);
        }
    }
}
