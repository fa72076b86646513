using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace BelvoBex.Licence;

/// <summary>Installation de BelvoBex dans un X-Plane 12.</summary>
/// <remarks>Le paquet et le plugin s'installent dans <c>Resources/plugins/BelvoBex</c>, que X-Plane
/// ne lit qu'au démarrage : tant qu'il tourne, rien de tout cela ne s'applique. Le programme le détecte
/// (<see cref="XPlaneTourne"/>).</remarks>
public static class Installation {
    /// <summary>Fiche de l'installation, inscrite à sa racine.</summary>
    public const string NomManifeste = "installation.json";
    /// <summary>Sauvegarde de la version remplacée par la dernière installation.</summary>
    public const string DossierPrecedente = "version_precedente";
    /// <summary>Là où les mises à jour préparent la leur.</summary>
    public const string DossierMiseAJour = "mise_a_jour";
    /// <summary>Dossier de sauvegarde préparé puis rangé d'un coup comme <see cref="DossierPrecedente"/>.</summary>
    public const string DossierPrecedenteNouvelle = "version_precedente.nouvelle";
    /// <summary>
    /// Abandonne une préparation en cours, où qu'elle en soit : la DLL 64 qu'elle aurait mise de côté
    /// est rétablie, le dossier de la version prête et les repères <c>prete.txt</c> et <c>depuis.txt</c>
    /// sont retirés.
    /// </summary>
    internal static void AbandonnerPreparation(string dossierPlugin) {
        var dll = Path.Combine(dossierPlugin, "64", Plateforme.FichierPlugin);
        // The set-aside DLL replaces whatever DLL is there now.
        if (File.Exists(dll + SuiviPlugin.SuffixeAncien)) File.Move(dll + SuiviPlugin.SuffixeAncien, dll, true);
        var mise = Path.Combine(dossierPlugin, DossierMiseAJour);
        var pret = Path.Combine(mise, SuiviPlugin.FichierPrete);
        if (File.Exists(pret)) {
            var version = File.ReadAllText(pret).Trim();
            // The folder is deleted only when the text read passes ManifesteVersion.EstNumero, so
            // that text cannot point the recursive delete at another folder.
            if (ManifesteVersion.EstNumero(version) && Directory.Exists(Path.Combine(mise, version)))
                Directory.Delete(Path.Combine(mise, version), true);
            File.Delete(pret);
        }
        if (File.Exists(Path.Combine(mise, "depuis.txt"))) File.Delete(Path.Combine(mise, "depuis.txt"));
    }

    /// <summary>
    /// Clé sous laquelle <see cref="Installer"/> joint à l'exception le nombre de fichiers qu'une
    /// tentative avortée avait déjà changés.
    /// </summary>
    private const string CleFichiersChanges = "BelvoBex.FichiersChanges";

    /// <summary>
    /// Les installations de X-Plane 12 connues sur la machine : celles du fichier des installations et
    /// celles de <paramref name="deSteam"/>, sans doublon. Celles servies par icône passent devant, puis
    /// celles que X-Plane a lancées en dernier (<see cref="DernierLancement"/>).
    /// </summary>
    public static List<string> TrouverXPlane(string? fichierInstallations = null,
        IReadOnlySet<string>? xplanesDesIcones = null, IEnumerable<string>? deSteam = null) {
        fichierInstallations ??= Plateforme.FichierInstallationsXPlane;
        return (File.Exists(fichierInstallations) ? File.ReadAllLines(fichierInstallations) : Array.Empty<string>())
            .Concat(deSteam ?? Array.Empty<string>())
            .Select(l => l.Trim().TrimEnd('/', '\\')).Where(l => l.Length > 0 && EstXPlane(l))
            .Select(l => Path.GetFullPath(l).TrimEnd('\\', '/')).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(x => xplanesDesIcones is not null && xplanesDesIcones.Contains(Path.GetFullPath(x).TrimEnd('\\', '/')))
            .ThenByDescending(DernierLancement).ToList();
    }

