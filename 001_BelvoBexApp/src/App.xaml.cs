using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;
using BelvoBex.Licence;
using Console = System.Console;

namespace BelvoBex.App;

/// <summary>
/// Démarrage de l'application : langue, installation, instance unique, désinstallation
/// et filet d'erreurs.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Vraie quand l'application se ferme sur une erreur, par opposition à une fermeture normale
    /// demandée depuis la fenêtre.
    /// </summary>
    internal static bool ArretSurErreur { get; private set; }
    private bool fermetureEnCours;
    private static InstanceUnique? instance;
    private const int SwRestore = 9;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint fenetre);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(nint fenetre, int commande);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsIconic(nint fenetre);

    /// <summary>
    /// Filet de sécurité : l'application ne doit jamais s'effondrer sans laisser de trace.
    /// </summary>
    public App()
    {
        // The three handlers cover the UI thread, every other thread and unobserved tasks. The log
        // is started here, before any window exists, so even startup errors are caught.
        DispatcherUnhandledException += ErreurInterface;
        AppDomain.CurrentDomain.UnhandledException += ErreurFil;
        TaskScheduler.UnobservedTaskException += ErreurTache;
        JournalPoses.Allumer();
    }

    private readonly RafaleErreurs rafale = new();

    private void ErreurInterface(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marked handled first so WPF does not end the process on its own. The code below decides
        // whether to close.
        e.Handled = true;
        // In capture mode no dialog is shown: the detail goes to the error output and the process
        // exits with code 1. The flag makes sure errors that follow call Shutdown only once.
        if (Capture)
        {
            ErreurDeCapture("interface", e.Exception);
            if (!fermetureEnCours)
            {
                fermetureEnCours = true;
                Shutdown(1);
            }

            return;
        }
        // Logged before the early return below, so every error leaves a file even while the
        // application is closing.
        var fichier = JournalApplication.Noter("interface", e.Exception, Configuration.Version);

        if (fermetureEnCours) return;

        // Tant qu'une fenêtre est visible et que les erreurs ne s'enchaînent pas en rafale,
        // l'erreur est signalée dans la page plutôt que de fermer l'application.
        var fenetre = Windows.OfType<MainWindow>().FirstOrDefault(w => w.IsVisible);

        // Noter returns true when errors come in a burst. A single error on a visible window is
        // shown in the page and the application keeps running.
        if (fenetre != null && !rafale.Noter(DateTime.UtcNow))
        {
            fenetre.SignalerErreur(JournalApplication.Message(e.Exception, fichier, fatale: false));
            return;
        }

        // Both flags are set before the MessageBox, whose modal loop still dispatches. Errors
        // raised while it is open then return early instead of stacking more boxes.
        fermetureEnCours = true;
        ArretSurErreur = true;
        MessageBox.Show(JournalApplication.Message(e.Exception, fichier, fatale: true),
            "BelvoBex", MessageBoxButton.OK, MessageBoxImage.Error);
        Shutdown(1);
    }

    private static void ErreurFil(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is not always an Exception, so other values are wrapped to keep logging
        // uniform.
        var erreur = e.ExceptionObject as Exception
                     ?? new InvalidOperationException(Convert.ToString(e.ExceptionObject));

        if (Capture)
        {
            ErreurDeCapture("fil", erreur);
            return;
        }

        var fichier = JournalApplication.Noter("fil", erreur, Configuration.Version);

        // This handler cannot keep the process alive. Showing a box from a non-UI thread may
        // throw, and that is ignored.
        try { MessageBox.Show(JournalApplication.Message(erreur, fichier, fatale: true), "BelvoBex", MessageBoxButton.OK, MessageBoxImage.Error); }
        catch (Exception) { /* l'application s'arrête de toute façon */ }
    }

    /// <summary>
    /// Erreurs de tâches oubliées : signalées sur la page visible plutôt que perdues en silence.
    /// </summary>
    private void ErreurTache(object sender, UnobservedTaskExceptionEventArgs e)
    {
        // Marked observed before anything else so the runtime treats it as handled.
        e.SetObserved();
        if (Capture)
        {
            ErreurDeCapture("tâche", e.Exception);
            return;
        }
        var fichier = JournalApplication.Noter("tâche", e.Exception, Configuration.Version);

        // This event is not raised on the UI thread, so the window is reached through the
        // Dispatcher. With no visible window, the error is only logged.
        Dispatcher.InvokeAsync(() =>
            Windows.OfType<MainWindow>().FirstOrDefault(w => w.IsVisible)
                ?.SignalerErreur(JournalApplication.Message(e.Exception, fichier, fatale: false)));
    }

    /// <summary>
    /// En capture, le détail part sur la sortie d'erreur plutôt que dans une fenêtre.
    /// </summary>
    private static void ErreurDeCapture(string ou, Exception erreur)
    {
        try { Console.Error.WriteLine($"[capture, {ou}] {erreur}"); }
        catch (Exception) { /* sortie indisponible : rien de plus à faire */ }
    }

    /// <summary>
    /// Une seule fenêtre à la fois sur ce PC : prend le verrou d'instance, en l'attendant au plus
    /// <paramref name="attente"/>.
    /// </summary>
    private static bool PrendreInstance(TimeSpan attente)
    {
        // The field keeps the lock for the life of the process; null means another instance holds
        // it.
        instance = InstanceUnique.Prendre(attente);
        return instance is not null;
    }

    /// <summary>Rend le verrou d'instance.</summary>
    internal static void LibererInstance()
    {
        // Can be called more than once: after the first call the field is null.
        instance?.Dispose();
        instance = null;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        LibererInstance();
        base.OnExit(e);
    }

    /// <summary>Ramène la fenêtre déjà ouverte au premier plan — faux si rien n'a pu être fait.</summary>
    private static bool RamenerLAutre()
    {
        using var courant = System.Diagnostics.Process.GetCurrentProcess();

        // Only processes with the same executable name are found.
        foreach (var autre in System.Diagnostics.Process.GetProcessesByName(courant.ProcessName))
        {
            using (autre)
            {
                // Skips this process and any without a main window yet.
                if (autre.Id == courant.Id || autre.MainWindowHandle == nint.Zero) continue;

                // A minimised window is restored before being brought forward. Only the first
                // match is handled.
                if (IsIconic(autre.MainWindowHandle)) ShowWindowAsync(autre.MainWindowHandle, SwRestore);
                return SetForegroundWindow(autre.MainWindowHandle);
            }
        }
        return false;
    }

    /// <summary>Une autre fenêtre tient déjà l'instance : on le dit, ou on la ramène au premier plan.</summary>
    private static void DejaOuverte()
    {
        bool embarque;
        using (var paquet = Configuration.PaquetPlugin())
            embarque = paquet is not null;
        var exe = Environment.ProcessPath;

        // The plugin is embedded and this file is not the installed executable, so the user opened
        // a new package to install. Bringing the old window forward would hide that nothing was
        // installed.
        if (embarque && exe is not null &&
            !string.Equals(Path.GetFullPath(exe),
                           Path.GetFullPath(EmplacementsApplication.DeWindows().Executable),
                           StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(Textes.T("BelvoBex est déjà ouvert : ferme sa fenêtre, puis relance ce fichier pour installer la {0}.", Configuration.Version),
                "BelvoBex", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (RamenerLAutre()) return;

        MessageBox.Show(Textes.T("BelvoBex est déjà ouvert sur ce PC : une seule fenêtre à la fois, pour que deux poses du plugin ne se croisent pas."),
            "BelvoBex", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Vraie au premier lancement d'une version qui vient de s'installer (--apres-mise-a-jour).</summary>
    internal static bool ApresMiseAJour { get; set; }

    /// <summary>Vraie quand l'application tourne en capture (--capture) : pas d'installation,
    /// pas de relance, pas d'instance unique.</summary>
    internal static bool Capture { get; private set; }

    /// <summary>
    /// Si l'application embarque le plugin, elle s'installe là où Windows range les applications et
    /// se relance depuis cet emplacement ; déjà installée, elle vérifie son raccourci du menu
    /// Démarrer et son inscription dans Windows.
    /// </summary>
    private static bool SeRelancerDeSaPlace(string[] arguments)
    {
        var exe = Environment.ProcessPath;
        // No process path, or no embedded plugin (development build): the application runs where
        // it is.
        if (exe is null) return false;
        using (var paquet = Configuration.PaquetPlugin())
        {
            if (paquet is null) return false;
        }
        var emplacements = EmplacementsApplication.DeWindows();

        try
        {
            var action = InstallationApplication.Decider(
                exe, Configuration.Version, emplacements,
                InstallationApplication.VersionDe(emplacements.Executable));

            switch (action)
            {
                // Already in place: the shortcut and registration are repaired, and this process
                // continues (false).
                case InstallationApplication.Action.Rien:
                    InstallationApplication.VerifierMenuDemarrer(emplacements);
                    InstallationApplication.InscrireDansWindows(emplacements, Configuration.Version);
                    return false;
                case InstallationApplication.Action.Installer:
                    // Any action other than Rien skips to the cleanup and relaunches the installed
                    // executable.
                    InstallationApplication.Installer(exe, emplacements);
                    break;
            }

            // Nettoyage de ce qu'a laissé l'ancienne version, avant la relance.
            Task.Run(() => MisesAJour.NettoyerAncien(exe, 6)).Wait();

            var relance = new System.Diagnostics.ProcessStartInfo(emplacements.Executable)
            {
                UseShellExecute = false,
                WorkingDirectory = emplacements.Dossier
            };
            // ArgumentList quotes each argument on its own, so paths with spaces survive the
            // relaunch.
            foreach (var argument in arguments)
                relance.ArgumentList.Add(argument);
            System.Diagnostics.Process.Start(relance);
            return true;
        }
        catch (Exception e)
            when (e is IOException or UnauthorizedAccessException
                       or InvalidOperationException or System.ComponentModel.Win32Exception
                       or System.Runtime.InteropServices.COMException)
        {
            // A failed install or relaunch is not fatal: the application keeps running from its
            // current place.
            return false;
        }
    }

    /// <summary>
    /// Désinstallation complète par l'application elle-même (--desinstaller) : le plugin est retiré
    /// de chaque X-Plane trouvé, puis l'application et ses raccourcis.
    /// </summary>
    private static void DesinstallerTout()
    {
        if (MessageBox.Show(Textes.T("Désinstaller BelvoBex de ce PC ? Le plugin est retiré de X-Plane (tes réglages et ta licence restent dans son dossier), puis l'application et ses raccourcis."),
                "BelvoBex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        if (Installation.XPlaneTourne())
        {
            MessageBox.Show(
                PlusieursXPlane.LanceurSeulPartout(PlusieursXPlane.XPlanesOuverts()) ? PlusieursXPlane.TexteLanceurOuvertPartout() : Textes.T("Ferme X-Plane avant de désinstaller."),
                "BelvoBex", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var possibles = Installation.ADesinstaller(Installation.TrouverXPlane(null, null, Steam.XPlanes(Steam.Dossier())));
            // Checked before anything is touched, so a refusal leaves every X-Plane as it was.
            var refus = Installation.RefusDesinstallation(possibles, Configuration.PaquetPlugin);
            if (refus is not null)
            {
                MessageBox.Show(refus, "BelvoBex", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Les options de lancement d'X-Plane se retirent d'abord : si Steam les garde, X-Plane ne se lance plus un jour.
            foreach (var x in possibles.Where(Steam.EstDeSteam))
            {
                // A non-null status is an error text. The uninstall stops before any plugin is
                // removed.
                var statut = OptionSteam.Ecrire(null, x, false);
                if (statut is not null)
                {
                    MessageBox.Show(Textes.T("L'option de lancement est toujours dans Steam ({0}) : désinstallation arrêtée, sinon X-Plane ne démarrerait plus depuis Steam.", statut), "BelvoBex", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // Plugins are removed first and the application itself last, so the application is
            // still there if a plugin removal throws.
            foreach (var x in possibles)
                Installation.Desinstaller(x, Configuration.PaquetPlugin);
            // Shown before Retirer, which leaves this process only a few seconds to exit.
            MessageBox.Show(Textes.T("BelvoBex est désinstallé de ce PC."), "BelvoBex", MessageBoxButton.OK, MessageBoxImage.Information);
            InstallationApplication.Retirer(EmplacementsApplication.DeWindows(), Environment.ProcessPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                       or InvalidOperationException or System.ComponentModel.Win32Exception
                                       or System.Runtime.InteropServices.COMException)
        {
            MessageBox.Show(Textes.T("La désinstallation n'a pas pu finir : {0}", Erreurs.Court(e)), "BelvoBex", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Fichier où le choix de langue est conservé (%LocalAppData%\BelvoBex) — il survit
    /// aux mises à jour.</summary>
    private static string FichierLangue => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BelvoBex", "langue.txt");

    /// <summary>
    /// Applique un choix de langue (« auto », « fr », « en », ou une valeur reconnue par
    /// Textes.DepuisCode) et le conserve. Les X:Static des fenêtres s'appliquent à la création
    /// de chaque fenêtre — pour le changer en cours de session, redémarrer l'application.
    /// </summary>
    internal static void ChangerLangue(string choix)
    {
        // Applied before saving, so what is written is the normalised choice: an unknown code is
        // stored as "auto".
        Appliquer(choix);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FichierLangue)!);
            File.WriteAllText(FichierLangue, ChoixLangue);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Non persistée : le réglage vaut pour cette session seulement.
        }
    }

    /// <summary>Le choix tel qu'il est écrit dans le fichier : « auto », « fr », « en », …</summary>
    internal static string ChoixLangue { get; private set; } = "auto";

    private static void Appliquer(string choix)
    {
        // Example: "fr" is kept; "xx", which DepuisCode does not know, becomes "auto", and the
        // language then follows Windows.
        ChoixLangue = choix == "auto" || Textes.DepuisCode(choix) is null ? "auto" : choix;
        Textes.Langue = Textes.DepuisCode(ChoixLangue) ?? Textes.LangueDeWindows();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var arguments = e.Args.ToList();
        var index = arguments.IndexOf("--langue");
        string? forcee = null;
        // "--langue" and its value are removed so "--capture" can stay at index 0.
        // ["--langue","en","--capture","a.png"] becomes ["--capture","a.png"]. Without a value,
        // "--langue" is left in place and ignored.
        if (index >= 0 && index + 1 < arguments.Count)
        {
            forcee = arguments[index + 1];
            arguments.RemoveRange(index, 2);
        }

        var enregistree = "auto";
        try
        {
            // Trim drops the line break a hand edit may add.
            if (File.Exists(FichierLangue))
                enregistree = File.ReadAllText(FichierLangue).Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Préférence illisible : on suit Windows.
        }
        // A forced language wins over the saved one but is not written to the file.
        Appliquer(forcee ?? enregistree);

        // Remove returns whether the flag was there and removes only its first occurrence.
        ApresMiseAJour = arguments.Remove("--apres-mise-a-jour");

        var args = arguments.ToArray();
        // "--capture" must come first, then the PNG path (args[1]), then an optional mode
        // (args[2]).
        Capture = args.Length >= 2 && args[0] == "--capture";

        if (args.Contains("--desinstaller"))
        {
            // Une autre fenêtre est ouverte : autant le dire tout de suite plutôt que de renvoyer
            // « accès refusé » une fois le travail commencé.
            if (PrendreInstance(TimeSpan.Zero)) DesinstallerTout();
            else MessageBox.Show(Textes.T("BelvoBex est ouvert : ferme sa fenêtre, puis recommence la désinstallation."),
                "BelvoBex", MessageBoxButton.OK, MessageBoxImage.Information);
            // The application always closes after uninstalling, whatever the outcome; no window is
            // opened.
            Shutdown();
            return;
        }

        // En capture, rien ne doit s'installer ni se relancer ailleurs, et l'instance unique ne
        // s'applique pas : l'application tourne là où elle est.
        if (!Capture && SeRelancerDeSaPlace(e.Args))
        {
            Shutdown();
            return;
        }

        // Une seule fenêtre à la fois sur ce PC — après une mise à jour, on attend que l'ancienne se ferme.
        if (!Capture && !PrendreInstance(ApresMiseAJour ? InstanceUnique.AttenteRelance : TimeSpan.Zero))
        {
            DejaOuverte();
            Shutdown();
            return;
        }

        var fenetre = new MainWindow();

        if (args.Length >= 2 && args[0] == "--capture")
        {
            // Capture des images de la documentation : la fenêtre s'affiche hors écran, puis — une
            // fois l'affichage fait — son contenu est rendu en PNG dans le fichier demandé, et
            // l'application se ferme.
            fenetre.Left = -20000;
            fenetre.ShowActivated = false;
            fenetre.Show();

            // Argument supplémentaire : le mode de capture à montrer.
            if (args.Length >= 3) fenetre.ModeCapture(args[2]);

            // ApplicationIdle runs after pending layout and rendering, so the content has its
            // final size.
            fenetre.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                fenetre.UpdateLayout();
                var presentation = (FrameworkElement)fenetre.Content!;
                // At 96 DPI one pixel equals one device-independent unit. The sizes are truncated:
                // a width of 1180.6 gives 1180 pixels.
                var image = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    (int)presentation.ActualWidth, (int)presentation.ActualHeight, 96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                image.Render(presentation);

                var encodeur = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encodeur.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
                // File.Create replaces any existing file.
                using (var sortie = File.Create(args[1]))
                    encodeur.Save(sortie);

                Shutdown();
            }));
            return;
        }

        // Accès direct à une page (--page).
        var p = Array.IndexOf(args, "--page");
        // "--page" without a following value is ignored.
        if (p >= 0 && p + 1 < args.Length) fenetre.OuvrirPage(args[p + 1]);

        fenetre.Show();
    }
}
