using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace BelvoBex.Licence;
/// <summary>Un fichier que l'envoi du journal peut joindre : son nom dans l'archive, son chemin, sa taille.</summary>
public sealed record PieceJournal(string Nom, string Chemin, long Octets);
/// <summary>
///     Une capture jointe au journal envoyé : son nom (d'où vient le nom du fichier dans l'archive), et son image
///     en JPEG.
/// </summary>
public sealed record CaptureJointe(string Nom, byte[] Jpeg);
/// <summary>
///     Le journal envoyé depuis l'application : les fichiers joints, l'archive qui les porte et le résumé.
/// </summary>
public static class JournalPc
{
    /// <summary>Le plafond d'un journal envoyé : au-delà, seuls ses derniers octets partent.</summary>
    public const long LogOctetsMax = 20 * 1024 * 1024;

    /// <summary>Le plafond de l'archive envoyée.</summary>
    public const long ZipOctetsMax = 24 * 1024 * 1024;

    /// <summary>Les captures qu'une personne peut joindre.</summary>
    public const int CapturesMax = 6;

    /// <summary>Le plus long côté d'une capture envoyée : la lecture d'un cadran tient, le message ne pèse pas.</summary>
    public const int CaptureCoteMax = 2_560;

    /// <summary>Combien de journaux datés du plugin le journal envoyé garde : le récent d'abord.</summary>
    public const int JournauxDatesMax = 3;

    /// <summary>Combien de sessions le journal envoyé garde.</summary>
    public const int SessionsMax = 3;

    /// <summary>Le plafond d'une pièce rangée dans le dossier des sessions de l'archive.</summary>
    public const long SessionOctetsMax = 6L * 1024 * 1024;

    /// <summary>Le sous-dossier des sessions dans l'archive envoyée.</summary>
    public const string DossierSessions = "X-Plane/sessions/";

