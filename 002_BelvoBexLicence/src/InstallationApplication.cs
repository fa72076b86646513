using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace BelvoBex.Licence;

/// <summary>Installation et retrait de l’application — Windows.</summary>
[SupportedOSPlatform("windows")]
public static class InstallationApplication
{
    /// <summary>Version du fichier, ses suffixes de distribution retirés — comparable par
    /// <see cref="ManifesteVersion.Comparer"/>. Nulle s’il est absent ou sans version lisible.</summary>
    public static string? VersionDe(string exe)
    {
        if (!File.Exists(exe)) return null;
        // The suffix after '+' is dropped, so "1.4.2+abc" gives "1.4.2". Split always yields at
        // least one element, so a version without '+' comes back whole. A missing ProductVersion
        // gives null.
        try { return FileVersionInfo.GetVersionInfo(exe).ProductVersion?.Split('+')[0]; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Ce qu’il faut faire pour ce lancement : installer une copie plus neuve, ouvrir celle qui est
    /// déjà en place, ou ne rien faire s’il s’agit d’elle-même.</summary>
    public enum Action { Rien, Installer, OuvrirInstallee }

    /// <summary>Le lancement vient-il de la copie installée, et sinon doit-il la remplacer ou l’ouvrir ?</summary>
    public static Action Decider(string exeEnCours, string? versionEnCours, EmplacementsApplication e, string? versionInstallee)
    {
        // Full paths are compared ignoring case, so a relative path or different casing of the
        // installed file still counts as the installed copy.
        if (string.Equals(Path.GetFullPath(exeEnCours), Path.GetFullPath(e.Executable), StringComparison.OrdinalIgnoreCase))
            return Action.Rien;
        // If either version is missing or not a number, the result is Installer, so an unreadable
        // installed copy gets overwritten instead of opened.
        if (versionInstallee is null || !ManifesteVersion.EstNumero(versionInstallee) || !ManifesteVersion.EstNumero(versionEnCours))
            return Action.Installer;
        // Only a strictly newer running copy reinstalls. Running 2.1 over installed 2.0 gives
        // Installer; running 2.0 over installed 2.0 gives OuvrirInstallee.
        return ManifesteVersion.Comparer(versionEnCours!, versionInstallee) <= 0 ? Action.OuvrirInstallee : Action.Installer;
    }

    /// <summary>Met l’application en place et en fait un truc normal : raccourcis et fiche dans Windows.
    /// C’est ici que se fait la mise à jour d’une version déjà installée.</summary>
    public static void Installer(string exeEnCours, EmplacementsApplication e)
    {
        Directory.CreateDirectory(e.Dossier);
        // L’exécutable en tâche ne se remplace pas directement : on met de côté puis on bascule.
        var provisoire = e.Executable + ".copie";
        // The copy goes to a side file first, so a copy that fails partway never leaves a
        // half-written executable under the real name.
        File.Copy(exeEnCours, provisoire, overwrite: true);
        // If the move fails, the side file is deleted and the error rethrown, leaving the previous
        // executable as it was.
        try { File.Move(provisoire, e.Executable, overwrite: true); }
        catch { File.Delete(provisoire); throw; }
        // Shortcuts are rewritten on every install. The registry entry is not written here; that
        // is InscrireDansWindows.
        CreerRaccourci(e, Path.Combine(e.MenuDemarrer, EmplacementsApplication.NomRaccourci));
        CreerRaccourci(e, Path.Combine(e.Bureau, EmplacementsApplication.NomRaccourci));
    }

    /// <summary>Rétablit le raccourci du Menu Démarrer s’il a été effacé —
    /// le reste de l’installation est intact, on ne recopie rien.</summary>
    public static void VerifierMenuDemarrer(EmplacementsApplication e)
    {
        var lnk = Path.Combine(e.MenuDemarrer, EmplacementsApplication.NomRaccourci);
        // An existing shortcut is left alone, even one pointing somewhere else.
        if (!File.Exists(lnk)) CreerRaccourci(e, lnk);
    }

    /// <summary>La fiche du Panneau de configuration. Le nombre de Ko tient à la taille de l’exécutable,
    /// lue sur le disque : il ne s’écrit pas à la main et se tient à jour tout seul.</summary>
    public static void InscrireDansWindows(EmplacementsApplication e, string version)
    {
        // CreateSubKey opens an existing key, so registering again overwrites the values in place.
        using var cle = Registry.CurrentUser.CreateSubKey(e.CleDesinstallation)!;
        cle.SetValue("DisplayName", "BelvoBex");
        cle.SetValue("DisplayVersion", version);
        cle.SetValue("Publisher", "Atelier Exemple");
        cle.SetValue("DisplayIcon", e.Executable + ",0");
        cle.SetValue("InstallLocation", e.Dossier);
        // The quotes keep spaces in the folder path from splitting the command Windows runs to
        // uninstall.
        cle.SetValue("UninstallString", "\"" + e.Executable + "\" --desinstaller");
        // Pas de modification ni de réparation.
        cle.SetValue("NoModify", 1, RegistryValueKind.DWord);
        cle.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // Size is in KB as a DWord: 3,500,000 bytes gives 3417. If the executable is missing, any
        // previous value stays.
        if (File.Exists(e.Executable))
            cle.SetValue("EstimatedSize", (int)(new FileInfo(e.Executable).Length / 1024), RegistryValueKind.DWord);
    }

    /// <summary>Retire l’application et tout ce qu’elle a posé. Rend la main : dit «l’exécutable n’a pas pu
    /// partir tout seul» quand l’application tournait depuis le dossier qu’il faut vider — l’appelant ferme
    /// alors pour que le nettoyage prenne aussi cet exécutable.</summary>
    /// <remarks>Les raccourcis ne sont retirés que s’ils pointent vers cet emplacement : si l’utilisatrice a
    /// changé le raccourci depuis l’installation, ce qu’il pointe désormais n’est pas à nous de le faire
    /// disparaître.</remarks>
    public static bool Retirer(EmplacementsApplication e, string? exeEnCours)
    {
        foreach (var lnk in new[] { Path.Combine(e.MenuDemarrer, EmplacementsApplication.NomRaccourci), Path.Combine(e.Bureau, EmplacementsApplication.NomRaccourci) })
        {
            if (File.Exists(lnk) && MeneA(lnk, e.Executable)) File.Delete(lnk);
        }
        // An already missing key raises nothing, so Retirer can run twice.
        Registry.CurrentUser.DeleteSubKeyTree(e.CleDesinstallation, throwOnMissingSubKey: false);

        if (e.Donnees is not null && Directory.Exists(e.Donnees))
        {
            // La session, la langue et le journal — vidés un par un : on ne touche à rien
            // d’autre, et un dossier resté plein du reste est conservé.
            foreach (var fichier in new[] { "session.dat", "langue.txt",
                    JournalApplication.NomFichier, JournalApplication.NomFichierPrecedent })
                if (File.Exists(Path.Combine(e.Donnees, fichier))) File.Delete(Path.Combine(e.Donnees, fichier));
            // The data folder goes only if nothing else is left in it.
            if (!Directory.EnumerateFileSystemEntries(e.Donnees).Any()) Directory.Delete(e.Donnees);
        }

        // Nothing is left to remove, so there is nothing for the caller to wait for.
        if (!Directory.Exists(e.Dossier)) return false;
        // Trimming the backslash means exactly one separator is appended below. The separator also
        // stops "Visual Engine2" from matching "BelvoBex" as a prefix.
        var dossier = Path.GetFullPath(e.Dossier).TrimEnd('\\');
        if (exeEnCours is null || !Path.GetFullPath(exeEnCours).StartsWith(dossier + '\\', StringComparison.OrdinalIgnoreCase))
        {
            // The running executable is outside this folder, or none was given, so the folder can
            // be deleted right away.
            Directory.Delete(dossier, recursive: true);
            return false;
        }
        // Un chemin que cmd interpréterait lui-même n’est pas passé à la commande.
        if (dossier.IndexOfAny(new[] { '"', '%' }) >= 0) return true;
        // L’exécutable est encore verrouillé le temps de quitter : après les quelques secondes prises ici.
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping -n 4 127.0.0.1 >nul & rmdir /s /q \"{dossier}\"")
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath()
        });
        // ping -n 4 waits about three seconds before rmdir, so the caller must exit by then. cmd
        // runs from the temp folder so it does not hold the folder it deletes.
        return true;
    }

    /// <summary>Un raccourci renvoie-t-il vraiment à <paramref name="cible"/> ? Passe par le ProgID et non par la
    /// classe typée.</summary>
    private static bool MeneA(string lnk, string cible)
    {
        try
        {
            // Any failure here, from a missing ProgID to an unreadable shortcut or an empty
            // target, gives false, and the shortcut is kept.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            dynamic raccourci = shell.CreateShortcut(lnk);
            return string.Equals(Path.GetFullPath((string)raccourci.TargetPath), Path.GetFullPath(cible),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; } // lien cassé, réseau injoignable : mieux vaut le laisser
    }

    private static void CreerRaccourci(EmplacementsApplication e, string lnk)
    {
        // A missing Start menu or desktop folder is skipped silently; no folder is created.
        if (string.IsNullOrEmpty(Path.GetDirectoryName(lnk)) || !Directory.Exists(Path.GetDirectoryName(lnk))) return;
        // WScript.Shell crée le raccourci ; l’icône est la première de l’exécutable.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell absent"))!;
        dynamic raccourci = shell.CreateShortcut(lnk);
        raccourci.TargetPath = e.Executable;
        raccourci.WorkingDirectory = e.Dossier;
        raccourci.IconLocation = e.Executable + ",0";
        raccourci.Description = Textes.T("BelvoBex : licence et installation du plugin");
        // Save overwrites any .lnk already at that path.
        raccourci.Save();
    }
}