    /// <summary>
    /// Date du dernier lancement de cet X-Plane, d'après son <c>Log.txt</c> (sa date de modification, en
    /// UTC), ou <see cref="DateTime.MinValue"/> s'il n'en a pas.
    /// </summary>
    public static DateTime DernierLancement(string xplane) {
        var log = Path.Combine(xplane, "Log.txt");
        // An install without Log.txt gets MinValue and sorts last.
        return File.Exists(log) ? File.GetLastWriteTimeUtc(log) : DateTime.MinValue;
    }

    /// <summary>S'il s'agit d'une installation de X-Plane munie d'un dossier <c>Resources/plugins</c>.</summary>
    public static bool EstXPlane(string dossier) =>
        Plateforme.ContientXPlane(dossier) && Directory.Exists(Path.Combine(dossier, "Resources", "plugins"));

    /// <summary>Le dossier du plugin dans cette installation.</summary>
    public static string DossierPlugin(string xplane) =>
        Path.Combine(xplane, "Resources", "plugins", "BelvoBex");

    /// <summary>Si X-Plane est en cours d'exécution (<see cref="Plateforme.XPlaneTourne"/>).</summary>
    public static bool XPlaneTourne() => Plateforme.XPlaneTourne();

    /// <summary>
    /// Rend exécutable ce que le paquet marque comme tel. Sans effet sous Windows.
    /// </summary>
    internal static void RendreExecutable(ZipArchiveEntry e, string fichier) {
        if (OperatingSystem.IsWindows()) return;
        // Zip entries written on Unix keep the file mode in the high 16 bits of
        // ExternalAttributes; 0x1FF keeps the nine rwx bits for owner, group and others.
        var bits = (e.ExternalAttributes >> 16) & 0x1FF;
        // Only entries with an execute bit for someone are touched; others keep the default mode
        // from extraction.
        if ((bits & 0b001_001_001) == 0) return;
        // Owner read and write are always added, so 0o111 becomes 0o711 and 0o755 stays 0o755.
        File.SetUnixFileMode(fichier, (UnixFileMode)(bits | 0b100_000_000 | 0b010_000_000));
    }