    /// <summary>
    ///     Les fichiers envoyés : le journal d'X-Plane, les dernières copies datées du journal du plugin, ses journaux
    ///     <c>.log</c> (ceux sans date, et les derniers datés), puis les réglages du plugin et son fichier
    ///     d'installation.
    /// </summary>
    public static List<PieceJournal> Pieces(string dossierXPlane)
    {
        // Pieces are only listed here; their sizes are read now, but Zip reopens each file and
        // reads whatever it holds by then.
        var pieces = new List<PieceJournal>();
        void Ajouter(string nom, string chemin)
        {
            // A missing file is skipped without error, so an absent log, settings file or install
            // file leaves no entry and no gap.
            var info = new FileInfo(chemin);
            if (info.Exists)
                pieces.Add(new PieceJournal(nom, info.FullName, info.Length));
        }

        Ajouter("X-Plane/Log.txt", Path.Combine(dossierXPlane, "Log.txt"));
        var dossierPlugin = Installation.DossierPlugin(dossierXPlane);
        var logs = Path.Combine(dossierPlugin, "rain_streak_release", "logs");
        // Without the logs folder, only Log.txt and the two plugin files can be listed.
        if (Directory.Exists(logs))
        {
            // Les copies datées (Log-AAAAMMJJ-HHMMSS-PID.txt) les plus récentes, rangées avec les sessions.
            foreach (var fichier in Directory.EnumerateFiles(logs)
                                             .Where(f => CopieLog.IsMatch(Path.GetFileName(f)))
                                             .OrderByDescending(File.GetLastWriteTimeUtc)
                                             .Take(JournauxDatesMax)
                                             .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                Ajouter(DossierSessions + Path.GetFileName(fichier), fichier);
            // Les journaux .log du plugin : ceux sans date, et les derniers datés.
            var fichiers = Directory.EnumerateFiles(logs)
                                    .Where(f => f.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
                                                f.EndsWith(".log.previous", StringComparison.OrdinalIgnoreCase))
                                    .ToList();
            // Only dated .log files are capped at the three most recently written, and
            // .log.previous files count among them when their name holds a date. The pattern is
            // not anchored, so the date may sit anywhere in the name.
            var sessions = fichiers.Where(f => Date.IsMatch(Path.GetFileName(f)))
                                   .OrderByDescending(File.GetLastWriteTimeUtc)
                                   .Take(JournauxDatesMax);
            // All undated logs are kept. The final sort by name, ignoring case, gives the archive
            // a stable order whatever the write times.
            foreach (var fichier in fichiers.Where(f => !Date.IsMatch(Path.GetFileName(f))).Concat(sessions)
                                            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                Ajouter("couche/" + Path.GetFileName(fichier), fichier);
        }

        // Les réglages du plugin.
        Ajouter("plugin/reglages.txt", Path.Combine(dossierPlugin, PresetsReglages.Fichier));
        // Le fichier d'installation du plugin.
        Ajouter("plugin/installation.json", Path.Combine(dossierPlugin, Installation.NomManifeste));
        return pieces;
    }

    /// <summary>
    ///     La version d'X-Plane écrite dans l'en-tête de son journal <c>Log.txt</c> — <c>Log.txt for X-Plane
    ///     12.4.2-r3 (64 bits), run on Mon Nov 24 …</c> : sur cette ligne, celle qui suit <c>X-Plane</c>.
    /// </summary>
    /// <remarks>
    ///     <c>null</c> si le fichier est absent, illisible, ou que son en-tête a changé.
    /// </remarks>
    public static string? VersionXPlane(string dossierXPlane)
    {
        try
        {
            // Sharing read, write and delete lets the header be read while X-Plane still holds the
            // log open.
            using var flux = new FileStream(Path.Combine(dossierXPlane, "Log.txt"),
                                            FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var lecteur = new StreamReader(flux);
            // Only the first line is read. An empty file gives a null line, and so a null version.
            return VersionDansLigne(lecteur.ReadLine());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become null; any other exception reaches the caller.
            return null;
        }
    }

    /// <summary>
    ///     La version d'X-Plane dans cette ligne d'en-tête — <c>Log.txt for X-Plane 12.4.2-r3 (64 bits), run on Mon
    ///     Nov 24 …</c> — : ce qui y suit la marque, avant l'espace.
    /// </summary>
    /// <remarks>
    ///     Un morceau à trois parties ou plus séparées par des tirets est ramené à ses deux premières. <c>null</c> si
    ///     la ligne ne commence pas par la marque, ou si le morceau est vide ou trop long.
    /// </remarks>
    public static string? VersionDansLigne(string? ligne)
    {
        const string Marque = "Log.txt for X-Plane ";
        if (ligne is null || !ligne.StartsWith(Marque, StringComparison.Ordinal))
            return null;
        // The part before the first space, e.g. "12.4.2-r3 (64 bits), …" gives "12.4.2-r3". Split
        // always returns at least one element, so [0] cannot fail.
        var revision = ligne[Marque.Length..].Split(' ')[0];
        var fragments = revision.Split('-');
        // "12.4.2-r3-b1" becomes "12.4.2-r3", while "12.4.2-r3" and "12.4.2" stay as they are.
        var version = fragments.Length >= 3 ? fragments[0] + "-" + fragments[1] : revision;
        // The piece is empty when the marker is followed by a second space.
        return version.Length is > 0 and <= 64 ? version : null;
    }

    /// <summary>
    ///     Les pièces dans une archive zip en mémoire, avec les captures et le résumé <c>resume.txt</c>, sans copie sur
    ///     le disque.
    /// </summary>
    /// <remarks>
    ///     Les journaux et le résumé sont compressés ; les captures, déjà en JPEG, ne le sont pas.
    /// </remarks>
    /// <param name="octetsMax">
    ///     Combien d'octets d'un journal envoyé : les derniers du fichier, avec en tête une ligne qui dit combien ont
    ///     été coupés (« [BelvoBex] début coupé : N octets sur M »).
    /// </param>
    public static byte[] Zip(IEnumerable<PieceJournal> pieces, string resume, long octetsMax = LogOctetsMax,
                             IReadOnlyList<CaptureJointe>? captures = null)
    {
        using var memoire = new MemoryStream();
        // The stream stays open after the archive is disposed, because the archive writes its
        // central directory only on dispose and the bytes are read after that.
        using (var archive = new ZipArchive(memoire, ZipArchiveMode.Create, true))
        {
            foreach (var piece in pieces)
            {
                try
                {
                    // The file is opened before its entry is created, so a file that cannot be
                    // opened adds no entry at all.
                    using var source = new FileStream(piece.Chemin, FileMode.Open, FileAccess.Read,
                                                      FileShare.ReadWrite | FileShare.Delete);
                    using var destination = archive.CreateEntry(piece.Nom, CompressionLevel.Optimal).Open();
                    // Session pieces take the smaller cap. With the default 20 MiB, a session copy
                    // keeps its last 6 MiB.
                    var max = piece.Nom.StartsWith(DossierSessions, StringComparison.Ordinal)
                                  ? Math.Min(octetsMax, SessionOctetsMax)
                                  : octetsMax;
                    // The length is read once at open. For a 25 MiB log with a 20 MiB cap, the
                    // header reads "5242880 octets sur 26214400", and the last 20 MiB follow it.
                    // The cut can fall inside a line or a UTF-8 sequence.
                    if (source.Length > max)
                    {
                        var entete = Encoding.UTF8.GetBytes(
                            $"[BelvoBex] début coupé : {source.Length - max} octets sur {source.Length}\n");
                        destination.Write(entete);
                        source.Seek(-max, SeekOrigin.End);
                    }

                    // This copies from the current position to the end, so bytes written to the
                    // file after its length was read are copied too.
                    source.CopyTo(destination);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // Un fichier pris ou disparu en chemin n'empêche ni l'envoi ni les autres fichiers.
                }
            }

            // Les captures (JPEG déjà compressés), dans l'ordre de la saisie : le résumé les nomme (NomCapture).
            if (captures is not null)
                for (var i = 0; i < captures.Count; i++)
                    using (var destination = archive.CreateEntry(NomCapture(i, captures[i].Nom),
                                                                 CompressionLevel.NoCompression).Open())
                        destination.Write(captures[i].Jpeg);

            // UTF-8 without a byte order mark. Disposing the writer flushes the summary before the
            // archive closes.
            using (var destination = new StreamWriter(archive.CreateEntry("resume.txt", CompressionLevel.Optimal).Open(),
                                                      new UTF8Encoding(false)))
                destination.Write(resume);
        }

        // This runs only after the archive's using block, so the array holds a complete zip.
        return memoire.ToArray();
    }

    /// <summary>
    ///     Un nom de capture sûr dans l'archive : un numéro d'ordre et le nom d'origine, sans accent, lettres et chiffres
    ///     ASCII seulement, le reste en tirets, soixante caractères au plus.
    /// </summary>
    public static string NomCapture(int index, string nomOrigine)
    {
        var brut = new StringBuilder();
        // Decomposition splits an accented letter into its base and a combining mark, and the mark
        // is then dropped, so "é" becomes "e". The original extension is discarded.
        foreach (var car in Path.GetFileNameWithoutExtension(nomOrigine).Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(car) == UnicodeCategory.NonSpacingMark)
                continue;
            // Only ASCII letters, digits and '_' survive; every other character stands for a dash.
            var propre = char.IsAsciiLetterOrDigit(car) || car == '_' ? car : '-';
            // No dash at the start and no run of dashes.
            if (propre == '-' && (brut.Length == 0 || brut[^1] == '-'))
                continue;
            brut.Append(propre);
        }
        var corps = brut.ToString().TrimEnd('-');
        // The 60-character cut can end on a dash, hence the second trim.
        if (corps.Length > 60)
            corps = corps[..60].TrimEnd('-');
        // Index 0 with "Écran du vol.png" gives "captures/01-Ecran-du-vol.jpg". The number prefix
        // keeps two captures with the same original name from clashing, and a name left empty
        // becomes "capture".
        return $"captures/{index + 1:00}-{(corps.Length == 0 ? "capture" : corps)}.jpg";
    }

    /// <summary>
    ///     Le résumé en clair : ce qu'un développeur lit d'abord pour savoir quoi chercher dans les fichiers joints.
    /// </summary>
    public static string Resume(string versionApplication, string systeme, string pc, string dossierXPlane,
                                string? versionXPlane, string message, DateTimeOffset quand,
                                IReadOnlyList<CaptureJointe>? captures = null, string? droits = null)
    {
        var resume = new StringBuilder();
        resume.AppendLine("BelvoBex — journal envoyé depuis l'application");
        resume.AppendLine($"Envoyé le : {quand.UtcDateTime:yyyy-MM-dd HH:mm:ss} UTC");
        resume.AppendLine($"Application : {versionApplication}");
        resume.AppendLine($"Windows : {systeme}");
        resume.AppendLine($"PC : {pc}");
        // "?" when the version could not be read from the header.
        resume.AppendLine($"X-Plane : {versionXPlane ?? "?"} ({dossierXPlane})");
        if (droits is not null)
            resume.AppendLine($"Droits : {droits}");
        resume.AppendLine();
        resume.AppendLine("Message :");
        // A blank message shows as "(aucun)"; any other message is trimmed.
        resume.AppendLine(string.IsNullOrWhiteSpace(message) ? "(aucun)" : message.Trim());
        if (captures is { Count: > 0 })
        {
            resume.AppendLine();
            resume.AppendLine($"Captures jointes : {captures.Count}");
            for (var i = 0; i < captures.Count; i++)
                resume.AppendLine($"  {NomCapture(i, captures[i].Nom)} (d'après « {captures[i].Nom} »)");
        }

        return resume.ToString();
    }

    /// <summary>
    ///     Les droits administrateur, une ligne du résumé : ceux d'X-Plane.exe, ceux de l'application, et le nombre
    ///     d'icônes qui lancent le lanceur en administrateur.
    /// </summary>
    public static string Droits(ReglageAdministrateur xplane, bool applicationElevee, int iconesEnAdministrateur)
    {
        static string Mots(ReglageAdministrateur r) => r switch
        {
            { Utilisateur: true, TousLesUtilisateurs: true } => "utilisateur et tous",
            { Utilisateur: true } => "utilisateur",
            { TousLesUtilisateurs: true } => "tous",
            _ => "non",
        };
        return $"X-Plane.exe en administrateur : {Mots(xplane)} ; " +
               $"application en administrateur : {(applicationElevee ? "oui" : "non")} ; " +
               $"icônes vers le lanceur en administrateur : {iconesEnAdministrateur}";
    }

    /// <summary>Une date dans un nom de fichier (<c>-AAAAMMJJ-HHMMSS</c>).</summary>
    private static readonly Regex Date = new(@"-\d{8}-\d{6}");

    /// <summary>Une copie datée du journal du plugin (<c>Log-AAAAMMJJ-HHMMSS-PID.txt</c>).</summary>
    private static readonly Regex CopieLog = new(@"^Log-\d{8}-\d{6}.*\.txt$", RegexOptions.IgnoreCase);
}