/// <summary>Une seule copie à la fois — par compte Windows.</summary>
public sealed class InstanceUnique : IDisposable
{
    /// <summary>
    /// The Local\ prefix keeps the name within the current logon session.
    /// </summary>
    public const string NomMutex = @"Local\BelvoBex.Application";
    public const string NomFichier = "application.verrou";

    /// <summary>Combien de temps la nouvelle copie attend la fermeture de l’ancienne.</summary>
    public static readonly TimeSpan AttenteRelance = TimeSpan.FromSeconds(15);

    private Mutex? mutex;
    private FileStream? verrou;
    private InstanceUnique() { }

    /// <summary>Prend l’instance — attendue jusqu’à <paramref name="attente"/>. Nulle s’il y en a déjà une.</summary>
    public static InstanceUnique? Prendre(TimeSpan attente) =>
        OperatingSystem.IsWindows()
            ? PrendreMutex(NomMutex, attente)
            : PrendreFichier(Path.Combine(Plateforme.DossierDonnees, NomFichier), attente);

    /// <summary>L’instance s’il n’y en a pas déjà une.</summary>
    public static InstanceUnique? PrendreMutex(string nom, TimeSpan attente)
    {
        Mutex m;
        // The mutex is not owned on creation; only the WaitOne below takes it.
        try { m = new Mutex(false, nom); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException)
        {
            // Sans instance unique l’application marche quand même, pour n’en couter qu’un processus de plus.
            return new InstanceUnique();
        }
        bool tenu;
        try { tenu = m.WaitOne(attente); }
        // Le porteur est mort sans le rendre : le mutex nous revient, sans quoi
        // une session ici bloquerait toutes les suivantes.
        catch (AbandonedMutexException) { tenu = true; }
        if (tenu) return new InstanceUnique { mutex = m };
        // The wait timed out, so the handle is closed and null tells the caller another copy holds
        // it.
        m.Dispose();
        return null;
    }