    /// <summary>
    /// Efface un fichier intermédiaire, sans faire du nettoyage un échec lorsque le fichier
    /// n'a pas pu l'être.
    /// </summary>
    private static void Effacer(string fichier) {
        try { File.Delete(fichier); }
        catch (Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Écrit la fiche vers un fichier intermédiaire puis la range d'un coup, pour ne jamais laisser
    /// un manifeste tronqué.
    /// </summary>
    internal static void EcrireFiche(string fiche, Manifeste m) {
        var tmp = fiche + ".tmp";
        try {
            using (var ecriture = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) {
                ecriture.Write(JsonSerializer.SerializeToUtf8Bytes(m, new JsonSerializerOptions { WriteIndented = true }));
                // Flush(true) pushes the bytes to disk before the move, so the rename never
                // exposes an unwritten file.
                ecriture.Flush(true);
            }
            // The move overwrites the old manifest; any failure removes the .tmp and rethrows.
            File.Move(tmp, fiche, true);
        } catch { Effacer(tmp); throw; }
    }

    /// <summary>
    /// Installe le plugin depuis un paquet au dossier nommé <c>BelvoBex</c>. Les fichiers
    /// utilisateur de l'installation en place (<see cref="FichiersUtilisateur"/>) ne sont pas touchés,
    /// et la version remplacée est gardée de côté pour pouvoir y revenir
    /// (<see cref="RevenirALaVersionPrecedente"/>). Les fichiers laissés par l'installation d'avant et
    /// dont le paquet ne veut plus sont retirés ; ils sont repérés par la fiche déposée à côté,
    /// <see cref="Manifeste"/>. Renvoie le nombre de fichiers du paquet installés.
    /// </summary>
    public static int Installer(Stream archive, string xplane, string version) {
        // Read here only for the journal; Poser reads the manifest again after abandoning any
        // pending preparation.
        var (fiche, anterieure) = LireFiche(xplane);
        // An unreadable manifest is journalled as "illisible" rather than as no previous version.
        var depuis = fiche is EtatFiche.Illisible ? "illisible" : anterieure?.Version;
        var av = new Avancement();
        try {
            var n = Poser(archive, xplane, version, av);
            JournalPoses.PoseFaite(xplane, depuis, version);
            return n;
        } catch (Exception e) {
            // Le nombre de fichiers déjà écrits par la tentative avortée est joint à l'exception
            // (voir FichiersChanges).
            try { e.Data[CleFichiersChanges] = av.Changes; } catch (Exception) { }
            JournalPoses.PoseRefusee(xplane, depuis, version, e, av.Changes);
            throw;
        }
    }

    /// <summary>Le nombre de fichiers qu'une tentative avortée de <see cref="Installer"/> avait changés,
    /// joint à <paramref name="e"/>, ou <c>-1</c> s'il ne l'est pas.</summary>
    public static int FichiersChanges(Exception e) =>
        e.Data[CleFichiersChanges] is int n ? n : -1;

    /// <summary>Pose proprement dite, en comptant les fichiers changés dans
    /// <see cref="Avancement.Changes"/>, qu'<see cref="Installer"/> lit à l'échec.</summary>
    private static int Poser(Stream archive, string xplane, string version, Avancement avancement) {
        if (!EstXPlane(xplane))
            throw new InvalidOperationException(Textes.T("Ce dossier n'est pas une installation de X-Plane 12."));
        var dest = DossierPlugin(xplane);
        // Runs before the manifest is read so that a pending update's set-aside DLL is back in
        // place first.
        AbandonnerPreparation(dest);

        var (fiche, anterieure) = LireFiche(xplane);
        // Readable manifest: its list; unreadable: whatever its list still names; absent: empty,
        // so a first install removes nothing.
        var ancien = anterieure?.Fichiers ?? (fiche is EtatFiche.Illisible ? FichiersRecuperables(xplane) : new());
        var poses = new List<string>();
        // Reinstalling the same version builds no backup, so a backup of an older version already
        // present survives.
        var meme = anterieure is not null && anterieure.Version == version;
        // A backup is only built when a readable manifest names a different version; absent or
        // unreadable manifests give none.
        var garder = anterieure is not null && !meme;
        var nouvelle = Path.Combine(dest, DossierPrecedenteNouvelle);
        // A half-built backup left by an aborted attempt is discarded before starting.
        if (Directory.Exists(nouvelle)) Directory.Delete(nouvelle, true);
        try {
            if (garder) {
                Directory.CreateDirectory(nouvelle);
                // The backup carries the replaced manifest first, which is where VersionPrecedente
                // and Revenir find its version and file list.
                File.Copy(Path.Combine(dest, NomManifeste), Path.Combine(nouvelle, NomManifeste));
            }
            using (var zip = new ZipArchive(archive, ZipArchiveMode.Read)) {
                foreach (var e in zip.Entries) {
                    if (string.IsNullOrEmpty(e.Name)) continue; // dossier
                    var rel = e.FullName.Replace('\\', '/');
                    if (!rel.StartsWith("BelvoBex/", StringComparison.Ordinal)) continue;
                    rel = rel["BelvoBex/".Length..];
                    // A rejected path throws mid-loop; files already replaced stay replaced and
                    // their count reaches the caller through avancement.
                    if (rel.Contains("..")) throw new InvalidDataException(Textes.T("Chemin refusé dans le paquet : {0}", e.FullName));
                    var fichier = Path.GetFullPath(Path.Combine(dest, rel));
                    if (!fichier.StartsWith(Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(Textes.T("Chemin refusé dans le paquet : {0}", e.FullName));
                    // User files are written only when absent, so a first install gets the
                    // packaged default and later ones never overwrite it; skipped ones are not
                    // counted in poses.
                    if (FichiersUtilisateur.Contains(rel, StringComparer.OrdinalIgnoreCase) && File.Exists(fichier))
                        continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(fichier)!);
                    // The current file is copied into the backup before being overwritten.
                    Garder(rel, fichier, false);
                    // Extraction goes to a .tmp file that replaces the target only once complete,
                    // so a failed extraction never leaves a truncated plugin file.
                    var tmp = fichier + ".tmp";
                    try {
                        e.ExtractToFile(tmp, true);
                        // The mode is set on the temporary file, so the file takes its final name
                        // already executable.
                        RendreExecutable(e, tmp);
                        File.Move(tmp, fichier, true);
                        // Counted only once the move has replaced the target.
                        avancement.Changes++;
                    } catch { Effacer(tmp); throw; }
                    poses.Add(rel);
                }
                // Files of the previous install that the package no longer has: with a backup they
                // are moved into it, so a rollback can put them back; otherwise they are deleted
                // outright.
                foreach (var rel in ancien.Except(poses, StringComparer.OrdinalIgnoreCase)) {
                    if (FichiersUtilisateur.Contains(rel, StringComparer.OrdinalIgnoreCase)) continue;
                    var f = Path.Combine(dest, rel);
                    // Seul un fichier encore présent compte comme changé.
                    var present = File.Exists(f);
                    Garder(rel, f, true);
                    if (File.Exists(f)) File.Delete(f);
                    if (present) avancement.Changes++;
                }
            var precedente = Path.Combine(dest, DossierPrecedente);
            if (garder) {
                // The previous backup is replaced only after every file has been placed, so a
                // failure leaves it intact.
                if (Directory.Exists(precedente)) Directory.Delete(precedente, true);
                Directory.Move(nouvelle, precedente);
            } else if (VersionPrecedente(xplane) == version) {
                // On retrouve la version que l'on avait remplacée : la sauvegarde n'a plus lieu d'être.
                Directory.Delete(precedente, true);
            }
            }
        } catch {
            // La sauvegarde en construction n'est pas un état de l'installation : elle est retirée.
            try { if (Directory.Exists(nouvelle)) Directory.Delete(nouvelle, true); }
            catch (Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException) { }
            // Files already written are left as they are; only the unfinished backup is removed.
            throw;
        }
        // La fiche n'est posée qu'à présent, une fois les fichiers et la sauvegarde en place.
        var nouveau = poses.Union(
            ancien.Where(f => FichiersUtilisateur.Contains(f, StringComparer.OrdinalIgnoreCase)),
            StringComparer.OrdinalIgnoreCase).ToList();
        // Does nothing without a backup or for a file not present; deplacer moves instead of
        // copying, for files the new version drops.
        void Garder(string rel, string chemin, bool deplacer) {
            if (!garder || !File.Exists(chemin)) return;
            var vers = Path.Combine(nouvelle, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(vers)!);
            if (deplacer) File.Move(chemin, vers, true);
            else File.Copy(chemin, vers, true);
        }
        EcrireFiche(Path.Combine(dest, NomManifeste), new Manifeste(version, DateTime.UtcNow, nouveau));
        // Uses the state read after AbandonnerPreparation and before the new manifest was written:
        // only an absent manifest counts as a first install.
        var premiere = PremiereInstallation(fiche);
        // Raccourcis et entrées de menu, pour les seules installations hors Steam.
        if (OperatingSystem.IsWindows() && !Steam.EstDeSteam(xplane))
            try { Raccourcis.Reprendre(xplane, null, premiere); } catch (Exception) { }
        if (OperatingSystem.IsLinux() && !Steam.EstDeSteam(xplane))
            try { EntreesMenuLinux.PoserXPlane(xplane, null, premiere); }
            catch (Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException) { }
        // User files skipped because they already existed are not counted.
        return poses.Count;
    }

    /// <summary>Si l'état indique une première installation (<see cref="EtatFiche.Absente"/>, voir
    /// <see cref="LireFiche(string)"/>).</summary>
    public static bool PremiereInstallation(EtatFiche fiche) => fiche is EtatFiche.Absente;

    /// <summary>Les fichiers que nomme encore une fiche illisible, relevés un à un dans sa liste
    /// <c>Fichiers</c>. Ne sont gardés que des chemins relatifs restant dans le dossier du plugin, hors
    /// de la fiche elle-même et des dossiers de sauvegarde et de mise à jour.</summary>
    public static List<string> FichiersRecuperables(string xplane) {
        var dest = Path.GetFullPath(DossierPlugin(xplane));
        var trouves = new List<string>();
        byte[] octets;
        try { octets = File.ReadAllBytes(Path.Combine(dest, NomManifeste)); }
        catch (Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        { return trouves; }
        ReadOnlySpan<byte> utf8 = [0xEF, 0xBB, 0xBF];
        // Utf8JsonReader refuses a leading byte-order mark, so a file saved with one is read from
        // just after it.
        var json = new Utf8JsonReader(octets.AsSpan().StartsWith(utf8) ? octets.AsSpan(utf8.Length) : octets.AsSpan());
        var dansFichiers = false;
        try {
            while (json.Read()) {
                // Property names of the root object sit at depth 1; each one switches collection
                // on only for "Fichiers", whose string items sit at depth 2.
                if (json.TokenType is JsonTokenType.PropertyName && json.CurrentDepth is 1)
                    dansFichiers = json.ValueTextEquals("Fichiers"u8);
                else if (dansFichiers && json.TokenType is JsonTokenType.String && json.CurrentDepth is 2)
                    trouves.Add(json.GetString()!);
            }
        } catch (Exception e) when (e is JsonException or InvalidOperationException) { }
        var hors = new[] { DossierPrecedente, DossierPrecedenteNouvelle, DossierMiseAJour };
        return trouves
            .Where(rel => rel.Length > 0 && !Path.IsPathRooted(rel) && !rel.Contains("..")
                          && !rel.Equals(NomManifeste, StringComparison.OrdinalIgnoreCase)
                          && !hors.Contains(rel.Replace('\\', '/').Split('/')[0], StringComparer.OrdinalIgnoreCase)
                          && Path.GetFullPath(Path.Combine(dest, rel)).StartsWith(dest + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Relit la fiche de l'installation en place : absente, illisible, ou lisible avec son
    /// <see cref="Manifeste"/>.</summary>
    public static (EtatFiche Etat, Manifeste? Manifeste) LireFiche(string xplane) {
        var fiche = Path.Combine(DossierPlugin(xplane), NomManifeste);
        try {
            if (!File.Exists(fiche)) return (EtatFiche.Absente, null);
            var m = JsonSerializer.Deserialize<Manifeste>(File.ReadAllText(fiche));
            // Empty version, missing list or an empty entry makes the manifest unreadable rather
            // than partly trusted.
            return m is not null && m.Version is { Length: > 0 } && m.Fichiers is not null && m.Fichiers.All(f => !string.IsNullOrEmpty(f))
                ? (EtatFiche.Lisible, m)
                : (EtatFiche.Illisible, null);
        } catch (Exception e) when (e is JsonException or System.IO.IOException or UnauthorizedAccessException
                                               or NotSupportedException) {
            return (EtatFiche.Illisible, null);
        }
    }

    /// <summary>Le manifeste de l'installation en place, ou <c>null</c> si la fiche est absente ou
    /// illisible (<see cref="LireFiche(string)"/>).</summary>
    public static Manifeste? LireManifeste(string xplane) => LireFiche(xplane).Manifeste;

    /// <summary>
    /// Les installations où le plugin est présent, sa fiche fût-elle illisible.
    /// </summary>
    public static List<string> ADesinstaller(IEnumerable<string> xplanes) =>
        xplanes.Where(x => LireFiche(x).Etat is not EtatFiche.Absente).ToList();

    /// <summary>
    /// Le motif qui empêche la désinstallation dans <paramref name="xplanes"/> : une installation dont la
    /// fiche est illisible, alors qu'aucun <paramref name="paquet"/> n'est disponible pour en retrouver
    /// les fichiers. <c>null</c> si rien ne l'empêche.
    /// </summary>
    public static string? RefusDesinstallation(IEnumerable<string> xplanes, Func<Stream?>? paquet) {
        // Only the first unreadable install is checked; the package is opened just to learn it is
        // available, then disposed.
        var abimee = xplanes.FirstOrDefault(x => LireFiche(x).Etat is EtatFiche.Illisible);
        if (abimee is null) return null;
        using (var archive = paquet?.Invoke())
            return archive is not null ? null : MessageAbimee(abimee);
    }

    /// <summary>Le motif affiché lorsque l'installation de BelvoBex dans
    /// <paramref name="xplane"/> est abîmée.</summary>
    private static string MessageAbimee(string xplane) =>
        Textes.T("L'installation de BelvoBex dans {0} est abîmée : « Réparer » (page Installation de l'application), puis recommence la désinstallation.", xplane);

    /// <summary>Les fichiers d'un paquet, relatifs au dossier du plugin.</summary>
    private static List<string> FichiersDuPaquet(Stream archive) {
        using var zip = new ZipArchive(archive, ZipArchiveMode.Read);
        // Same selection as Poser, except that paths containing ".." are dropped instead of
        // rejected.
        return zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).Select(e => e.FullName.Replace('\\', '/'))
            .Where(rel => rel.StartsWith("BelvoBex/", StringComparison.Ordinal) && !rel.Contains(".."))
            .Select(rel => rel["BelvoBex/".Length..]).ToList();
    }

    /// <summary>Retire de X-Plane tout ce que pose le plugin : ses fichiers (d'après la fiche, ou, si
    /// elle est illisible, d'après <paramref name="paquet"/> et ce que la fiche nomme encore), la fiche,
    /// les dossiers de sauvegarde et de mise à jour, les fichiers intermédiaires, puis les dossiers
    /// restés vides. Les raccourcis et entrées de menu sont retirés eux aussi. Renvoie le nombre de
    /// fichiers retirés.</summary>
    public static int Desinstaller(string xplane, Func<Stream?>? paquet = null) {
        var (fiche, manifeste) = LireFiche(xplane);
        // Nothing installed: shortcuts and folders are left alone.
        if (fiche is EtatFiche.Absente) return 0;
        if (manifeste is null) {
            // Without a package nothing is removed: the exception comes before any deletion.
            using var archive = paquet?.Invoke() ?? throw new InvalidOperationException(MessageAbimee(xplane));
            // The version stays empty; only the file list is used below.
            manifeste = new Manifeste("", DateTime.UtcNow, FichiersDuPaquet(archive).Union(FichiersRecuperables(xplane), StringComparer.OrdinalIgnoreCase).ToList());
        }
        if (OperatingSystem.IsWindows())
            try { Raccourcis.Rendre(xplane, null); } catch (Exception) { }
        if (OperatingSystem.IsLinux())
            try { EntreesMenuLinux.RetirerXPlane(xplane, null); }
            catch (Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException) { }
        var dest = DossierPlugin(xplane);
        var retires = 0;
        foreach (var rel in manifeste.Fichiers) {
            // A kept user file also keeps the plugin folder from being removed below.
            if (FichiersUtilisateur.Contains(rel, StringComparer.OrdinalIgnoreCase)) continue;
            var f = Path.Combine(dest, rel);
            if (File.Exists(f)) { File.Delete(f); retires++; }
        }
        // File.Delete does not throw when the file is missing.
        File.Delete(Path.Combine(dest, NomManifeste));
        foreach (var hors in new[] { DossierPrecedente, DossierPrecedenteNouvelle, DossierMiseAJour })
            if (Directory.Exists(Path.Combine(dest, hors)))
                Directory.Delete(Path.Combine(dest, hors), true);
        // Listed in full first, so files are not deleted while the folder is being enumerated.
        foreach (var f in Directory.EnumerateFiles(dest, "*", SearchOption.AllDirectories)
                     .Where(f => f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)).ToList())
            File.Delete(f);
        retires += CarteLueurVilles.Retirer(dest);
        // Longest paths first, so subfolders are emptied and removed before their parents are
        // checked.
        foreach (var d in Directory.GetDirectories(dest, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
            if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d);
        if (Directory.Exists(dest) && !Directory.EnumerateFileSystemEntries(dest).Any()) Directory.Delete(dest);
        return retires;
    }

    /// <summary><see cref="Manifeste.Version"/> de la version remplacée par la dernière mise à jour, ou
    /// <c>null</c> s'il n'y en a pas.</summary>
    public static string? VersionPrecedente(string xplane) {
        var fiche = Path.Combine(DossierPlugin(xplane), DossierPrecedente, NomManifeste);
        if (!File.Exists(fiche)) return null;
        // Only malformed JSON yields null here; read errors propagate.
        try { return JsonSerializer.Deserialize<Manifeste>(File.ReadAllText(fiche))?.Version; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Rétablit la version précédente à la place de celle en place, et renvoie sa version. Les fichiers
    /// de la version en place que l'autre ne reprend pas sont retirés, les fichiers utilisateur gardés.
    /// </summary>
    public static string RevenirALaVersionPrecedente(string xplane) {
        var depuis = LireManifeste(xplane)?.Version;
        try {
            var revenue = Revenir(xplane);
            JournalPoses.Retour(xplane, depuis, revenue, null);
            return revenue;
        } catch (Exception e) {
            JournalPoses.Retour(xplane, depuis, null, e);
            throw;
        }
    }

    /// <summary>Le retour proprement dit, journalisé par <see cref="RevenirALaVersionPrecedente"/>.</summary>
    private static string Revenir(string xplane) {
        // Only an unreadable manifest blocks the rollback; an absent one just means no current
        // files to remove.
        if (LireFiche(xplane).Etat is EtatFiche.Illisible)
            throw new InvalidOperationException(Textes.T("L'installation de BelvoBex dans ce X-Plane est abîmée : « Réparer » d'abord, puis reviens à la version précédente."));
        var dest = DossierPlugin(xplane);
        var precedente = Path.Combine(dest, DossierPrecedente);
        var fiche = Path.Combine(precedente, NomManifeste);
        if (!File.Exists(fiche)) throw new InvalidOperationException(Textes.T("Aucune version précédente à rétablir."));
        Manifeste? repose;
        try { repose = JsonSerializer.Deserialize<Manifeste>(File.ReadAllText(fiche)); }
        catch (JsonException) { repose = null; }
        if (repose is null || repose.Version is not { Length: > 0 } || repose.Fichiers is null)
            throw new InvalidDataException(Textes.T("Aucune version précédente à rétablir."));
        var manifesteActuel = LireManifeste(xplane);
        if (manifesteActuel is not null)
            foreach (var rel in manifesteActuel.Fichiers.Except(repose.Fichiers, StringComparer.OrdinalIgnoreCase)) {
                if (FichiersUtilisateur.Contains(rel, StringComparer.OrdinalIgnoreCase)) continue;
                if (File.Exists(Path.Combine(dest, rel))) File.Delete(Path.Combine(dest, rel));
            }
        foreach (var f in Directory.GetFiles(precedente, "*", SearchOption.AllDirectories)) {
            var rel = Path.GetRelativePath(precedente, f);
            // The backup's manifest is not moved; it is rewritten through EcrireFiche below.
            if (rel.Equals(NomManifeste, StringComparison.OrdinalIgnoreCase)) continue;
            var vers = Path.Combine(dest, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(vers)!);
            File.Move(f, vers, true);
        }
        EcrireFiche(Path.Combine(dest, NomManifeste), repose);
        // The backup goes once restored, so only one step back is possible.
        Directory.Delete(precedente, true);
        // La version d'où l'on revient est notée comme ignorée, pour ne pas être réinstallée d'elle-même.
        if (manifesteActuel is not null) {
            Directory.CreateDirectory(Path.Combine(dest, DossierMiseAJour));
            // Overwrites any version already recorded there.
            File.WriteAllText(Path.Combine(dest, DossierMiseAJour, SuiviPlugin.FichierIgnoree), manifesteActuel.Version);
        }
        return repose.Version;
    }

    /// <summary>Fichiers de l'utilisateur, que l'installation n'écrase ni ne retire.</summary>
    public static readonly string[] FichiersUtilisateur = { "reglages.txt" };

    /// <summary>Nombre de fichiers changés par une pose en cours.</summary>
    private sealed class Avancement {
        /// <summary>
        /// A field rather than a property, so Poser can increment it in place.
        /// </summary>
        public int Changes;
    }
}
