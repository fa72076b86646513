using System;
using System.IO;
using System.Text.RegularExpressions;
namespace BelvoBex.Licence;
/// <summary>
///     Le journal des poses et des retours du plugin : ce qui a été posé, refusé ou mis en attente. Il sert à
///     comprendre un essai qui échoue sans rien dire.
/// </summary>
/// <remarks>
///     Sur le PC, dans le dossier de données de l'application, pas dans le dossier d'X-Plane. Le fichier courant
///     passe dans <see cref="NomFichierPrecedent" /> quand il dépasse <see cref="OctetsMax" />.
/// </remarks>
public static class JournalPoses
{
    /// <summary>Le fichier courant.</summary>
    public const string NomFichier = "poses.log";

    /// <summary>Le fichier qui garde le reste quand le courant dépasse <see cref="OctetsMax" />.</summary>
    public const string NomFichierPrecedent = "poses.1.log";

    /// <summary>Le plafond du fichier courant.</summary>
    public const long OctetsMax = 128 * 1024;

    /// <summary>
    /// The lock makes the size check, the move and the append one step within this process only.
    /// </summary>
    private static readonly object verrou = new();

    /// <summary>Le fichier d'un essai en cours, propre au flux d'exécution qui l'a demandé.</summary>
    private static readonly System.Threading.AsyncLocal<string?> essai = new();

    /// <summary>Le fichier choisi par l'application, <c>null</c> tant qu'elle n'a rien choisi.</summary>
    private static volatile string? allume;

    /// <summary>Le fichier du journal des poses sur ce PC, dans le dossier de données.</summary>
    public static string FichierDuPc => Path.Combine(Plateforme.DossierDonnees, NomFichier);

    /// <summary>
    ///     Le fichier écrit ici et maintenant : celui de l'essai s'il en est un, sinon celui qu'on a choisi
    ///     d'enregistrer — rien tant que l'appli ne l'a pas choisi.
    /// </summary>
    public static string? Fichier => essai.Value ?? allume;

    /// <summary>Commence à enregistrer dans ce fichier-ci (fichier courant du PC si <c>null</c>) : l'appli, avant la première écriture.</summary>
    public static void Allumer(string? fichier = null) => allume = fichier ?? FichierDuPc;

    /// <summary>Les essais d'ici noteront dans ce fichier, les autres n'y noteront pas — le bac à sable des tests.</summary>
    public static IDisposable PourUnEssai(string fichier)
    {
        // The previous value is restored on dispose, so nested trials unwind in order. The change
        // is seen only by this flow and by work it starts afterwards.
        var avant = essai.Value;
        essai.Value = fichier;
        return new Rendre(() => essai.Value = avant);
    }

    private sealed class Rendre : IDisposable
    {
        private readonly Action fin;

        public Rendre(Action fin) => this.fin = fin;

        public void Dispose() => fin();
    }

    /// <summary>La raison dite dans le journal, en français.</summary>
    public static string Raison(RaisonEchec r) => r switch
    {
        RaisonEchec.Droits => "accès refusé",
        RaisonEchec.DisquePlein => "disque plein",
        RaisonEchec.FichierPris => "fichier pris",
        _ => "autre",
    };

    /// <summary>
    ///     Sans le dossier personnel de cet utilisateur : le journal part avec l'envoi, et un nom de compte n'a pas à
    ///     y figurer. Le dossier devient <c>%USERPROFILE%</c> sous Windows (sans tenir compte de la casse), <c>~</c>
    ///     ailleurs.
    /// </summary>
    public static string SansDossierPersonnel(string texte, string? dossierPersonnel = null)
    {
        // With no folder given, the current user's profile is masked.
        dossierPersonnel ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A trailing separator is removed so that "C:\Users\x\" still matches "C:\Users\x\log".
        dossierPersonnel = dossierPersonnel.TrimEnd('\\', '/');
        // A root or a bare drive, for instance "/" trimmed to "", is never masked; the text is
        // returned unchanged.
        if (dossierPersonnel.Length < 3)
            return texte;
        // A backslash or a drive letter marks a Windows path, and only then is case ignored.
        var windows = dossierPersonnel.Contains('\\') || (dossierPersonnel.Length > 1 && dossierPersonnel[1] == ':');
        var options = RegexOptions.CultureInvariant | (windows ? RegexOptions.IgnoreCase : RegexOptions.None);
        // The lookahead needs a separator, a quote or the end after the folder, so "C:\Users\Ann"
        // is not masked inside "C:\Users\Anne". Escaping makes the backslashes literal.
        return Regex.Replace(texte, Regex.Escape(dossierPersonnel) + @"(?=[\\/'""]|$)",
                             windows ? "%USERPROFILE%" : "~", options);
    }

    /// <summary>Une ligne du journal, tenue sur une seule ligne et sans le dossier personnel.</summary>
    public static string Ligne(DateTimeOffset maintenant, string quoi, string xplane, string detail) =>
        SansDossierPersonnel($"{maintenant.UtcDateTime:yyyy-MM-dd HH:mm:ss.fff}Z {quoi} — {xplane} — {detail}".ReplaceLineEndings(" "))
        + "\n";

