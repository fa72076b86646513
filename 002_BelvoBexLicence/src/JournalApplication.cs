using System.Runtime.InteropServices;

namespace BelvoBex.Licence;

/// <summary>Note ce qui plante au lieu de s’évaporer avec le processus — sans quoi un rapport de bogue
/// se fait à l’aveugle. Tient en un fichier avec sa sauvegarde.</summary>
public static class JournalApplication
{
    public const string NomFichier = "application.log";
    public const string NomFichierPrecedent = "application.1.log";
    /// <summary>
    /// 512 × 1024 = 524,288 bytes.
    /// </summary>
    public const long OctetsMax = 512 * 1024;

    public static string Fichier => Path.Combine(Plateforme.DossierDonnees, NomFichier);

    /// <summary>Le journal dans <paramref name="fichier"/> ou dans le dossier de données de l’utilisateur.</summary>
    public static string? Noter(string origine, Exception erreur, string version, string? fichier = null, DateTimeOffset? maintenant = null)
    {
        fichier ??= Fichier;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(fichier)!);
            var info = new FileInfo(fichier);
            // The size check runs before appending, so each file can end slightly past OctetsMax.
            // The rename replaces the older backup, keeping at most two files.
            if (info.Exists && info.Length > OctetsMax)
                File.Move(fichier, Path.Combine(Path.GetDirectoryName(fichier)!, NomFichierPrecedent), overwrite: true);
            File.AppendAllText(fichier, Entree(origine, erreur, version, maintenant ?? DateTimeOffset.UtcNow));
            // The path is returned so Message can point to it; null makes Message say the detail
            // was not saved.
            return fichier;
        }
        catch (Exception) { return null; } // le journal ne doit jamais faire planter le plantage
    }

    /// <summary>Une entrée : l’heure, qui, la version, le système, l’erreur sans sa troncature d’affichage.</summary>
    public static string Entree(string origine, Exception erreur, string version, DateTimeOffset maintenant) =>
        $"{maintenant.UtcDateTime:yyyy-MM-dd HH:mm:ss}Z [{origine}] BelvoBex {version} — {RuntimeInformation.OSDescription}\n{erreur}\n\n";

    /// <summary>La cause derrière une AggregateException : le véritable motif est son premier fils.</summary>
    public static Exception Cause(Exception erreur) =>
        erreur is AggregateException a && a.Flatten().InnerExceptions is { Count: > 0 } f ? f[0] : erreur;

    /// <summary>Ce que l’utilisateur lit de l’erreur : ce qui s’est passé, où c’est noté, quoi en faire.</summary>
    public static string Message(Exception erreur, string? fichier, bool fatale)
    {
        // For an AggregateException, the text shown is the first inner exception's message after
        // flattening.
        var m = Cause(erreur).Message;
        var tete = fatale ? Textes.T("BelvoBex doit se fermer après une erreur inattendue : {0}", m)
                          : Textes.T("BelvoBex a rencontré une erreur inattendue : {0}", m);
        var ou = fichier is null ? Textes.T("Le détail n'a pas pu être noté.") : Textes.T("Le détail est noté dans {0}.", fichier);
        // A non-fatal error gets a third line, because the application stays open.
        return fatale ? $"{tete}\n{ou}" : $"{tete}\n{ou}\n{Textes.T("L'application reste ouverte ; si l'erreur revient, relance-la.")}";
    }
}

/// <summary>Des erreurs qui reviennent toutes seules sont une boucle, pas une série d’incidents : au bout de
/// quelques-unes en quelques secondes on n’en montre plus aucune (le journal, lui, garde tout — c’est la
/// première dont on veut le détail).</summary>
public sealed class RafaleErreurs(int nombre = 5, TimeSpan? duree = null)
{
    private readonly Queue<DateTime> dates = new();
    private readonly TimeSpan fenetre = duree ?? TimeSpan.FromSeconds(30);

    public bool Noter(DateTime maintenantUtc)
    {
        // Errors can be reported from several threads at once, so the queue is locked.
        lock (dates)
        {
            dates.Enqueue(maintenantUtc);
            while (dates.Count > 0 && maintenantUtc - dates.Peek() > fenetre) dates.Dequeue();
            // Timestamps older than the window are dropped first. An entry exactly 30 s old still
            // counts. With the defaults, the fifth error within 30 s returns true.
            return dates.Count >= nombre;
        }
    }
}
