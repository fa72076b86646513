/*
 * Drives the licence and plugin-tracking parts of the main window. It builds one card per licence,
 * with buttons that call the portal client to activate, reactivate, deactivate or ask for a reset,
 * then stores, verifies and shares the licence file. It checks for an application update,
 * downloads it, replaces the running executable and restarts. A DispatcherTimer held in veille
 * calls Veille on each tick, which asks relances which folders to retry and installs the embedded
 * plugin package through SuiviPlugin.Suivre. The fields suivi, ouvertsVus, fermerApresPose,
 * questionOuverte and fermetureVoulue are shared so that a close can be deferred while an install
 * waits and carried out once it is done.
 */
namespace BelvoBex.App;

using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BelvoBex.Licence;

/*
 * Le pilotage de l'écran : état de l'activation et de l'installation, action de l'utilisateur.
 * Pas de logique métier : chaque décision vient des bibliothèques.
 */
public partial class MainWindow : Window
{
    // Une licence, ses activations et les actions possibles depuis ce PC.
    private UIElement Carte(VueLicence l, List<ContenuLicence> licencesIci, IReadOnlySet<string> refusees)
    {
        // cePc is computed once and drives both the status sentence and the choice of buttons, so
        // the two always agree.
        var cePc = VerificationLicence.EstCePc(l, licencesIci, this.empreinte);
        var contenu = new StackPanel();

        contenu.Children.Add(new TextBlock
        {
            Text = Textes.T("Clé …{0}", l.CleMasquee),
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
        });

        // SUSPENDED and BANNED get the same suffix on the counter line; any other status shows the
        // counter alone.
        var suspendue = l.Statut is "SUSPENDED" or "BANNED";
        contenu.Children.Add(new TextBlock
        {
            Style = (Style)this.FindResource("Doux"),
            Text = Textes.T("Activations de nouveaux PC : {0} sur {1}", l.ActivationsUtilisees, l.ActivationsMax)
                + (suspendue ? Textes.T(" — licence suspendue") : ""),
        });

        // Three cases: no active machine, this PC, or another PC, which shows its name and its
        // activation date converted to local time and formatted with a translated pattern under
        // the invariant culture.
        contenu.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 6, 0, 12),
            Text = l.MachineActive is null
                ? Textes.T("Aucun PC n'est activé.")
                : cePc
                    ? Textes.T("Active sur ce PC ({0}).", l.MachineActive.Nom)
                    : Textes.T(
                        "Active sur « {0} » depuis le {1}.",
                        l.MachineActive.Nom,
                        l.MachineActive.ActiveeLe.ToLocalTime().ToString(Textes.T("dd/MM/yyyy"), CultureInfo.InvariantCulture)),
        });

        var boutons = new WrapPanel();
        // With no active machine only Activer is offered. For this PC there is an optional
        // reactivation plus deactivation by its own fingerprint. For another PC there is an
        // optional reactivation when the names match plus deactivation by that machine's Id.
        if (l.MachineActive is null)
        {
            boutons.Children.Add(this.Bouton(Textes.T("Activer ce PC"), null, () => this.Activer(l)));
        }
        else if (cePc)
        {
            if (PlusieursXPlane.AReactiver(l, cePc, refusees))
            {
                boutons.Children.Add(this.Bouton(Textes.T("Réactiver ce PC"), null, () => this.Activer(l)));
            }

            // Passing this.empreinte with cePc true makes Desactiver also clear the local storage
            // and the copies in the other folders.
            boutons.Children.Add(this.Bouton(Textes.T("Désactiver ce PC"), "Secondaire", () => this.Desactiver(l, this.empreinte, true)));
        }
        else
        {
            // Le PC actif porte le nom de celui-ci : il a pu perdre son fichier de licence.
            if (PlusieursXPlane.AReactiverSansFichier(l, cePc, Environment.MachineName))
            {
                contenu.Children.Add(new TextBlock
                {
                    Style = (Style)this.FindResource("Doux"),
                    Margin = new Thickness(0, -6, 0, 12),
                    TextWrapping = TextWrapping.Wrap,
                    Text = Textes.T("C'est le nom de ce PC : s'il a perdu son fichier de licence, « Réactiver ce PC » le redemande, sans consommer d'activation."),
                });
                boutons.Children.Add(this.Bouton(Textes.T("Réactiver ce PC"), null, () => this.Activer(l)));
            }

            // MachineActive is non-null in this branch; its Id and false are passed so only the
            // portal is called and no local file is touched.
            boutons.Children.Add(this.Bouton(
                Textes.T("Désactiver « {0} »", l.MachineActive.Nom),
                "Secondaire",
                () => this.Desactiver(l, l.MachineActive.Id, false)));
        }

        contenu.Children.Add(boutons);

        // The reset section appears once used activations reach the maximum, e.g. 3 of 3; at 2 of
        // 3 it is absent.
        if (l.ActivationsUtilisees >= l.ActivationsMax)
        {
            // The box is always created, but it is added only when no request is pending; the
            // button's lambda reads motif.Text at click time, so it sends whatever was typed by
            // then.
            var motif = new TextBox
            {
                Margin = new Thickness(0, 12, 0, 8),
                Height = 60,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
            };

            contenu.Children.Add(new TextBlock
            {
                Style = (Style)this.FindResource("Doux"),
                Margin = new Thickness(0, 14, 0, 0),
                Text = l.DemandeEnCours
                    ? Textes.T("Ta demande de réinitialisation est en cours d'examen : la réponse arrivera par e-mail.")
                    : Textes.T("Toutes les activations de nouveaux PC sont utilisées. Pour changer encore de PC, explique ce qui se passe :"),
            });

            if (!l.DemandeEnCours)
            {
                contenu.Children.Add(motif);
                contenu.Children.Add(this.Bouton(Textes.T("Demander une réinitialisation"), "Secondaire", async () =>
                {
                    var reponse = await this.portail.DemanderReinitialisation(l.Id, motif.Text, default);
                    this.Afficher(reponse, false);
                    // Licences are reloaded after the reply so the card is rebuilt from the
                    // portal's current state.
                    await this.ChargerLicences();
                }));
            }
        }

        return new Border
        {
            Style = (Style)this.FindResource("Carte"),
            Child = contenu,
        };
    }

    private Button Bouton(string texte, string? style, Func<Task> action)
    {
        var bouton = new Button
        {
            Content = texte,
            Margin = new Thickness(0, 0, 10, 0),
        };

        if (style is not null)
        {
            bouton.Style = (Style)this.FindResource(style);
        }

        // Every card button runs its action through Agir instead of calling it directly.
        bouton.Click += async (_, _) => await this.Agir(action);
        return bouton;
    }

    private async Task Activer(VueLicence l)
    {
        // Without a storage target the portal is not called at all.
        if (this.Stockage is not { } stockage)
        {
            this.Afficher(Textes.T("Choisis d'abord le dossier de X-Plane (page Installation) : la licence y est déposée."), true);
            return;
        }

        ReponseActivation reponse;
        // Only a refusal carrying CodeEmailNonConfirme is handled here, by showing the
        // confirmation panel and the message; any other exception leaves this method.
        try
        {
            reponse = await this.portail.Activer(l.Id, this.empreinte, this.composants, Environment.MachineName, Systeme(), default);
        }
        catch (RefusPortail refus) when (refus.Code == ClientPortail.CodeEmailNonConfirme)
        {
            this.MontrerConfirmation(true);
            this.Afficher(refus.Message, true);
            return;
        }

        // A reply missing either the file or the key is treated as a refusal: its message is shown
        // and nothing is written.
        if (reponse.FichierLicence is null || reponse.Cle is null)
        {
            this.Afficher(reponse.Message, true);
            return;
        }

        stockage.Ecrire(reponse.Cle, reponse.FichierLicence);
        this.MontrerConfirmation(false);

        // The file and key are read back from storage after writing, so the verification checks
        // what is actually on disk rather than the reply.
        var verification = this.VerifierFichier(stockage.LireFichier(), stockage.LireCle());
        if (verification.Etat != EtatLicence.Valide)
        {
            // Any state other than Valide gets a state-specific message; the screen is still
            // refreshed, but no refusal is forgotten and nothing is shared.
            this.Afficher(VerificationLicence.MessageApresActivation(verification.Etat), true);
            this.ActualiserPc();
            await this.ChargerLicences();
            return;
        }

        // OublierRefus uses the Id from the verified content. partages.Count decides the extra
        // sentence, e.g. two copies add the text with 2.
        this.OublierRefus(verification.Contenu.Licence);
        var partages = this.PartagerLicence();
        this.Afficher(
            reponse.Message
                + Textes.T(" Lance X-Plane : BelvoBex est actif.")
                + (partages.Count > 0 ? Textes.T(" Ta licence est aussi déposée dans {0} autre(s) X-Plane.", partages.Count) : ""),
            false);
        this.ActualiserPc();
        await this.ChargerLicences();
        this.AssurerCarte();
    }

    private async Task Desactiver(VueLicence l, string machine, bool cePc)
    {
        var question = cePc
            ? Textes.T("Désactiver BelvoBex sur ce PC ? Tu pourras l'activer sur un autre (réactiver ce PC plus tard ne consomme pas d'activation).")
            : Textes.T("Désactiver BelvoBex sur cet autre PC ? Il s'arrêtera au plus tard à la fin de sa licence en cours (30 jours sans Internet).");
        // Any answer other than Yes, including closing the box, stops before the portal is
        // contacted.
        if (MessageBox.Show(this, question, "BelvoBex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        var reponse = await this.portail.Desactiver(l.Id, machine, default);
        this.Afficher(reponse, false);

        // Local cleanup happens only for this PC; Stockage may be null, and then only the copies
        // are handled. The predicate matches a file only when it verifies against the fingerprint
        // and public key at the current time and names this licence's Id; a missing key is checked
        // as an empty string, and a file that fails verification has null Contenu and does not
        // match.
        if (cePc)
        {
            // Les copies de cette licence dans les autres X-Plane partent avec elle.
            this.OublierRefus(l.Id);
            this.Stockage?.Effacer();
            PlusieursXPlane.EffacerLicence(
                this.TousLesXPlane,
                (fichier, cle) => VerificationLicence.Verifier(fichier, cle ?? "", this.empreinte, Configuration.ClePubliquePem, DateTimeOffset.UtcNow)
                    .Contenu?.Licence == l.Id,
                null);
        }

        this.ActualiserPc();
        await this.ChargerLicences();
    }

    /// <summary>
    /// The licence is shared into the newly chosen folder before the installation view is
    /// refreshed, so that view sees it. Cards are redrawn only when licences are already loaded.
    /// The library is reloaded only when its page is checked and not in capture mode, and that task
    /// is discarded.
    /// </summary>
    private void XPlaneChoisi(object sender, SelectionChangedEventArgs e)
    {
        this.PartagerLicence();
        this.ActualiserPc();
        this.ActualiserInstallation();
        if (this.licences.Count > 0)
        {
            this.AfficherLicences();
        }

        this.ActualiserEssai();

        if (this.NavBibliotheque?.IsChecked == true && !App.Capture)
        {
            _ = this.Agir(this.ChargerBibliotheque);
        }
    }

    private async Task ChercherVersion()
    {
        // Une version sans plugin embarqué ne propose pas de mise à jour.
        using (var paquet = Configuration.PaquetPlugin())
        {
            // The package stream is opened only to test whether one exists and is disposed at
            // once.
            if (paquet is null)
            {
                return;
            }
        }

        try
        {
            var derniere = await MisesAJour.Derniere(Versions, Configuration.ClePubliqueVersionsPem, this.EssaiChoisi(), default);
            // No banner when nothing is returned or the offer is not newer than
            // Configuration.Version.
            if (derniere is null || !derniere.PlusRecenteQue(Configuration.Version))
            {
                return;
            }

            // offre is kept for MettreAJourApplication; the "essai" channel changes the title, and
            // the notes are French only for Langue.Francais, English otherwise.
            this.offre = derniere;
            this.TitreVersion.Text = derniere.Canal == "essai"
                ? Textes.T("BelvoBex {0} (version d'essai) est disponible (tu as la {1}).", derniere.Version, Configuration.Version)
                : Textes.T("BelvoBex {0} est disponible (tu as la {1}).", derniere.Version, Configuration.Version);
            this.NouveautesVersion.Text = Textes.Langue == Langue.Francais ? derniere.NouveautesFr : derniere.NouveautesEn;
            this.BandeauVersion.Visibility = Visibility.Visible;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Sans réseau, pas de bandeau.
        }
    }

    private void PlusTard(object sender, RoutedEventArgs e)
    {
        this.BandeauVersion.Visibility = Visibility.Collapsed;
    }

    private async void MettreAJourApplication(object sender, RoutedEventArgs e)
    {
        await this.Agir(async () =>
        {
            if (this.offre is null)
            {
                return;
            }

            // Updates need a stored key, which Telecharger sends with the fingerprint.
            if (this.Stockage?.LireCle() is not { } cle)
            {
                this.Afficher(Textes.T("Active d'abord ce PC (page Licence) : les mises à jour sont réservées aux licences actives."), true);
                return;
            }

            var exe = Environment.ProcessPath
                ?? throw new InvalidOperationException(Textes.T("L'application ne trouve pas son propre fichier."));
            var version = this.offre.Version;
            // The reported fraction is scaled and truncated, e.g. 0.457 shows 45 %. Progress
            // created here posts its callbacks to the UI thread's context.
            var progression = new Progress<double>(f =>
                this.TitreVersion.Text = Textes.T("Téléchargement de BelvoBex {0} : {1} %", version, (int)(f * 100)));

            var contenu = await MisesAJour.Telecharger(Versions, this.offre, "application", cle, this.empreinte, progression, default);
            // The executable at ProcessPath is replaced before that same path is started with
            // --apres-mise-a-jour. fermetureVoulue is set so DemanderAvantDeFermer returns without
            // asking during Shutdown.
            MisesAJour.RemplacerExecutable(exe, contenu);

            // La nouvelle version reprend la main : celle-ci libère sa place et se ferme.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, ArgumentList = { "--apres-mise-a-jour" } });
            App.LibererInstance();
            this.fermetureVoulue = true;
            Application.Current.Shutdown();
        });
    }

    /// <summary>
    /// Passed as a factory to SuiviPlugin.Suivre; it throws when this build embeds no plugin
    /// package.
    /// </summary>
    private static Stream PaquetEmbarque() =>
        Configuration.PaquetPlugin() ?? throw new InvalidOperationException(Textes.T("Aucun plugin dans cette version."));

    /// <summary>
    /// Tracking is off in capture mode or when no package is embedded; SuivrePlugin and
    /// ActualiserSuivi both stop early on false.
    /// </summary>
    private static bool SuiviActif()
    {
        if (App.Capture)
        {
            return false;
        }

        using var paquet = Configuration.PaquetPlugin();
        return paquet is not null;
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. After an update, version gaps are lifted
    /// first. Then the selected folder may be reinstalled directly, all folders go through Suivre,
    /// failures are noted by relances, and the licence is shared if anything was repaired.
    /// </summary>
    private Task SuivrePlugin(bool apresMiseAJour)
    {
        if (!SuiviActif())
        {
            return Task.CompletedTask;
        }

        var versionPlugin = Configuration.Version;
        var repares = new List<string>();
        var xPlanesOuverts = PlusieursXPlane.XPlanesOuverts();

        if (apresMiseAJour)
        {
            SuiviPlugin.LeverEcartApresMiseAJour(this.TousLesXPlane, versionPlugin);
        }

        // The direct reinstall needs an update run, a selected folder with a readable record, at
        // least one equipped folder, and that folder not running in the snapshot.
        if (apresMiseAJour && this.XPlane is {} x
            && Installation.LireFiche(x).Etat == EtatFiche.Lisible
            && PlusieursXPlane.Equipes(this.TousLesXPlane).Count > 0
            && !PlusieursXPlane.Tourne(x, xPlanesOuverts))
        {
            using (var paquet = PaquetEmbarque())
            {
                Installation.Installer(paquet, x, versionPlugin);
            }

            repares.Add(x);
            this.BandeauSteamRetabli(x);
        }

        // Here running state is checked with a null snapshot rather than xPlanesOuverts.
        var resultat = SuiviPlugin.Suivre(
            this.TousLesXPlane, versionPlugin, PaquetEmbarque,
            x => PlusieursXPlane.Tourne(x, null),
            Configuration.EmpreintePlugin,
            this.quandMeme);
        repares.AddRange(resultat.MisAJour);

        // Noter records the result with its time and returns the failures to report; a failure
        // message takes precedence over the success message.
        var echecs = this.relances.Noter(resultat, DateTime.UtcNow);

        if (repares.Count > 0)
        {
            this.PartagerLicence();
        }

        this.ActualiserInstallation();

        if (echecs.Count > 0)
        {
            this.Afficher(SuiviPlugin.MessagesEchec(echecs), true);
        }
        else if (SuiviPlugin.Message(versionPlugin, repares, this.suivi, apresMiseAJour) is { } message)
        {
            this.Afficher(message, false);
        }

        return Task.CompletedTask;
    }

    // On consulte l'état du suivi sur disque, sans rien poser.
    private void ActualiserSuivi()
    {
        if (!SuiviActif())
        {
            return;
        }

        // The raw snapshot is kept in ouvertsVus for AfficherSuivi, and the timer stays on only
        // while some state is watched.
        var ouverts = this.ouvertsVus = this.memoire.ReleveBrut();
        this.suivi = SuiviPlugin.Etats(
            this.TousLesXPlane, Configuration.Version, Configuration.EmpreintePlugin,
            x => PlusieursXPlane.Tourne(x, ouverts),
            this.quandMeme);
        this.AfficherSuivi();
        this.Veiller(this.suivi.Any(s => SuiviPlugin.Surveille(s.Etat)));
    }

    private void AfficherSuivi()
    {
        // Entries in masques are hidden from both the banner lines and the button choice; the
        // banner collapses when no line remains.
        var visibles = this.suivi.Where(s => !this.masques.Contains(s)).ToList();
        var vus = this.ouvertsVus;
        var lignes = SuiviPlugin.LignesBandeau(
            visibles, Configuration.Version, this.relances.Refuses, this.relances.Discrets,
            x => PlusieursXPlane.LanceurSeul(x, vus));

        this.TexteBandeauPlugin.Text = string.Join("\n", lignes);
        this.BandeauPlugin.Visibility = lignes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        var boutons = SuiviPlugin.Boutons(visibles);
        this.BoutonReparer.Visibility = boutons.Reparer ? Visibility.Visible : Visibility.Collapsed;
        this.BoutonQuandMeme.Visibility = boutons.InstallerQuandMeme ? Visibility.Visible : Visibility.Collapsed;
        this.BoutonFermerPlugin.Visibility = boutons.Fermer ? Visibility.Visible : Visibility.Collapsed;
    }

    // Relit l'état des X-Plane surveillés ; au moindre changement, tout l'écran d'installation est refait.
    private void RafraichirSuivi(Func<string, bool> tourne)
    {
        // Only watched entries are recomputed and compared in order with SequenceEqual; any
        // difference triggers a full installation refresh, otherwise the banner is redrawn and the
        // timer follows whether any watched entry remains.
        var surveilles = this.suivi.Where(s => SuiviPlugin.Surveille(s.Etat)).ToList();
        if (!SuiviPlugin.Etats(surveilles.Select(s => s.XPlane), Configuration.Version, Configuration.EmpreintePlugin, tourne, this.quandMeme)
            .SequenceEqual(surveilles))
        {
            this.ActualiserInstallation();
            return;
        }

        this.AfficherSuivi();
        this.Veiller(surveilles.Count > 0);
    }

    /*
     * Si une pose attend encore qu'un X-Plane se ferme, on propose de rester en arrière-plan :
     * la fenêtre se réduit et se fermera d'elle-même une fois la pose faite.
     */
    private void DemanderAvantDeFermer(object sender, CancelEventArgs e)
    {
        // An intended close, capture mode or an error stop closes without asking.
        if (this.fermetureVoulue || App.Capture || App.ArretSurErreur)
        {
            return;
        }

        // questionOuverte stays true while the modal box is up, so FermerSiPoseFaite and the
        // re-show in Veille do nothing meanwhile; finally resets it on every path.
        this.questionOuverte = true;
        try
        {
            // When the timer runs, one tour is done now so suivi is current before counting what
            // waits.
            if (this.veille is not null)
            {
                this.Veille();
            }

            var enAttente = SuiviPlugin.AttenteFermeture(this.suivi, this.relances.Refuses);
            if (enAttente.Count == 0)
            {
                return;
            }

            if (MessageBox.Show(this, SuiviPlugin.QuestionFermeture(enAttente), "BelvoBex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // Pendant la question, un tour de suivi a pu terminer la pose.
            if (SuiviPlugin.AttenteFermeture(this.suivi, this.relances.Refuses).Count == 0)
            {
                return;
            }

            // The close is cancelled, auto-close is armed, the window is minimized and the timer
            // is started.
            e.Cancel = true;
            this.fermerApresPose = true;
            this.WindowState = WindowState.Minimized;
            this.Veiller(true);
        }
        finally
        {
            this.questionOuverte = false;
        }
    }

    private void FermerSiPoseFaite()
    {
        // Closes only when no question is open, auto-close is armed and nothing waits any more.
        if (this.questionOuverte
            || !this.fermerApresPose
            || SuiviPlugin.AttenteFermeture(this.suivi, this.relances.Refuses).Count > 0)
        {
            return;
        }

        // The flag is cleared before the minimized check, so a window restored meanwhile is never
        // closed automatically.
        this.fermerApresPose = false;

        // Remise au premier plan entre-temps : l'utilisateur la ferme lui-même.
        if (this.WindowState != WindowState.Minimized)
        {
            return;
        }

        // fermetureVoulue keeps DemanderAvantDeFermer from asking again during Close.
        this.fermetureVoulue = true;
        this.Close();
    }

    private void Remontrer()
    {
        // Disarming auto-close here means the window stays open once it is shown again.
        this.fermerApresPose = false;
        this.WindowState = WindowState.Normal;
        this.Activate();
    }

    private void Veiller(bool active)
    {
        if (active)
        {
            // The interval comes from relances on every call; the timer is created once and its
            // interval changed only when it differs. Stopping nulls it and tells relances.
            var rythme = this.relances.ChoisirRythme(this.suivi);

            if (this.veille is null)
            {
                this.veille = new DispatcherTimer { Interval = rythme };
                this.veille.Tick += (_, _) => this.Veille();
                this.veille.Start();
            }
            else if (this.veille.Interval != rythme)
            {
                this.veille.Interval = rythme;
            }
        }
        else if (this.veille is not null)
        {
            this.veille.Stop();
            this.veille = null;
            this.relances.MinuterieArretee();
        }
    }

    // Un tour de suivi : pose là où c'est possible, sinon rafraîchit l'affichage.
    private void Veille()
    {
        // A disabled window skips the tour; the next tick tries again.
        if (!this.IsEnabled)
        {
            return;
        }

        // The start timestamp measures the tour for NoterTour, which is only called when nothing
        // was attempted.
        var debut = Stopwatch.GetTimestamp();
        var maintenant = DateTime.UtcNow;
        // Relever takes one snapshot that the local Tourne and Cause functions close over, so
        // every check in this tour uses the same view.
        var ouverts = this.memoire.Relever();
        this.ouvertsVus = this.memoire.Courant.ToList();

        bool Tourne(string x) => PlusieursXPlane.Tourne(x, ouverts);
        CauseOuvert Cause(string x) => PlusieursXPlane.Cause(x, ouverts);

        try
        {
            // With nothing to attempt, the tour only refreshes the display.
            var aTenter = this.relances.AEssayer(this.suivi, Tourne, maintenant, Cause);
            if (aTenter.Count == 0)
            {
                this.RafraichirSuivi(Tourne);
                this.relances.NoterTour(Stopwatch.GetElapsedTime(debut), this.suivi);
                return;
            }

            var versionPlugin = Configuration.Version;

            var resultat = SuiviPlugin.Suivre(
                aTenter, versionPlugin, PaquetEmbarque,
                x => PlusieursXPlane.Tourne(x, ouverts),
                Configuration.EmpreintePlugin,
                this.quandMeme);

            var echecs = this.relances.Noter(resultat, DateTime.UtcNow);

            // Un nouveau refus pendant l'attente de fermeture : on remontre la fenêtre.
            var remontrer = this.fermerApresPose && !this.questionOuverte && this.relances.NouveauxRefus.Count > 0;
            if (remontrer)
            {
                // When re-showing, the reported failures are rebuilt from the result minus refused
                // folders, keyed case-insensitively.
                echecs = resultat.Echecs
                    .Where(echec => !this.relances.Refuses.Contains(echec.Key))
                    .ToDictionary(StringComparer.OrdinalIgnoreCase);
            }

            if (resultat.MisAJour.Count > 0)
            {
                this.PartagerLicence();
            }

            this.ActualiserInstallation();

            if (echecs.Count > 0)
            {
                this.Afficher(SuiviPlugin.MessagesEchec(echecs), true);
            }
            else if (SuiviPlugin.Message(versionPlugin, resultat.MisAJour, this.suivi, false) is { } message)
            {
                this.Afficher(message, false);
            }

            if (resultat.MisAJour.Count > 0)
            {
                this.AssurerCarte();
            }

            if (remontrer)
            {
                this.Remontrer();
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        {
            // Le suivi n'a pas d'interruption : chaque tour réessaie tout seul.
            this.Afficher(Erreurs.Message(e), true);
            this.AfficherSuivi();

            // After a caught error the timer keeps running, possibly with the interval relances
            // picks for errors.
            var rythmeApresErreur = this.relances.RythmeApresErreur(this.suivi);
            if (this.veille is not null && this.veille.Interval != rythmeApresErreur)
            {
                this.veille.Interval = rythmeApresErreur;
            }
        }
        finally
        {
            // Every tour, successful or caught, ends by checking whether a deferred close can now
            // happen.
            this.FermerSiPoseFaite();
        }
    }
}