    /// <summary>
    ///     Noter un événement du plugin : le fichier écrit, ou <c>null</c> si rien n'est allumé ou si le fichier ne se
    ///     laisse pas écrire.
    /// </summary>
    public static string? Noter(string quoi, string xplane, string detail, DateTimeOffset? maintenant = null)
    {
        // Fichier is read once, so the same path is written and returned even if a trial or
        // Allumer changes it meanwhile.
        var fichier = Fichier;
        if (fichier is null)
            return null;
        try
        {
            lock (verrou)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fichier)!);
                var info = new FileInfo(fichier);
                // The size is checked before the append, so the current file can end a line past
                // 128 KiB. The move overwrites any older poses.1.log in the same folder, which
                // keeps at most two files.
                if (info.Exists && info.Length > OctetsMax)
                    File.Move(fichier, Path.Combine(Path.GetDirectoryName(fichier)!, NomFichierPrecedent), true);
                File.AppendAllText(fichier, Ligne(maintenant ?? DateTimeOffset.UtcNow, quoi, xplane, detail));
            }
            return fichier;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A null or empty version reads "aucune".
    /// </summary>
    private static string Version(string? v) => string.IsNullOrEmpty(v) ? "aucune" : v!;

    /// <summary>Le plugin neuf est en place.</summary>
    public static string? PoseFaite(string xplane, string? avant, string apres) =>
        Noter("pose faite", xplane, Version(avant) + " → " + apres);

    /// <summary>
    ///     La pose a échoué en cours de route : les versions, la cause, le message d'erreur et le compte des fichiers
    ///     du plugin déjà remplacés.
    /// </summary>
    public static string? PoseRefusee(string xplane, string? avant, string apres, Exception erreur, int fichiersChanges = 0) =>
        Noter("pose refusée", xplane,
              $"{Version(avant)} → {apres} ; {Raison(EchecPose.Classer(erreur))} : {erreur.Message} ; fichiers du plugin déjà changés : {fichiersChanges}");

    /// <summary>Un refus juste après la fermeture d'X-Plane : un nouvel essai est prévu dans ce délai.</summary>
    public static string? RefusTu(string xplane, EchecPose echec, TimeSpan dans) =>
        Noter("refus tu", xplane,
              $"{Raison(echec.Raison)} juste après la fermeture : nouvel essai dans {(int)dans.TotalSeconds} s");

    /// <summary>Qui tournait au premier plan : X-Plane, ou son lanceur seul, lisibles ou non.</summary>
    public static string Cause(CauseOuvert c) => c switch
    {
        CauseOuvert.XPlane => "X-Plane ouvert",
        CauseOuvert.XPlaneIllisible => "un X-Plane au chemin illisible (en administrateur ?), compté ouvert partout",
        CauseOuvert.Lanceur => "le lanceur de BelvoBex seul (X-Plane démarre, ou un message du lanceur attend)",
        CauseOuvert.LanceurIllisible => "un lanceur de BelvoBex au chemin illisible (en administrateur ?), compté ouvert partout",
        _ => "X-Plane ou son lanceur ouvert",
    };

    /// <summary>
    ///     La version d'avant est revenue, ou le retour a été refusé (<paramref name="erreur" /> : sa cause et son
    ///     message sont notés).
    /// </summary>
    public static string? Retour(string xplane, string? quittee, string? retablie, Exception? erreur = null)
    {
        if (erreur is not null)
            return Noter("retour refusé", xplane, $"{Version(quittee)} → ? ; {Raison(EchecPose.Classer(erreur))} : {erreur.Message}");
        return Noter("retour fait", xplane, Version(quittee) + " → " + Version(retablie));
    }

    /// <summary>Sans poser, tant que X-Plane ou son lanceur est ouvert ; l'essai se prépare quand les deux sont fermés.</summary>
    public static string? Attente(string xplane, bool ouvert, CauseOuvert? cause = null) =>
        Noter("attente", xplane, ouvert ? Cause(cause ?? default) + " : la pose attend" : "X-Plane et son lanceur fermés : la pose est essayée");

    /// <summary>
    ///     Le rythme retenu à cet instant (<paramref name="rythme" />, pour <paramref name="xplanes" />) : l'ordinaire à
    ///     <see cref="RelancesPose.RythmeOrdinaire" />, le rapide tant que X-Plane (ou son lanceur) est ouvert, ou
    ///     celui qui suit une erreur de la minuterie.
    /// </summary>
    public static string? Rythme(TimeSpan rythme, System.Collections.Generic.IEnumerable<string> xplanes, bool apresErreur = false)
    {
        // The interval is rounded to whole seconds, e.g. 4.6 s is shown as 5 s. An error interval
        // takes precedence over the comparison with the ordinary rhythm.
        var secondes = (int)Math.Round(rythme.TotalSeconds);
        return Noter("rythme", Lesquels(xplanes),
              apresErreur
                  ? $"relevé toutes les {secondes} s après une erreur de la minuterie (son message est affiché) ; le tour suivant sans erreur reprend le rythme"
                  : rythme < RelancesPose.RythmeOrdinaire
                      ? $"relevé toutes les {secondes} s : X-Plane ou son lanceur ouvert ; la pose part au second relevé de suite qui les voit fermés ({(int)MemoireReleves.Confirmation.TotalSeconds} s au moins)"
                      : $"relevé toutes les {secondes} s : aucun X-Plane qui attend sa pose n'est ouvert");
    }

    /// <summary>Un tour de la minuterie plus long que le seuil <see cref="RelancesPose.SeuilTourLent" />.</summary>
    public static string? TourLent(TimeSpan duree, TimeSpan rythme, System.Collections.Generic.IEnumerable<string> xplanes) =>
        Noter("tour lent", Lesquels(xplanes),
              $"un tour de la minuterie sans pose a pris {(int)Math.Round(duree.TotalMilliseconds)} ms (relevé toutes les {(int)Math.Round(rythme.TotalSeconds)} s ; noté au-delà de {(int)RelancesPose.SeuilTourLent.TotalMilliseconds} ms)");

    private static string Lesquels(System.Collections.Generic.IEnumerable<string> xplanes)
    {
        var liste = string.Join(", ", xplanes);
        // An empty list reads "aucun X-Plane" rather than an empty field.
        return liste.Length == 0 ? "aucun X-Plane" : liste;
    }
}
