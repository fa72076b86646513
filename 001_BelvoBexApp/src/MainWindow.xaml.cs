using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using BelvoBex.Licence;

namespace BelvoBex.App;

/// <summary>
/// Fenêtre principale : pages Licence, Installation, Bibliothèque, Nouveautés
/// et Aide, avec la barre de message commune.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ClientPortail portail;

    private string empreinte = "";

    private List<Composant> composants = [];

    private List<VueLicence> licences = [];

    private bool ajoutCleDemande;

    private string? emailConnecte;

    private readonly List<CaptureJointe> captures = [];

    private VenteEnCours? vente;

    private bool pcActive;

    private readonly SessionLocale session = new();

    private bool langueEnPlace;

    private List<SuiviXPlane> suivi = [];

    private readonly HashSet<SuiviXPlane> masques = [];

    private System.Windows.Threading.DispatcherTimer? veille;

    private readonly RelancesPose relances = new();

    private bool fermetureVoulue;

    private bool fermerApresPose;

    private List<string> ouvertsVus = [];

    private readonly MemoireReleves memoire = new();

    private readonly Dictionary<string, string> quandMeme = new(StringComparer.OrdinalIgnoreCase);

    private bool questionOuverte;

    private string? pseudo;

    private bool carteEnCours;

    private string? correctionPour;

    private List<NoteVersion> nouveautes = [];

    private List<AvionPlace> mesAvions = [];

    private List<VuePartageFeux> mesPartages = [];

    private List<VueAvionFeux> avionsPartages = [];

    private List<string> avionsInstalles = [];

    private string? avionOuvert;

    private string? signalementOuvert;

    private bool testeur;

    private List<VuePartageFeux> partagesOuverts = [];

    private List<VuePreset> mesPresets = [];

    private List<VuePreset> presets = [];

    private bool apercuBibliotheque;

    private string? signalementPresetOuvert;

    private bool presetsFermes;

    private string triPresets = "populaires";

    private readonly HashSet<string> bandeauSteamMasqueIci = new(StringComparer.OrdinalIgnoreCase);

    private string? xplaneSansOption;

    private ManifesteVersion? offre;

    public MainWindow(ClientPortail? portail = null, string? compte = null)
    {
        // The language is set before any call, so replies from the portal come in the interface
        // language.
        this.portail = portail ?? new ClientPortail(Configuration.AdressePortail);
        this.portail.ChoisirLangue(Textes.Code(Textes.Langue));
        this.portail.SessionRenouvelee += GarderSessionRenouvelee;
        Closed += ArreterReception;
        InitializeComponent();
        SourceInitialized += (_, _) => BarreDeTitre.Appliquer(this);
        foreach (ComboBoxItem element in ChoixLangue.Items)
        {
            if ((string?)element.Tag == App.ChoixLangue)
            {
                ChoixLangue.SelectedItem = element;
            }
        }
        // This is set only after the stored language has been preselected, so it is false during
        // that selection made in code.
        langueEnPlace = true;
        if (compte != null)
        {
            // Connecting waits until the window is loaded, so messages have a visible bar.
            Loaded += async (_, _) => await ConnecterCompte(compte);
        }
        Version.Text = Textes.T("version {0}", Configuration.Version);
        Portail.Text = Configuration.AdressePortail.Host;
        (empreinte, composants) = Empreinte.DeCePc();
        // If reading the icon shortcuts fails, dejaVus stays null and the search runs without
        // them.
        HashSet<string>? dejaVus = null;
        try
        {
            dejaVus = Raccourcis.XPlanesDesIcones();
        }
        catch (Exception)
        {
        }
        foreach (string trouvee in Installation.TrouverXPlane(null, dejaVus, Steam.XPlanes(Steam.Dossier())))
        {
            XPlanes.Items.Add(trouvee);
        }
        if (XPlanes.Items.Count > 0)
        {
            XPlanes.SelectedIndex = 0;
        }
        else
        {
            EtatInstallation.Text = Textes.T("X-Plane 12 n'a pas été trouvé : choisis son dossier avec « Parcourir… ».");
        }
        ActualiserPc();
        ActualiserInstallation();
        MisesAJour.NettoyerAncien(Environment.ProcessPath, 10);
        Closed += ArreterVeille;
        Closing += DemanderAvantDeFermer;
        // The timer is paused while the window is minimized and resumes on any other state; a
        // window minimized to close once an install is done (fermerApresPose) keeps it running.
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized && !fermerApresPose)
            {
                veille?.Stop();
            }
            else
            {
                veille?.Start();
            }
        };
        // Session fermée (arrêt ou redémarrage) : on rend la main.
        Application.Current.SessionEnding += (_, _) => RendreVerrouInstance();
        // Both session end and window close release the lock, so it can be called twice.
        Closed += (_, _) => RendreVerrouInstance();
        Loaded += async (_, _) => await AssurerCarte();
        // Ce qui démarre seul, une fois la fenêtre chargée ; une fenêtre rouverte reprend son compte
        // par ConnecterCompte plutôt que par la session gardée.
        Loaded += async (_, _) =>
        {
            if (compte == null)
            {
                await ReprendreSession();
            }
            await SuivrePlugin(App.ApresMiseAJour);
            // Le passage d'après mise à jour ne se fait qu'une fois par lancement.
            App.ApresMiseAJour = false;
            await ChargerVente();
            await ChercherVersion();
        };
    }

    /// <summary>
    /// Le compte déjà connecté dans la fenêtre d'avant (changement de langue) : il est montré
    /// comme le fait ReprendreSession.
    /// </summary>
    private Task ConnecterCompte(string compte) => Agir(() => MontrerConnecte(compte));

    /// <summary>
    /// Le portail a renouvelé la session : le nouveau jeton est gardé pour la prochaine ouverture.
    /// </summary>
    private void GarderSessionRenouvelee()
    {
        if (emailConnecte != null)
        {
            GarderSession(emailConnecte);
        }
    }

    /// <summary>
    /// Le ClientPortail survit à cette fenêtre (il passe à la suivante) : elle cesse d'en recevoir
    /// les événements.
    /// </summary>
    private void ArreterReception(object? sender, EventArgs e) => portail.SessionRenouvelee -= GarderSessionRenouvelee;

    /// <summary>
    /// Une fenêtre fermée ne pose plus rien : la veille s'arrête.
    /// </summary>
    private void ArreterVeille(object? sender, EventArgs e) => Veiller(false);

    /// <summary>
    /// Rend le verrou d'instance, sauf si une autre fenêtre de l'application a pris la suite
    /// (changement de langue).
    /// </summary>
    private void RendreVerrouInstance()
    {
        if (Application.Current?.MainWindow is MainWindow autre && autre != this)
        {
            return;
        }
        App.LibererInstance();
    }

    /// <summary>
    /// Met en place la carte de Lueur des villes chez tous les X-Plane de
    /// l'équipe qui ne l'ont pas : une source déjà présente est copiée, sinon
    /// la carte est téléchargée avec la clé de licence.
    /// </summary>
    private async Task AssurerCarte()
    {
        // carteEnCours blocks a second run while one is still downloading or copying. A null
        // manifest means the plugin is not installed in the selected X-Plane, so there is nowhere
        // to put the map.
        if (carteEnCours || App.Capture || XPlane == null || Installation.LireManifeste(XPlane) == null)
        {
            return;
        }
        CarteLueurVilles.Descripteur? descripteur = Configuration.CarteAttendue();
        if (descripteur == null)
        {
            return;
        }
        EtatCarte.Visibility = Visibility.Visible;
        List<string> equipe = PlusieursXPlane.Equipes(TousLesXPlane!);
        List<string> manquantes = equipe.Where(x => !CarteLueurVilles.EnPlace(
            Installation.DossierPlugin(x), descripteur)).ToList();
        if (manquantes.Count == 0)
        {
            EtatCarte.Text = Textes.T("Carte de Lueur des villes : en place.");
            return;
        }
        // Une source déjà présente sur cet ordinateur permet de satisfaire
        // toute l'équipe sans téléchargement.
        string? depuis = equipe.FirstOrDefault(x => CarteLueurVilles.EnPlace(
            Installation.DossierPlugin(x), descripteur));
        // The licence key is read only when no install already holds the map. It comes from the
        // selected X-Plane's plugin folder, and both are null when nothing is selected.
        string? cle = depuis == null ? Stockage?.LireCle() : null;
        if (depuis == null && cle == null)
        {
            // Pas encore de licence sur ce PC : la carte viendra à la première
            // activation.
            EtatCarte.Text = Textes.T("Carte de Lueur des villes : téléchargée dès que ce PC est activé.");
            return;
        }
        carteEnCours = true;
        try
        {
            if (depuis == null)
            {
                // Progress<T> posts its callbacks to the context it was created on, so this runs
                // on the UI thread and can set EtatCarte.
                Progress<double> progression = new(fraction => EtatCarte.Text =
                    Textes.T("Carte de Lueur des villes : téléchargement {0}…", $"{(int)Math.Round(fraction * 100)} %"));
                byte[] contenu = await CarteLueurVilles.Telecharger(
                    Versions, descripteur, cle!, empreinte, progression);
                // The downloaded map is written only into the first missing install. That install
                // then becomes the copy source for the others, and the filter below skips it
                // because it is now in place.
                depuis = manquantes[0];
                string premiere = Installation.DossierPlugin(depuis);
                await Task.Run(() => CarteLueurVilles.Installer(premiere, contenu, descripteur));
            }
            string source = Installation.DossierPlugin(depuis);
            // Chez les autres membres : pas de second téléchargement, une simple copie.
            foreach (string x in manquantes.Where(x => !CarteLueurVilles.EnPlace(
                Installation.DossierPlugin(x), descripteur)))
            {
                await Task.Run(() => CarteLueurVilles.Copier(
                    source, Installation.DossierPlugin(x), descripteur));
            }
            // If X-Plane is already running, it only picks up the map at its next launch.
            EtatCarte.Text = PlusieursXPlane.Tourne(XPlane, null)
                ? Textes.T("Carte de Lueur des villes : en place (au prochain lancement d'X-Plane).")
                : Textes.T("Carte de Lueur des villes : en place.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or
            InvalidOperationException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            EtatCarte.Text = Textes.T(
                "Carte de Lueur des villes : pas encore téléchargée ({0}) ; nouvel essai à la prochaine ouverture.",
                Erreurs.Court(ex));
        }
        finally
        {
            carteEnCours = false;
        }
    }

    /// <summary>
    /// L'X-Plane sélectionné dans la liste. <c>null</c> tant qu'il n'y en a pas.
    /// </summary>
    private string? XPlane => XPlanes.SelectedItem as string;

    /// <summary>
    /// A new StockageLicence is built on each access. It is null while no X-Plane is selected.
    /// </summary>
    private StockageLicence? Stockage => XPlane != null
        ? new StockageLicence(Installation.DossierPlugin(XPlane))
        : null;

    /// <summary>
    /// Le nom du SE et son numéro de compilation (par ex. Windows 11 (build 22631)).
    /// </summary>
    private static string Systeme()
    {
        var version = Environment.OSVersion.Version;
        // Windows 11 still reports major version 10, so it is told apart by build 22000 or higher.
        // For example, 10.0.22631 gives "Windows 11 (build 22631)".
        var nom = version.Major == 10 && version.Build >= 22000
            ? "Windows 11"
            : RuntimeInformation.OSDescription;
        return $"{nom} (build {version.Build})";
    }

    private void Afficher(string texte, bool erreur = false)
    {
        Message.Text = texte;
        BarreMessage.Background = new SolidColorBrush(erreur
            ? Color.FromRgb(74, 30, 34)
            : Color.FromRgb(11, 42, 61));
        BarreMessage.BorderBrush = (Brush)FindResource(erreur ? "Rouge" : "Accent");
        BarreMessage.Visibility = Visibility.Visible;
        // Every new message hides the fix button and forgets its target. ProposerCorrection must
        // therefore be called after Afficher, never before.
        BoutonCorriger.Visibility = Visibility.Collapsed;
        correctionPour = null;
    }

    private void FermerMessage(object sender, RoutedEventArgs e)
    {
        BarreMessage.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Propose, s'il y a lieu, le bouton qui retire l'exécution en administrateur
    /// pour le dossier choisi.
    /// </summary>
    private void ProposerCorrection(string xplane)
    {
        if (!LancementXPlane.Corrigeable(Administrateur.ReglageExe(Path.Combine(xplane, "X-Plane.exe"))))
        {
            return;
        }
        correctionPour = xplane;
        BoutonCorriger.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Retire l'exécution en administrateur pour le dossier de X-Plane dont le
    /// message est affiché, puis affiche le résultat.
    /// </summary>
    private void CorrigerAdministrateur(object sender, RoutedEventArgs e)
    {
        // This is null once another message has replaced the one that offered the fix.
        string? xplane = correctionPour;
        if (xplane == null)
        {
            return;
        }
        string exe = Path.Combine(xplane, "X-Plane.exe");
        try
        {
            Administrateur.RetirerMarqueUtilisateur(exe);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            Afficher(Textes.T("Le réglage n'a pas pu être retiré : {0}", Erreurs.Court(ex))
                + " " + LancementXPlane.ConsigneXPlaneEnAdministrateur(xplane), erreur: true);
            return;
        }
        (string texte, bool erreur) = LancementXPlane.ApresCorrection(xplane,
            Administrateur.ReglageExe(exe));
        Afficher(texte, erreur);
    }

    private void MontrerLicences(object sender, RoutedEventArgs e)
    {
        // La fenêtre reprend le fond de la fenêtre principale.
        using Stream? stream = typeof(MainWindow).Assembly
            .GetManifestResourceStream("licences_tiers.txt");
        // If the resource is missing, the window opens with empty text.
        string texte = stream == null ? "" : new StreamReader(stream).ReadToEnd();
        Window fenetre = new()
        {
            Title = Textes.T("Licences des logiciels tiers"),
            Width = 860,
            Height = 640,
            Owner = this,
            Background = Background,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new TextBox
            {
                Text = texte,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(16, 12, 16, 12),
                BorderThickness = new Thickness(0),
                Background = Background,
                Foreground = Foreground,
            },
        };
        fenetre.Show();
    }

    /// <summary>
    /// Une action utilisateur en cours : les boutons sont coupés le temps de
    /// l'appel au portail, pour éviter les doubles envois.
    /// </summary>
    private async Task Agir(Func<Task> action)
    {
        // The whole window is disabled, not just the button. The finally block re-enables it even
        // when the action throws.
        IsEnabled = false;
        try
        {
            await action();
        }
        catch (RefusPortail refus)
        {
            Afficher(refus.Message, erreur: true);
        }
        catch (HttpRequestException)
        {
            Afficher(Textes.T("Le serveur des comptes est injoignable : vérifie la connexion à Internet."),
                true);
        }
        catch (TaskCanceledException)
        {
            Afficher(Textes.T("Le serveur des comptes ne répond pas : réessaie dans un moment."),
                true);
        }
        catch (JsonException)
        {
            Afficher(Textes.T("Des données illisibles (réponse du serveur ou fichier) ont arrêté l'opération : réessaie dans un moment."), true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or InvalidDataException)
        {
            Afficher(Erreurs.Message(ex), erreur: true);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    /// <summary>
    /// Affiche un message d'erreur dans la barre d'avertissement.
    /// </summary>
    internal void SignalerErreur(string texte) => Afficher(texte, erreur: true);

    private void Naviguer(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while InitializeComponent is still building the tree, before the
        // pages exist.
        if (PageLicence == null)
        {
            return;
        }
        PageLicence.Visibility = NavLicence.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageInstallation.Visibility = NavInstallation.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageAide.Visibility = NavAide.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageBibliotheque.Visibility = NavBibliotheque.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageNouveautes.Visibility = NavNouveautes.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (NavAide.IsChecked == true)
        {
            ActualiserJournal();
        }
        if (NavBibliotheque.IsChecked == true && !App.Capture)
        {
            // The library is reloaded every time its page is shown. Errors are reported by Agir,
            // and the returned task is not awaited.
            _ = Agir(ChargerBibliotheque);
        }
        if (NavNouveautes.IsChecked == true && !App.Capture)
        {
            _ = Agir(ChargerNouveautes);
        }
    }

    private void OuvrirManuel(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Liens.Manuel(Textes.Langue))
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Afficher(Textes.T("Impossible d'ouvrir le navigateur : le manuel est à l'adresse {0}",
                Liens.Manuel(Textes.Langue)), erreur: true);
        }
    }

    private void OuvrirFaq(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Liens.Faq(Textes.Langue)) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Afficher(Textes.T("Impossible d'ouvrir le navigateur : les questions fréquentes sont à l'adresse {0}",
                Liens.Faq(Textes.Langue)), erreur: true);
        }
    }

    /// <summary>
    /// Récupère l'offre d'achat en cours depuis le portail et met la carte
    /// d'achat à jour.
    /// </summary>
    private async Task ChargerVente()
    {
        VenteEnCours en_cours = await portail.Vente();
        vente = en_cours;
        ActualiserAchat();
    }

    /// <summary>
    /// La carte « Acheter… » de la page Licence n'est montrée que s'il y a une
    /// offre à proposer, avec le prix indiqué par le portail.
    /// </summary>
    private void ActualiserAchat()
    {
        if (VenteEnCours.AProposer(vente, pcActive, licences.Count))
        {
            // The ! relies on AProposer returning true only when an offer exists.
            BoutonAcheter.Content = Textes.T("Acheter — {0}", vente!.Prix());
            CarteAcheter.Visibility = Visibility.Visible;
        }
        else
        {
            CarteAcheter.Visibility = Visibility.Collapsed;
        }
    }

    private void Acheter(object sender, RoutedEventArgs e)
    {
        // "acheter" is resolved relative to the portal address. If that address does not end with
        // "/", its last path segment is replaced.
        string url = new Uri(Configuration.AdressePortail, "acheter").ToString();
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Afficher(Textes.T("Impossible d'ouvrir le navigateur : la page d'achat est à l'adresse {0}", url),
                erreur: true);
        }
    }

    /// <summary>
    /// Dresse le bilan du X-Plane sélectionné (plugin, carte) et signale un
    /// lancement en administrateur à corriger.
    /// </summary>
    private async void Verifier(object sender, RoutedEventArgs e)
    {
        string? xplane = XPlane;
        if (xplane == null)
        {
            Afficher(Textes.T("Choisis le dossier de X-Plane (page Installation)."), erreur: true);
            return;
        }
        // Only this button is disabled while the check runs. A second click cannot start a second
        // check.
        BoutonVerifier.IsEnabled = false;
        try
        {
            bool embarque;
            // The embedded plugin package is only probed for presence and disposed at once.
            // Without it, no version is passed to the check.
            using (Stream? paquet = Configuration.PaquetPlugin())
            {
                embarque = paquet != null;
            }
            // Sans carte attendue ou sans plugin installé, l'état de la carte
            // n'est pas relevé.
            CarteLueurVilles.Descripteur? descripteur = Configuration.CarteAttendue();
            // A null value means the map state was not checked: either no map is expected, or the
            // plugin is not installed.
            bool? carte = descripteur == null || Installation.LireManifeste(xplane) == null
                ? null
                : CarteLueurVilles.EnPlace(Installation.DossierPlugin(xplane), descripteur);
            // Reading the installation runs off the UI thread. The result is shown back on it.
            Bilan bilan = await Task.Run(() => BilanXPlane.Lire(
                xplane, embarque ? Configuration.Version : null, carte));
            AfficherBilan(bilan);
            // A null instruction means there is no run-as-administrator setting to report.
            string? consigne = LancementXPlane.ConsigneMarque(
                xplane, Administrateur.ReglageExe(Path.Combine(xplane, "X-Plane.exe")));
            if (consigne != null)
            {
                // This must come before ProposerCorrection, because Afficher hides the button that
                // ProposerCorrection shows.
                Afficher(consigne, erreur: true);
                ProposerCorrection(xplane);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            Afficher(Erreurs.Message(ex), erreur: true);
        }
        finally
        {
            BoutonVerifier.IsEnabled = true;
        }
    }
}
