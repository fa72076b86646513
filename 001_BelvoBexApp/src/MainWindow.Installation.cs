/*
 * Drives the installation page of the main window: it installs, repairs, reinstalls or reverts the
 * BelvoBex plugin in one or several X-Plane folders, backs up and restores settings, and launches
 * X-Plane. Most button handlers run their work through Agir, call SuiviPlugin, PlusieursXPlane,
 * Installation or SauvegardeReglages, then call ActualiserInstallation to rebuild the page and
 * Afficher to report the outcome. ActualiserInstallation chains into ActualiserSauvegarde and
 * ActualiserXPlanes, so a single refresh updates the install and revert buttons, the backup
 * summary and the multi-X-Plane list. Several handlers take one snapshot of the running X-Plane
 * instances and reuse it in callbacks, so every check within one action sees the same set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using Microsoft.Win32;
using BelvoBex.Licence;

namespace BelvoBex.App;

public partial class MainWindow : Window
{
    private async void Reparer(object sender, RoutedEventArgs e) => await Agir(() =>
    {
        // Without a plugin fingerprint, repair does nothing and shows no message.
        string? paquet = Configuration.EmpreintePlugin;
        if (paquet is null)
        {
            return Task.CompletedTask;
        }
        string version = Configuration.Version;
        // The running instances are captured once here and used both by the Tourne callback and by
        // the LanceurSeul split further down.
        List<string> vus = PlusieursXPlane.XPlanesOuverts();
        ResultatPartout partout = SuiviPlugin.Reparer(
            TousLesXPlane, version, PaquetEmbarque, (string x) => PlusieursXPlane.Tourne(x, vus), paquet);
        foreach (string xplane in partout.MisAJour)
        {
            // Each folder that actually received the plugin gets its Steam banner restored.
            BandeauSteamRetabli(xplane);
        }
        if (partout.MisAJour.Count > 0)
        {
            // The licence is copied to other folders only when at least one folder was updated.
            PartagerLicence();
        }
        // The page is refreshed before any message is shown, so the text appears over the new
        // state.
        ActualiserInstallation();
        List<string> erreurs = new();
        if (partout.Echecs.Count > 0)
        {
            erreurs.Add(SuiviPlugin.MessagesEchec(partout.Echecs));
        }
        // Réparer ne touche pas les X-Plane qui tournent : le plugin y reste utilisé jusqu'à leur fermeture.
        List<string> aFermer = partout.Ouverts.Where((string x) => !PlusieursXPlane.LanceurSeul(x, vus)).ToList();
        // Running folders are split in two. If Ouverts is [A, B] and only B's launcher is running,
        // then aFermer is [A] and lanceurs is [B], and each group gets its own message.
        List<string> lanceurs = partout.Ouverts.Except(aFermer).ToList();
        if (aFermer.Count > 0)
        {
            erreurs.Add(Textes.T("Ferme X-Plane ({0}) avant de réparer : le plugin est utilisé tant qu'il tourne.", string.Join(", ", aFermer)));
        }
        if (lanceurs.Count > 0)
        {
            erreurs.Add(PlusieursXPlane.TexteLanceurOuvert(string.Join(", ", lanceurs)));
        }
        // Any error suppresses the success message. All errors are joined by newlines and shown as
        // one error.
        if (erreurs.Count > 0)
        {
            Afficher(string.Join("\n", erreurs), true);
        }
        else
        {
            // Message may return null, in which case nothing is shown.
            string? message = SuiviPlugin.Message(version, partout.MisAJour, suivi, false);
            if (message is not null)
            {
                Afficher(message, false);
            }
        }
        return Task.CompletedTask;
    });

    /// <summary>
    /// Works like Reparer but passes quandMeme and the fingerprint even when it is null. Only
    /// failures are reported; running X-Plane instances are not listed.
    /// </summary>
    private async void InstallerQuandMeme(object sender, RoutedEventArgs e) => await Agir(() =>
    {
        string version = Configuration.Version;
        List<string> vus = PlusieursXPlane.XPlanesOuverts();
        var resultat = SuiviPlugin.InstallerQuandMeme(
            TousLesXPlane, version, PaquetEmbarque, (string x) => PlusieursXPlane.Tourne(x, vus),
            Configuration.EmpreintePlugin, quandMeme);
        // The result is recorded in relances with a UTC timestamp.
        relances.Noter(resultat, DateTime.UtcNow);
        if (resultat.MisAJour.Count > 0)
        {
            PartagerLicence();
        }
        ActualiserInstallation();
        if (resultat.Echecs.Count > 0)
        {
            Afficher(SuiviPlugin.MessagesEchec(resultat.Echecs), true);
        }
        else
        {
            string? message = SuiviPlugin.Message(version, resultat.MisAJour, suivi, false);
            if (message is not null)
            {
                Afficher(message, false);
            }
        }
        if (resultat.MisAJour.Count > 0)
        {
            // AssurerCarte runs only when at least one folder received the plugin.
            AssurerCarte();
        }
        return Task.CompletedTask;
    });

    private void FermerBandeauPlugin(object sender, RoutedEventArgs e)
    {
        // Every tracked entry whose state is hideable is added to the masques set. UnionWith
        // ignores entries that are already there, so repeated clicks are harmless.
        masques.UnionWith(suivi.Where((SuiviXPlane s) => SuiviPlugin.Masquable(s.Etat)));
        AfficherSuivi();
    }

    private async void Revenir(object sender, RoutedEventArgs e) => await Agir(() =>
    {
        // Returns silently when no folder is chosen or the folder has no previous version to go
        // back to.
        if (XPlane is null || Installation.VersionPrecedente(XPlane) is not { } version)
        {
            return Task.CompletedTask;
        }
        // RefusOuvert yields a refusal text while X-Plane is open, and the revert stops there.
        if (PlusieursXPlane.RefusOuvert(XPlane, Textes.T("Ferme X-Plane avant de revenir à la version précédente.")) is { } refus)
        {
            Afficher(refus, true);
            return Task.CompletedTask;
        }
        if (MessageBox.Show(this, Textes.T("Revenir à BelvoBex {0} ? La version actuelle ne te sera plus proposée d'elle-même.", version),
            "BelvoBex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return Task.CompletedTask;
        }
        // The version actually restored is returned and used in the confirmation text.
        string revenue = Installation.RevenirALaVersionPrecedente(XPlane);
        Afficher(Textes.T("BelvoBex {0} est rétabli.", revenue), false);
        ActualiserInstallation();
        return Task.CompletedTask;
    });

    private void ChoisirXPlane(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dossier = new OpenFolderDialog { Title = Textes.T("Le dossier de X-Plane 12") };
        if (dossier.ShowDialog(this) != true)
        {
            return;
        }
        // A folder is accepted only if Installation.EstXPlane recognises it; the message shown
        // blames a missing X-Plane.exe.
        if (!Installation.EstXPlane(dossier.FolderName))
        {
            Afficher(Textes.T("Ce dossier n'est pas celui de X-Plane 12 (X-Plane.exe introuvable)."), true);
            return;
        }
        // The Contains check prevents duplicate entries, and the folder is selected afterwards
        // whether or not it was already listed.
        if (!XPlanes.Items.Contains(dossier.FolderName))
        {
            XPlanes.Items.Add(dossier.FolderName);
        }
        XPlanes.SelectedItem = dossier.FolderName;
    }

    private void ActualiserInstallation()
    {
        // Shortcuts are resumed only outside capture mode and for non-Steam installs. Any
        // exception is swallowed so the rest of the refresh still runs.
        if (!App.Capture && XPlane is not null && !Steam.EstDeSteam(XPlane))
        {
            try
            {
                Raccourcis.Reprendre(XPlane);
            }
            catch (Exception)
            {
            }
        }
        ActualiserSteam();
        ActualiserSuivi();
        // The embedded package stream is opened only to test whether it exists, and `using`
        // disposes it at the end of the method.
        using var plugin = Configuration.PaquetPlugin();
        // With no folder chosen, the state is the enum default and the manifest is null.
        var (etat, manifeste) = XPlane is null
            ? (default(EtatFiche), null)
            : Installation.LireFiche(XPlane);
        bool abime = etat == EtatFiche.Illisible;

        // With no folder chosen, the existing text is kept. The date format string is itself
        // translated, then applied in local time with the invariant culture.
        EtatInstallation.Text = XPlane is null
            ? EtatInstallation.Text
            : abime
                ? Textes.T("L'installation de BelvoBex dans ce X-Plane est abîmée (sa fiche d'installation est illisible : une pose interrompue ?) : « Réparer » repose le plugin.")
                : manifeste is null
                    ? Textes.T("BelvoBex n'est pas installé dans ce X-Plane.")
                    : Textes.T("BelvoBex {0} est installé (le {1}).",
                        manifeste.Version, manifeste.InstalleLe.ToLocalTime().ToString(Textes.T("dd/MM/yyyy"), CultureInfo.InvariantCulture));
        // The note is appended when tracking marks the current version as set aside for this same
        // folder.
        if (XPlane is not null && manifeste is not null
            && suivi.Any((SuiviXPlane s) => s.XPlane == XPlane && s.Etat == EtatSuivi.Ecartee))
        {
            EtatInstallation.Text += Textes.T(" La {0} a été écartée pour ce X-Plane : elle ne s'installe pas d'elle-même (« Mettre à jour » pour l'installer).", Configuration.Version);
        }
        EtatPaquet.Text = plugin is null
            ? Textes.T("Version de développement : pas de plugin embarqué (le plugin s'installe à part).")
            : Textes.T("Cette application installe BelvoBex {0}.", Configuration.Version);
        // Une seule action qui couvre tous les cas, par ordre : abîmée => Réparer ;
        // pas posée => Installer ; même version => Réinstaller ; retour en arrière => Installer la {version} ;
        // sinon => Mettre à jour.
        BoutonInstaller.Content = abime ? Textes.T("Réparer")
            : manifeste is null ? Textes.T("Installer")
            : manifeste.Version == Configuration.Version ? Textes.T("Réinstaller")
            : PlusieursXPlane.RetourEnArriere(manifeste.Version, Configuration.Version) ? Textes.T("Installer la {0}", Configuration.Version)
            : Textes.T("Mettre à jour");
        // Installing needs both a chosen folder and an embedded plugin package.
        BoutonInstaller.IsEnabled = XPlane is not null && plugin is not null;
        // Uninstall is enabled whenever the install record is not Absente, which includes an
        // unreadable record.
        BoutonDesinstaller.IsEnabled = etat != EtatFiche.Absente;
        BoutonLancer.IsEnabled = XPlane is not null;

        // Une autre version, que BelvoBex a laissée de côté en arrivant ici.
        string? precedente = XPlane is null ? null : Installation.VersionPrecedente(XPlane);
        // An older version equal to the installed one is not offered. When both are null the
        // comparison holds, and precedente stays null.
        if (precedente == manifeste?.Version)
        {
            precedente = null;
        }
        // A damaged install offers only Réparer, never a revert.
        if (abime)
        {
            precedente = null;
        }
        BoutonRevenir.Visibility = precedente is null ? Visibility.Collapsed : Visibility.Visible;
        if (precedente is not null)
        {
            BoutonRevenir.Content = Textes.T("Revenir à la {0}", precedente);
        }
        ActualiserSauvegarde();
        ActualiserXPlanes();
    }

    private void ActualiserSauvegarde()
    {
        // Restore is enabled as soon as a folder is chosen, even when there is nothing to back up.
        BoutonRestaurer.IsEnabled = XPlane is not null;
        if (XPlane is null)
        {
            BoutonSauvegarder.IsEnabled = false;
            EtatSauvegarde.Text = Textes.T("Choisis d'abord le dossier de X-Plane.");
            return;
        }
        // EtatActuel returns a settings flag and an aircraft count. For example, reglages false
        // and avions 3 selects the text about light placements for 3 aircraft.
        var (reglages, avions) = SauvegardeReglages.EtatActuel(Installation.DossierPlugin(XPlane));
        BoutonSauvegarder.IsEnabled = reglages || avions > 0;
        EtatSauvegarde.Text = !reglages && avions == 0
            ? Textes.T("Rien à sauvegarder pour l'instant dans ce X-Plane.")
            : avions == 0
                ? Textes.T("Dans ce X-Plane : tes réglages.")
                : reglages
                    ? Textes.T("Dans ce X-Plane : tes réglages et des placements de feux pour {0} avion(s).", avions)
                    : Textes.T("Dans ce X-Plane : des placements de feux pour {0} avion(s).", avions);
    }

    private async void SauvegarderReglages(object sender, RoutedEventArgs e) => await Agir(() =>
    {
        if (XPlane is null)
        {
            return Task.CompletedTask;
        }
        // The default file name uses local time, while the backup itself is stamped in UTC with
        // the machine name.
        SaveFileDialog enregistrer = new SaveFileDialog
        {
            Title = Textes.T("Sauvegarder mes réglages"),
            FileName = SauvegardeReglages.NomParDefaut(DateTime.Now),
            DefaultExt = ".zip",
            Filter = Textes.T("Sauvegarde de BelvoBex (*.zip)") + "|*.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (enregistrer.ShowDialog(this) != true)
        {
            return Task.CompletedTask;
        }
        FicheSauvegarde fiche = SauvegardeReglages.SauvegarderDans(
            XPlane, enregistrer.FileName, DateTime.UtcNow, Environment.MachineName);
        // The count reported is the number of files listed in the returned record.
        Afficher(Textes.T("Sauvegardé dans {0} ({1} fichier(s)).", enregistrer.FileName, fiche.Fichiers.Count), false);
        return Task.CompletedTask;
    });

    private async void RestaurerReglages(object sender, RoutedEventArgs e) => await Agir(() =>
    {
        if (XPlane is null)
        {
            return Task.CompletedTask;
        }
        // Restaurer réécrit les réglages que X-Plane garde en mémoire : en cours de lecture, il les remet
        // à leur place en quittant et défait ce qu'on vient de remettre en cliquant.
        if (PlusieursXPlane.RefusOuvert(XPlane, Textes.T("Ferme X-Plane avant de restaurer : il réécrit tes réglages en quittant.")) is { } refus)
        {
            Afficher(refus, true);
            return Task.CompletedTask;
        }
        OpenFileDialog ouvrir = new OpenFileDialog
        {
            Title = Textes.T("Restaurer mes réglages"),
            Filter = Textes.T("Sauvegarde de BelvoBex (*.zip)") + "|*.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (ouvrir.ShowDialog(this) != true)
        {
            return Task.CompletedTask;
        }
        // The archive is read first so its summary appears in the confirmation dialog before
        // anything is written.
        ContenuSauvegarde contenu = SauvegardeReglages.LireFichier(ouvrir.FileName);
        if (MessageBox.Show(this, SauvegardeReglages.Resume(contenu)
                + "\n\n" + Textes.T("La restaurer dans ce X-Plane ? Ce qu'elle remplace est d'abord copié à côté."),
            "BelvoBex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return Task.CompletedTask;
        }
        ResultatRestauration resultat = SauvegardeReglages.RestaurerDepuis(ouvrir.FileName, XPlane, DateTime.UtcNow);
        // When CopieAvant is null, the message leaves out where the replaced files were kept.
        Afficher(resultat.CopieAvant is null
            ? Textes.T("Restauré : {0}.", string.Join(", ", resultat.Fichiers))
            : Textes.T("Restauré : {0}. Ce qui était là est gardé dans {1}.", string.Join(", ", resultat.Fichiers), resultat.CopieAvant), false);
        // Only the backup summary is refreshed, since a restore does not change the plugin
        // install.
        ActualiserSauvegarde();
        return Task.CompletedTask;
    });

    /// <summary>
    /// The folder combo box items are re-read on each access, so folders added by ChoisirXPlane are
    /// included right away.
    /// </summary>
    private IEnumerable<string> TousLesXPlane
        => XPlanes.Items.Cast<string>();

    /// <summary>
    /// Only EtatLicence.Valide counts as valid; every other state counts as not valid.
    /// </summary>
    private bool LicenceValide(string fichier, string cle) => VerifierFichier(fichier, cle).Etat == EtatLicence.Valide;

    /// <summary>
    /// Une fois qu'un X-Plane a une licence valide, les autres la reçoivent. Sans licence
    /// valide nulle part, on ne copie rien.
    /// </summary>
    private List<string> PartagerLicence()
    {
        // In capture mode nothing is copied and an empty list is returned.
        if (App.Capture)
        {
            return new List<string>();
        }
        try
        {
            // On IO, access or cryptographic errors, an empty list is returned, exactly as when
            // nothing was copied.
            return PlusieursXPlane.PartagerLicence(TousLesXPlane, LicenceValide, null, ContenuDe);
        }
        catch (Exception erreur) when (erreur is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // Un X-Plane peut être en cours d'écriture (ou illisible) : ce n'est pas une raison de bloquer
            // les autres, ni l'installation qui en est à son terme.
            return new List<string>();
        }
    }

    private void OublierRefus(string licence)
    {
        try
        {
            // The same three error kinds are ignored silently, so a failure leaves the refusals as
            // they were.
            PlusieursXPlane.OublierRefus(TousLesXPlane, licence, ContenuDe, null);
        }
        catch (Exception erreur) when (erreur is IOException or UnauthorizedAccessException or CryptographicException)
        {
        }
    }

    /// <summary>
    /// Les X-Plane installés sur ce poste, chacun avec sa version de BelvoBex
    /// et l'état de sa licence.
    /// </summary>
    private void ActualiserXPlanes()
    {
        // The list is cleared first and rebuilt from scratch on each refresh.
        ListeXPlanes.Children.Clear();
        // The card is shown only when two or more folders are known, and the rest of the method is
        // skipped otherwise.
        CarteXPlanes.Visibility = XPlanes.Items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        if (XPlanes.Items.Count < 2)
        {
            return;
        }
        // A single snapshot of the running instances feeds the "open" tag for every row.
        List<string> vus = PlusieursXPlane.XPlanesOuverts();
        foreach (string xplane in TousLesXPlane)
        {
            var (etat, manifeste) = Installation.LireFiche(xplane);
            // The licence is checked only where BelvoBex is installed; the other folders are
            // passed along so the check can see them too.
            EtatLicence? licence = manifeste is null
                ? null
                : PlusieursXPlane.VerifierIci(xplane, TousLesXPlane, VerifierFichier).Etat;
            // An unreadable record takes priority over the version and licence text. A row with no
            // manifest never shows licence state, because licence is null there.
            string ligne = etat == EtatFiche.Illisible
                ? Textes.T("BelvoBex : installation abîmée (« Réparer »)")
                : manifeste is null
                    ? Textes.T("BelvoBex pas installé")
                    : Textes.T("BelvoBex {0}", manifeste.Version)
                        + (licence == EtatLicence.Valide ? Textes.T(" — activé")
                        : licence == EtatLicence.Refusee ? Textes.T(" — licence refusée par le serveur")
                        : Textes.T(" — pas activé"));
            if (PlusieursXPlane.Tourne(xplane, vus))
            {
                ligne += Textes.T(" — ouvert");
            }
            StackPanel carte = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            carte.Children.Add(new TextBlock
            {
                Text = xplane == XPlane ? Textes.T("{0} (choisi)", xplane) : xplane,
                FontWeight = FontWeights.SemiBold,
            });
            carte.Children.Add(Doux(ligne, 2));
            ListeXPlanes.Children.Add(carte);
        }
        // This stream is opened only to test for an embedded package, and it is disposed in the
        // finally block.
        Stream? paquet = Configuration.PaquetPlugin();
        try
        {
            // The button appears only when there is a package and some folder other than the
            // selected one needs the current version.
            BoutonPartout.Visibility = paquet is not null && PlusieursXPlane.AMettreAJour(TousLesXPlane, Configuration.Version).Any((string x) => x != XPlane)
                ? Visibility.Visible : Visibility.Collapsed;
            BoutonPartout.Content = Textes.T("Mettre à jour partout ({0})", Configuration.Version);
        }
        finally
        {
            paquet?.Dispose();
        }
    }

    /// <summary>
    /// Met à jour tous les X-Plane connus avec le plugin de cette version.
    /// </summary>
    private async void MettreAJourPartout(object sender, RoutedEventArgs e) => await Agir(() =>
    {
        // The package factory throws when no plugin is embedded, and this Tourne overload takes no
        // snapshot.
        ResultatPartout partout = PlusieursXPlane.MettreAJourPartout(
            TousLesXPlane, Configuration.Version,
            () => Configuration.PaquetPlugin() ?? throw new InvalidOperationException(Textes.T("Aucun plugin dans cette version.")),
            (string x) => PlusieursXPlane.Tourne(x));
        // Successes and failures are recorded with a UTC timestamp.
        relances.Noter(partout.MisAJour, partout.Echecs, DateTime.UtcNow);
        // Unlike Reparer, the licence is shared even when no folder was updated.
        PartagerLicence();
        ActualiserInstallation();
        // A fresh snapshot is taken after the update to split running folders into those to close
        // and those where only the launcher runs.
        List<string> vus = PlusieursXPlane.XPlanesOuverts();
        List<string> aFermer = partout.Ouverts.Where((string x) => !PlusieursXPlane.LanceurSeul(x, vus)).ToList();
        List<string> lanceurs = partout.Ouverts.Except(aFermer).ToList();
        // Example: with 3 folders and A still open, MisAJour holds 2 and the message asks to close
        // A and try again.
        string message = aFermer.Count == 0
            ? Textes.T("BelvoBex {0} est installé dans {1} X-Plane.", Configuration.Version, partout.MisAJour.Count)
            : Textes.T("BelvoBex {0} est installé dans {1} X-Plane ; ferme {2}, puis recommence.",
                Configuration.Version, partout.MisAJour.Count, string.Join(", ", aFermer));
        if (lanceurs.Count > 0)
        {
            message += "\n" + PlusieursXPlane.TexteLanceurOuvert(string.Join(", ", lanceurs));
        }
        if (partout.Echecs.Count > 0)
        {
            message += "\n" + SuiviPlugin.MessagesEchec(partout.Echecs);
        }
        // The message is shown as an error if any folder was running or failed.
        Afficher(message, partout.Ouverts.Count > 0 || partout.Echecs.Count > 0);
        AssurerCarte();
        return Task.CompletedTask;
    });

    private async void LancerXPlane(object sender, RoutedEventArgs e)
    {
        // XPlane is copied to a local variable so the value cannot change across the awaits below.
        string? xplane = XPlane;
        if (xplane is null)
        {
            Afficher(Textes.T("Choisis le dossier de X-Plane (page Installation)."), true);
            return;
        }
        if (Installation.XPlaneTourne())
        {
            // If only launchers are running anywhere, the user is told X-Plane is already
            // starting; otherwise, that it is already running.
            Afficher(PlusieursXPlane.LanceurSeulPartout(PlusieursXPlane.XPlanesOuverts()) ? PlusieursXPlane.TexteDejaEnRoute() : Textes.T("X-Plane tourne déjà."), true);
            return;
        }
        Lancement lancement = LancementXPlane.Preparer(xplane);
        // A blocked launch shows its reason and offers a correction without starting anything.
        if (lancement.Facon == FaconLancement.Bloque)
        {
            Afficher(LancementXPlane.Message(lancement), true);
            ProposerCorrection(xplane);
            return;
        }
        // The start time is taken before Process.Start so RefusDuLanceur can judge what happened
        // after the launch.
        DateTime debut = DateTime.Now;
        Process? processus;
        try
        {
            processus = Process.Start(lancement.Commande);
        }
        catch (Exception erreur) when (erreur is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            Afficher(Textes.T("X-Plane n'a pas pu démarrer : {0}", Erreurs.Court(erreur)), true);
            return;
        }
        // A launch that carries a warning is still started, but its message is shown as an error.
        Afficher(LancementXPlane.Message(lancement), lancement.Avertissement is not null);
        if (lancement.Facon == FaconLancement.Administrateur)
        {
            ProposerCorrection(xplane);
        }
        // Process.Start can return null; the `using` block accepts that, and the launcher check is
        // skipped in that case.
        using (processus)
        {
            // Only a launcher-mode start is awaited for a refusal, which then triggers the
            // correction offer.
            if (processus is not null && lancement.Facon == FaconLancement.Lanceur
                && await LancementXPlane.RefusDuLanceur(processus, xplane, debut) is { } refus)
            {
                Afficher(refus, true);
                ProposerCorrection(xplane);
            }
        }
    }

    private async Task ChargerNouveautes()
    {
        EtatNouveautes.Text = Textes.T("Lecture de l'historique des versions…");
        try
        {
            // The history is read for the chosen channel. Network failures and cancellations,
            // which include HttpClient timeouts, clear the list and show a connection message
            // instead.
            nouveautes = await Nouveautes.Lire(Versions, EssaiChoisi());
        }
        catch (Exception erreur) when (erreur is HttpRequestException or TaskCanceledException)
        {
            ListeNouveautes.Children.Clear();
            EtatNouveautes.Text = Textes.T("L'historique des versions n'a pas pu être lu : vérifie la connexion à Internet.");
            return;
        }
        AfficherNouveautes();
    }
}
