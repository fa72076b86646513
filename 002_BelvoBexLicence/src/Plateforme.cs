using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace BelvoBex.Licence
{
    /// <summary>
    /// Ce qui diffère d'un système à l'autre, en un seul endroit — pour que le reste du code
    /// ne sache pas sur quoi il tourne.
    /// </summary>
    public static class Plateforme
    {
        /// <summary>
        /// Le processus du lanceur de BelvoBex — surveillé avec celui du simulateur.
        /// </summary>
        public const string ProcessusLanceur = "BelvoBexLauncher";

        /// <summary>
        /// Le système, comme l'API le range — <c>windows</c>, <c>mac</c> ou <c>linux</c>.
        /// </summary>
        public static string Nom =>
            OperatingSystem.IsWindows() ? "windows" :
            OperatingSystem.IsMacOS() ? "mac" : "linux";

        /// <summary>Le dossier personnel — là d’où l’on cherche les installations de X-Plane.</summary>
        static string Maison => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        /// <summary>
        /// Le dossier de BelvoBex dans les données locales de l'utilisateur.
        /// </summary>
        public static string DossierDonnees =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelvoBex");

        /// <summary>
        /// Le fichier où X-Plane 12 liste ses installations, une par ligne.
        /// </summary>
        public static string FichierInstallationsXPlane =>
            OperatingSystem.IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "x-plane_install_12.txt")
                : OperatingSystem.IsMacOS()
                    ? Path.Combine(Maison, "Library", "Preferences", "x-plane_install_12.txt")
                    : Path.Combine(Maison, ".x-plane", "x-plane_install_12.txt");

        /// <summary>Le lanceur de X-Plane, à la racine de son installation.</summary>
        public static string ExecutableXPlane =>
            OperatingSystem.IsWindows() ? "X-Plane.exe" :
            OperatingSystem.IsMacOS() ? "X-Plane.app" : "X-Plane-x86_64";

        /// <summary>
        /// Vrai si ce dossier est bien celui d'une installation de X-Plane.
        ///
        /// <para>
        /// Sous Mac X-Plane est un dossier <c>X-Plane.app</c>, pas un fichier.
        /// </para>
        /// </summary>
        public static bool ContientXPlane(string dossier)
        {
            string executable = Path.Combine(dossier, ExecutableXPlane);
            return OperatingSystem.IsMacOS() ? Directory.Exists(executable) : File.Exists(executable);
        }

        /// <summary>
        /// Le processus du simulateur, tel qu'il l'annonce lui-même : <c>X-Plane</c>,
        /// mais <c>X-Plane-x86_64</c> sous Linux.
        /// </summary>
        public static string ProcessusXPlane =>
            OperatingSystem.IsLinux() ? "X-Plane-x86_64" : "X-Plane";

        /// <summary>Les processus surveillés : le simulateur et le lanceur.</summary>
        public static IReadOnlyList<string> ProcessusSurveilles =>
            new[] { ProcessusXPlane, ProcessusLanceur };

        /// <summary>
        /// Vrai tant que le processus du simulateur — ou le lanceur — est vu en train de tourner.
        /// </summary>
        public static bool XPlaneTourne() =>
            ProcessusSurveilles.Any(UnProcessus);

        /// <summary>
        /// Le dossier d'installation auquel se limite la surveillance dans un essai — ou <c>null</c>,
        /// et alors tout processus du bon nom compte.
        /// </summary>
        static readonly AsyncLocal<string?> essai = new();

        /// <summary>
        /// Limite, pour ce flux, la surveillance aux processus lancés depuis ce dossier.
        /// Le retour rétablit le réglage précédent.
        /// </summary>
        public static IDisposable PourUnEssai(string dossier)
        {
            // The previous value is kept so nested scopes unwind correctly; being AsyncLocal, the
            // scope applies only to this async flow and the flows it starts.
            string? avant = essai.Value;
            // Exactly one trailing separator, so "/opt/XP" and "/opt/XP/" give the same scope and
            // "/opt/XP2/…" never matches "/opt/XP/" as a prefix.
            essai.Value = Path.GetFullPath(dossier).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // Disposing restores the outer scope, not null, so nested scopes must be disposed
            // innermost first.
            return new Rendre(() => essai.Value = avant);
        }

        /// <param name="nom">le nom GÉNÉRIQUE (<c>X-Plane</c>, <c>X-Plane-x86_64</c>, <see cref="ProcessusLanceur"/>).</param>
        static bool UnProcessus(string nom)
        {
            // Every returned Process holds a handle, and the finally block releases all of them,
            // including after an early return.
            Process[] processus = Process.GetProcessesByName(nom);
            try
            {
                string? dossier = essai.Value;
                // With no scope set, any process with this name counts, wherever it was started
                // from.
                if (dossier == null)
                    return processus.Length > 0;
                // Un par un, par le chemin de l'exécutable : un processus dont le chemin ne se lit
                // pas ne compte pas.
                return processus.Any(x =>
                {
                    try
                    {
                        // Reading MainModule can throw for another user's process or one that has
                        // just exited; the catch below then counts it as absent.
                        string? chemin = x.MainModule?.FileName;
                        // Linux paths are case-sensitive, so only Linux compares them exactly.
                        return chemin != null && chemin.StartsWith(dossier,
                            OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
                    }
                    catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
                    {
                        // Accès refusé ou processus sans module — pas un X-Plane d’ici.
                        return false;
                    }
                });
            }
            finally
            {
                foreach (Process p in processus) p.Dispose();
            }
        }

        sealed class Rendre(Action fin) : IDisposable
        {
            public void Dispose() => fin();
        }

        /// <summary>
        /// Le <b>fichier</b> du plug-in — pas le processus, c'est un autre nom (cf. <see cref="ProcessusXPlane"/>).
        /// </summary>
        public static string FichierPlugin =>
            OperatingSystem.IsWindows() ? "win.xpl" :
            OperatingSystem.IsMacOS() ? "mac.xpl" : "lin.xpl";

        /// <summary>
        /// Le fichier où l'on note d'où l'application a été lancée, dans le dossier des données.
        /// </summary>
        public static string FichierApplication => Path.Combine(DossierDonnees, "application.txt");

        /// <summary>
        /// D'où l'application a été lancée — <c>null</c> quand on ne le sait pas vraiment.
        ///
        /// <para>
        /// Sous Mac c'est le <b>paquet</b> <c>.app</c>, trois dossiers au-dessus du binaire, pas le
        /// binaire lui-même.
        /// </para>
        ///
        /// <para>
        /// Un paquet qui vit sous <c>AppTranslocation</c> — macOS copie l'exécutable dans un dossier
        /// qu'il efface à sa guise — est refusé.
        /// </para>
        /// </summary>
        public static string? EmplacementApplication(string? executable, bool mac)
        {
            if (string.IsNullOrEmpty(executable)) return null;
            // Outside the Mac, the executable path is kept as is.
            if (!mac) return executable;
            string source = executable;
            // Three levels up, e.g. /Applications/BelvoBex.app/Contents/MacOS/BelvoBex
            // gives /Applications/BelvoBex.app.
            for (int remontees = 0; remontees < 3 && source is not null; remontees++)
            {
                int barre = source.LastIndexOf('/');
                // A path with too few slashes ends as null, as does a slash at index 0, so the
                // root never stands for the bundle.
                source = barre > 0 ? source[..barre] : null;
            }
            // A translocated copy may be deleted by macOS, so its path is not kept.
            return source is not null && source.EndsWith(".app", StringComparison.Ordinal)
                && !source.Contains("/AppTranslocation/", StringComparison.Ordinal)
                ? source : null;
        }

        /// <summary>
        /// Note l'emplacement de l'application dans <see cref="FichierApplication"/> — hors Windows.
        /// </summary>
        public static void NoterApplication()
        {
            // On Windows nothing is written and no file is created.
            if (OperatingSystem.IsWindows()) return;
            // Environment.ProcessPath can be null; EmplacementApplication then returns null and
            // nothing is written.
            string? application = EmplacementApplication(Environment.ProcessPath, OperatingSystem.IsMacOS());
            if (application is null) return;
            try
            {
                Directory.CreateDirectory(DossierDonnees);
                // The file holds a single line and is replaced on every launch.
                File.WriteAllText(FichierApplication, application + "\n");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Une note qu'on n'a pas pu écrire : le lancement, lui, ne doit pas pâtir
                // d'une permission.
            }
        }

        /// <summary>
        /// Rend un fichier lisible et modifiable par son seul propriétaire.
        ///
        /// <para>
        /// Sous Windows, on n'y touche pas.
        /// </para>
        /// </summary>
        public static void RendrePrive(string fichier)
        {
            if (OperatingSystem.IsWindows()) return;
            // Permissions become exactly owner read and write, so group and others lose any access
            // they had.
            File.SetUnixFileMode(fichier, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }
}