    /// <summary>Un fichier tenu en exclusif — pour les autres systèmes que Windows.
    /// Le verrou meurt avec le processus.</summary>
    public static InstanceUnique? PrendreFichier(string fichier, TimeSpan attente)
    {
        // Dossier impossible à créer — droits, volume absent : on ne retient personne.
        try { Directory.CreateDirectory(Path.GetDirectoryName(fichier)!); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return new InstanceUnique(); }
        // Tant que l’ouverture exclusive échoue, on retente jusqu’à la fin de l’attente.
        var limite = DateTime.UtcNow + attente;
        while (true)
        {
            // FileShare.None makes a second open fail with IOException. It is retried every 200
            // ms, so a 15 s wait makes about 75 attempts.
            try { return new InstanceUnique { verrou = new FileStream(fichier, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None) }; }
            catch (IOException) when (DateTime.UtcNow < limite) { Thread.Sleep(200); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return new InstanceUnique(); }
        }
    }

    public void Dispose()
    {
        var m = mutex;
        if (m is not null)
        {
            // The field is cleared first so a second Dispose does nothing.
            mutex = null;
            try { m.ReleaseMutex(); }
            catch (ApplicationException) { } // tenu depuis un autre thread, ce que l’application ne fait pas
            m.Dispose();
        }
        verrou?.Dispose();
        verrou = null;
    }
}
