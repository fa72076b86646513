/*
 * Builds the shared-preset library, shares, updates, removes, reports and installs presets through
 * `portail`, installs and uninstalls the plugin in the selected X-Plane, and keeps the Steam
 * launch option card and banner current. Button handlers run through Agir, and preset actions also
 * go through SurPreset. After a server action, the code reloads with ChargerPresets and redraws
 * with AfficherBibliotheque, so row state such as triPresets or signalementPresetOuvert takes
 * effect only on that redraw. Steam banner state is held in xplaneSansOption and
 * bandeauSteamMasqueIci and refreshed by ActualiserBandeauSteam. Choosing another language
 * replaces this window with a new one.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelvoBex.Licence;

namespace BelvoBex.App;

/// <summary>La fenêtre d'entrée : la bibliothèque des presets partagés, l'installation et la désinstallation
/// du plugin, l'option de lancement Steam, le choix de la langue et l'ouverture d'une page du menu.</summary>
public partial class MainWindow : Window
{
    // Bibliothèque : mes presets d'abord, puis ceux des autres pilotes selon le tri choisi.
    private void AfficherPresets(string horsCompte)
    {
        // With no open account, both lists show only the caller's message and no sort buttons are
        // built.
        if (!CompteOuvert)
        {
            ListeMesPresets.Children.Add(Doux(horsCompte, 10));
            ListePresets.Children.Add(Doux(horsCompte, 10));
            return;
        }
        // When presetsFermes is set, the same server-closed notice goes into both lists and the
        // sort buttons are skipped, just as with no account.
        if (presetsFermes)
        {
            string ferme = Textes.T("La bibliothèque des presets n'est pas encore ouverte sur le serveur : réessaie plus tard.");
            ListeMesPresets.Children.Add(Doux(ferme, 10));
            ListePresets.Children.Add(Doux(ferme, 10));
            return;
        }
        // An empty list of my presets gets a hint line; the loop below then adds nothing.
        if (mesPresets.Count == 0)
            ListeMesPresets.Children.Add(Doux(Textes.T("Tu n'as pas encore partagé de preset."), 10));
        foreach (VuePreset preset in mesPresets)
            ListeMesPresets.Children.Add(LigneMonPreset(preset));

        (string Tri, string Nom)[] tris =
        [
            ("populaires", Textes.T("Populaires")),
            ("recents", Textes.T("Récents")),
        ];
        // One button per sort key; the current key (tri == triPresets) gets the null style and the
        // others "Secondaire", so the active sort stands out. A click stores the key, fetches the
        // presets sorted that way and redraws.
        foreach ((string tri, string nom) in tris)
        {
            ZoneTriPresets.Children.Add(Bouton(nom, tri == triPresets ? null : "Secondaire", () => SurPreset(async () =>
            {
                // The key is stored before the fetch, so the redraw marks the newly chosen sort as
                // active.
                triPresets = tri;
                presets = await portail.Presets(tri, default);
                AfficherBibliotheque();
            })));
        }
        if (presets.Count == 0)
            ListePresets.Children.Add(Doux(Textes.T("Aucun preset partagé pour l'instant."), 10));
        foreach (VuePreset preset in presets)
            ListePresets.Children.Add(LignePreset(preset));
    }

    /// <summary>
    /// Summary line for a row, e.g. 3 settings, 12 downloads and the formatted modification date of
    /// p.Modifie.
    /// </summary>
    private string Reperes(VuePreset p) =>
        Textes.T("{0} réglage(s) — téléchargé {1} fois — mis à jour le {2}", p.Reglages, p.Telechargements, Date(p.Modifie));

    // Un de mes presets : sa description modifiable, le renvoi des réglages actuels, le retrait.
    private UIElement LigneMonPreset(VuePreset p)
    {
        // Row for one of my presets. The description box starts from the stored description, or
        // empty when it is null, and is capped at DescriptionMax characters.
        StackPanel ligne = new() { Margin = new Thickness(0, 14, 0, 0) };
        ligne.Children.Add(new TextBlock { Text = p.Nom, FontWeight = FontWeights.SemiBold });
        ligne.Children.Add(Doux(Reperes(p), 2));
        ligne.Children.Add(Doux(Textes.T("Un mot pour les autres pilotes (facultatif)"), 8));
        TextBox description = new() { Text = p.Description ?? "", MaxLength = PresetsReglages.DescriptionMax };
        ligne.Children.Add(description);
        WrapPanel boutons = new();
        // "Mettre à jour" resends the settings currently in this X-Plane under the same name, not
        // only the description. The text is flattened to one line and capped by UneLigne before
        // sending.
        boutons.Children.Add(Bouton(Textes.T("Mettre à jour"), null,
            () => SurPreset(() => EnvoyerPreset(p.Nom, PresetsReglages.UneLigne(description.Text, PresetsReglages.DescriptionMax)))));
        boutons.Children.Add(Bouton(Textes.T("Retirer"), "Secondaire", () => SurPreset(() => RetirerPreset(p))));
        ligne.Children.Add(boutons);
        return ligne;
    }

    // Un preset de la bibliothèque : l'installer, ou le signaler (un formulaire s'ouvre sous la ligne).
    private UIElement LignePreset(VuePreset p)
    {
        StackPanel ligne = new();
        ligne.Children.Add(new TextBlock { Text = p.Nom, FontWeight = FontWeights.SemiBold });
        // The author line adds "(toi)" when p.Mien is set.
        ligne.Children.Add(Doux(p.Mien ? Textes.T("par {0} (toi)", p.Pseudo) : Textes.T("par {0}", p.Pseudo), 0));
        if (!string.IsNullOrEmpty(p.Description))
            ligne.Children.Add(new TextBlock { Text = p.Description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        ligne.Children.Add(Doux(Reperes(p), 2));
        WrapPanel boutons = new() { Margin = new Thickness(0, 8, 0, 0) };
        boutons.Children.Add(Bouton(Textes.T("Installer"), null, () => SurPreset(() => InstallerPreset(p))));
        // My own presets never get a report button or form.
        if (!p.Mien)
        {
            // A preset already reported shows a thank-you text in place of the button.
            if (p.Signale)
            {
                boutons.Children.Add(Doux(Textes.T("Signalé : merci, la modération va regarder."), 6));
            }
            else if (signalementPresetOuvert != p.Id)
            {
                // Only one report form can be open, because a single id is kept. The click stores
                // this id and redraws, which hides this button, opens the form under this row and
                // closes any other form.
                boutons.Children.Add(Bouton(Textes.T("Signaler"), "Secondaire", () =>
                {
                    signalementPresetOuvert = p.Id;
                    AfficherBibliotheque();
                    return Task.CompletedTask;
                }));
            }
        }
        ligne.Children.Add(boutons);
        // The form appears only for the stored id and only while the preset is neither mine nor
        // reported. Once a reload marks it Signale, the form stops showing.
        if (!p.Mien && !p.Signale && signalementPresetOuvert == p.Id)
        {
            ligne.Children.Add(Doux(Textes.T("Ce qui ne va pas (des réglages extrêmes, un nom ou une description déplacés…)"), 10));
            TextBox motif = new() { MaxLength = PresetsReglages.MotifMax, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, Height = 60 };
            ligne.Children.Add(motif);
            WrapPanel signalement = new();
            signalement.Children.Add(Bouton(Textes.T("Envoyer le signalement"), null, () => SurPreset(async () =>
            {
                // The reason is flattened to one line and capped at MotifMax before it goes to the
                // server.
                string reponse = await portail.SignalerPreset(p.Id, PresetsReglages.UneLigne(motif.Text, PresetsReglages.MotifMax), default);
                Afficher(reponse, false);
                // Reloading refreshes p.Signale, so the row shows the thank-you text after the
                // redraw.
                await ChargerPresets();
                AfficherBibliotheque();
            })));
            signalement.Children.Add(Bouton(Textes.T("Annuler"), "Secondaire", () =>
            {
                // Cancel clears the stored id, so the redraw shows the Signaler button again.
                signalementPresetOuvert = null;
                AfficherBibliotheque();
                return Task.CompletedTask;
            }));
            ligne.Children.Add(signalement);
        }
        // Library rows are wrapped in a border with a 2-pixel left stripe taken from the
        // BordPanneau resource.
        return new Border
        {
            BorderBrush = (Brush)FindResource("BordPanneau"),
            BorderThickness = new Thickness(2, 0, 0, 0),
            Padding = new Thickness(12, 4, 0, 4),
            Margin = new Thickness(0, 10, 0, 0),
            Child = ligne,
        };
    }

    // Partage des réglages actuels : il faut un compte connecté, un pseudo et un nom valable. Un nom déjà
    // utilisé par un de mes presets le remplace après confirmation.
    private async void PartagerPreset(object sender, RoutedEventArgs e) =>
        await Agir(() => SurPreset(async () =>
        {
            // Checks run in order: an X-Plane is chosen, a login token exists, a pseudo is set,
            // then the name is valid. Each failure stops the share with a message, and the last
            // two also move focus to the field to fix.
            if (XPlane == null) return;
            if (portail.Jeton == null)
            {
                Afficher(Textes.T("Connecte-toi d'abord (page Licence) : la bibliothèque passe par ton compte."), true);
                return;
            }
            if (pseudo == null)
            {
                Afficher(Textes.T("Choisis d'abord un pseudo : c'est le nom que les autres pilotes verront."), true);
                ChampPseudo.Focus();
                return;
            }
            // PresetsReglages.Nom yields null for a name it rejects.
            string? nom = PresetsReglages.Nom(ChampNomPreset.Text);
            if (nom == null)
            {
                Afficher(PresetsReglages.MessageRefus("NomInvalide", ""), true);
                ChampNomPreset.Focus();
                return;
            }
            string description = PresetsReglages.UneLigne(ChampDescriptionPreset.Text, PresetsReglages.DescriptionMax);
            // The match ignores case, so "nuit" finds an existing "Nuit". The stored spelling
            // existant.Nom is then sent, so the replacement keeps the original name.
            VuePreset? existant = mesPresets.FirstOrDefault(p => p.Nom.Equals(nom, StringComparison.OrdinalIgnoreCase));
            if (existant != null)
            {
                if (MessageBox.Show(this, Textes.T("Tu as déjà un preset « {0} » : le remplacer par tes réglages actuels ?", existant.Nom),
                        "BelvoBex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                // When replacing, an empty description is sent as null; a new preset sends the
                // empty string as it is.
                await EnvoyerPreset(existant.Nom, description.Length == 0 ? null : description);
            }
            else
            {
                await EnvoyerPreset(nom, description);
            }
            // The fields are cleared only when a send finished without throwing. Any early return
            // above leaves them filled.
            ChampNomPreset.Text = ChampDescriptionPreset.Text = "";
        }));

    /// <summary>
    /// Builds the preset from the settings file of the chosen X-Plane and sends its content with
    /// the app version. Ecartes counts unreadable settings that were left out; when it is above
    /// zero, a note is appended to the server's message.
    /// </summary>
    private async Task EnvoyerPreset(string nom, string? description)
    {
        string? xplane = XPlane;
        if (xplane == null) return;
        PresetFabrique fabrique = PresetsReglages.Fabriquer(xplane);
        PresetEnvoye envoye = await portail.PartagerPreset(nom, fabrique.Contenu, description, Configuration.Version, default);
        Afficher(fabrique.Ecartes == 0
            ? envoye.Message
            : envoye.Message + " " + Textes.T("{0} réglage(s) illisible(s) dans ton fichier de réglages laissé(s) de côté.", fabrique.Ecartes), false);
        // Reload, then redraw, so the list shows the new or updated preset.
        await ChargerPresets();
        AfficherBibliotheque();
    }

    /// <summary>
    /// Asks first, then removes the preset on the server only; no local file is touched here.
    /// </summary>
    private async Task RetirerPreset(VuePreset p)
    {
        if (MessageBox.Show(this, Textes.T("Retirer ton preset « {0} » ? Les autres pilotes ne le verront plus ; tes réglages restent dans ce X-Plane.", p.Nom),
                "BelvoBex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        string reponse = await portail.RetirerPreset(p.Id, default);
        Afficher(reponse, false);
        await ChargerPresets();
        AfficherBibliotheque();
    }

    // Installation d'un preset : X-Plane doit être fermé, sinon il réécrirait les réglages en quittant.
    private async Task InstallerPreset(VuePreset p)
    {
        // The selected folder is read once, so the same path is checked, confirmed and installed
        // into.
        string? xplane = XPlane;
        if (xplane == null) return;
        // RefusOuvert returns a message when this X-Plane is running; null means the install may
        // go on.
        string? refus = PlusieursXPlane.RefusOuvert(xplane, Textes.T("Ferme X-Plane avant d'installer un preset : il réécrit tes réglages en quittant."), null);
        if (refus != null)
        {
            Afficher(refus, true);
            return;
        }
        string question = Textes.T("Installer le preset « {0} » de {1} ({2} réglage(s)) dans ce X-Plane ?", p.Nom, p.Pseudo, p.Reglages)
            + "\n\n" + Textes.T("Il remplace tes réglages de la fenêtre de BelvoBex ; ton fichier de réglages d'avant est gardé dans une copie. La langue, les réglages propres à chaque avion et les placements de feux ne changent pas.");
        if (MessageBox.Show(this, question, "BelvoBex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // The preset is downloaded only after confirmation. The file work then runs on the thread
        // pool through Task.Run so the window stays responsive, and the current UTC time is passed
        // in.
        VuePresetComplet complet = await portail.TelechargerPreset(p.Id, default);
        ResultatInstallationPreset resultat = await Task.Run(() => PresetsReglages.Installer(xplane, complet.Contenu, DateTime.UtcNow, null));
        Afficher(MessageInstalle(resultat), false);
        await ChargerPresets();
        AfficherBibliotheque();
    }

    /// <summary>
    /// Base sentence plus optional parts. For example, Ignores = 2 with a CopieAvant path gives
    /// three sentences; Ignores = 0 with no copy gives only the first.
    /// </summary>
    private static string MessageInstalle(ResultatInstallationPreset r)
    {
        string message = Textes.T("Installé. Les avions dont les réglages propres sont allumés gardent les leurs.");
        if (r.Ignores > 0)
            message += " " + Textes.T("{0} réglage(s) d'une version plus récente ignoré(s) : mets l'application à jour pour les avoir.", r.Ignores);
        if (r.CopieAvant != null)
            message += " " + Textes.T("Tes réglages d'avant sont gardés dans {0}.", r.CopieAvant);
        return message;
    }

    // Installation du plugin dans le X-Plane choisi ; un retour à une version plus ancienne est confirmé.
    // Pour un X-Plane de Steam, l'option de lancement est posée dans la foulée.
    private async void Installer(object sender, RoutedEventArgs e) =>
        await Agir(() =>
        {
            // Order: X-Plane closed, downgrade confirmed, package copied, banner mask reset,
            // licence shared, Steam option written, views refreshed.
            if (XPlane == null) return Task.CompletedTask;
            string? refus = PlusieursXPlane.RefusOuvert(XPlane, Textes.T("Ferme X-Plane avant d'installer (le plugin est utilisé tant qu'il tourne)."), null);
            if (refus != null)
            {
                Afficher(refus, true);
                return Task.CompletedTask;
            }
            // If a prepared update exists and would be a downgrade, the question uses
            // QuestionPreparee. Otherwise the installed manifest version is compared with this
            // app's version. Only one of the two checks runs, and refusing either one aborts.
            string? preparee = SuiviPlugin.PrepareeAJour(XPlane, Configuration.Version);
            if (preparee != null && PlusieursXPlane.RetourEnArriere(preparee, Configuration.Version))
            {
                if (MessageBox.Show(this, SuiviPlugin.QuestionPreparee(preparee, Configuration.Version),
                        "BelvoBex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return Task.CompletedTask;
            }
            else
            {
                Manifeste? manifeste = Installation.LireManifeste(XPlane);
                if (manifeste != null && PlusieursXPlane.RetourEnArriere(manifeste.Version, Configuration.Version)
                    && MessageBox.Show(this, Textes.T("Ce X-Plane a BelvoBex {0}, plus récent que la {1} de cette application. Revenir quand même à la {1} ?", manifeste.Version, Configuration.Version),
                        "BelvoBex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return Task.CompletedTask;
            }
            using Stream paquet = Configuration.PaquetPlugin() ?? throw new InvalidOperationException(Textes.T("Aucun plugin dans cette version."));
            // Installation.Installer returns the number of files it copied, which goes into the
            // message. A missing package throws just above instead.
            int fichiers = Installation.Installer(paquet, XPlane, Configuration.Version);
            // Reinstalling clears both the saved and the session banner hiding for this X-Plane,
            // as the masking message promises.
            BandeauSteamRetabli(XPlane);
            PartagerLicence();
            Afficher(Textes.T("BelvoBex {0} est installé ({1} fichiers). Active ce PC dans la page Licence si ce n'est pas fait.", Configuration.Version, fichiers), false);
            // The Steam option is written only for a Steam install whose launcher is found. If
            // writing fails, the help panel is shown so the option can be pasted by hand.
            if (Steam.EstDeSteam(XPlane) && Raccourcis.Lanceur(XPlane) != null)
            {
                string? erreur = OptionSteam.Ecrire(this, XPlane, true);
                if (erreur != null)
                {
                    Afficher(Textes.T("L'option de lancement n'a pas pu être mise dans Steam ({0}) : mets-la à la main.", erreur), true);
                    AideSteam.Visibility = Visibility.Visible;
                }
                else
                {
                    Afficher(Textes.T("BelvoBex {0} est installé. L'option est dans Steam : lance X-Plane depuis Steam, comme d'habitude.", Configuration.Version), false);
                }
            }
            ActualiserInstallation();
            AssurerCarte();
            return Task.CompletedTask;
        });

    // La carte Steam n'apparaît que pour un X-Plane de Steam ; son bouton attend le plugin installé et Steam trouvé.
    private void ActualiserSteam()
    {
        // The banner is refreshed first. The card exists only for Steam installs, and its button
        // needs both the launcher and the Steam folder.
        ActualiserBandeauSteam();
        bool deSteam = XPlane != null && Steam.EstDeSteam(XPlane);
        CarteSteam.Visibility = deSteam ? Visibility.Visible : Visibility.Collapsed;
        if (!deSteam) return;
        string? lanceur = Raccourcis.Lanceur(XPlane!);
        string? dossierSteam = Steam.Dossier();
        BoutonSteam.IsEnabled = lanceur != null && dossierSteam != null;
        // Status is chosen in order: no launcher, then no Steam folder, then whether the option is
        // already set for that launcher.
        EtatSteam.Text = lanceur == null
            ? Textes.T("Installe d'abord BelvoBex dans ce X-Plane.")
            : dossierSteam == null
                ? Textes.T("Steam est introuvable sur ce PC.")
                : Steam.OptionPosee(dossierSteam, lanceur)
                    ? Textes.T("L'option est en place : lance X-Plane depuis Steam, comme d'habitude.")
                    : Textes.T("L'option n'est pas encore dans Steam.");
    }

    // Le bandeau signale un X-Plane de Steam sans l'option de lancement, sauf là où il a été masqué.
    private void ActualiserBandeauSteam()
    {
        // In capture mode there is never a banner. Otherwise SansOption picks one X-Plane among
        // those not hidden for this session or on disk, given the Steam folder and
        // Raccourcis.Lanceur as a lookup. It yields that path or null.
        xplaneSansOption = App.Capture
            ? null
            : Steam.SansOption(TousLesXPlane.Where(x => !bandeauSteamMasqueIci.Contains(x) && !MasqueBandeauSteam.EstMasque(x, null)),
                Steam.Dossier(), Raccourcis.Lanceur);
        // xplaneSansOption is what the banner's buttons act on, so it must be set before they are
        // used.
        BandeauSteam.Visibility = xplaneSansOption == null ? Visibility.Collapsed : Visibility.Visible;
        if (xplaneSansOption != null)
            LigneSteam.Text = Steam.Option(OptionSteam.Lanceur(xplaneSansOption));
    }

    /// <summary>
    /// The card button acts on the selected X-Plane; the banner button below acts on the X-Plane
    /// the banner names.
    /// </summary>
    private async void PoserOptionSteam(object sender, RoutedEventArgs e) =>
        await Agir(() => PoserOptionSteamPour(XPlane));

    private async void PoserOptionSteamBandeau(object sender, RoutedEventArgs e) =>
        await Agir(() => PoserOptionSteamPour(xplaneSansOption));

    private Task PoserOptionSteamPour(string? xplane)
    {
        if (xplane == null) return Task.CompletedTask;
        // Passing true adds the option; Desinstaller passes false to remove it.
        string? erreur = OptionSteam.Ecrire(this, xplane, true);
        if (erreur != null)
        {
            Afficher(Textes.T("L'option de lancement n'a pas pu être mise dans Steam ({0}) : mets-la à la main.", erreur), true);
            AideSteam.Visibility = Visibility.Visible;
        }
        else
        {
            Afficher(Textes.T("L'option est en place : lance X-Plane depuis Steam, comme d'habitude."), false);
        }
        // Refreshes both card and banner, so a banner for an X-Plane that now has the option
        // disappears.
        ActualiserSteam();
        return Task.CompletedTask;
    }

    private void CopierOptionSteam(object sender, RoutedEventArgs e)
    {
        if (XPlane == null) return;
        // Copying does not change Steam. It only puts the option text for this launcher on the
        // clipboard and shows the help panel.
        Clipboard.SetText(Steam.Option(OptionSteam.Lanceur(XPlane)));
        AideSteam.Visibility = Visibility.Visible;
        Afficher(Textes.T("Option copiée : colle-la dans Steam (Propriétés de X-Plane 12 → Options de lancement)."), false);
    }

    private void CopierOptionSteamBandeau(object sender, RoutedEventArgs e)
    {
        // The banner variant copies for the banner's X-Plane and leaves the help panel as it is.
        if (xplaneSansOption == null) return;
        Clipboard.SetText(Steam.Option(OptionSteam.Lanceur(xplaneSansOption)));
        Afficher(Textes.T("Option copiée : colle-la dans Steam (Propriétés de X-Plane 12 → Options de lancement)."), false);
    }

    // Le masquage est retenu pour ce X-Plane ; s'il n'a pas pu l'être, il ne vaut que pour cette session.
    private void MasquerBandeauSteam(object sender, RoutedEventArgs e)
    {
        string? xplane = xplaneSansOption;
        if (xplane == null) return;
        // Masquer reports whether the choice was saved. If it was not, the path goes into the
        // session-only set, and the message is flagged as an error.
        bool retenu = MasqueBandeauSteam.Masquer(xplane, null);
        if (!retenu) bandeauSteamMasqueIci.Add(xplane);
        ActualiserBandeauSteam();
        Afficher(retenu
            ? Textes.T("Bandeau masqué pour ce X-Plane : il reviendra si tu y réinstalles BelvoBex. L'option reste dans la carte Steam de la page Installation.")
            : Textes.T("Bandeau masqué pour cette fois : ton choix n'a pas pu être retenu."), !retenu);
    }

    /// <summary>
    /// Clears the saved hide and the session hide, so the banner can show again for this X-Plane.
    /// </summary>
    private void BandeauSteamRetabli(string xplane)
    {
        MasqueBandeauSteam.Retablir(xplane, null);
        bandeauSteamMasqueIci.Remove(xplane);
    }

    // Désinstallation du plugin ; pour Steam, l'option de lancement doit d'abord être retirée. Ensuite,
    // l'application elle-même peut être retirée de ce PC.
    private async void Desinstaller(object sender, RoutedEventArgs e) =>
        await Agir(() =>
        {
            // Order: X-Plane closed, uninstall allowed, user confirms, Steam option removed, files
            // removed, then the optional removal of the app.
            if (XPlane == null) return Task.CompletedTask;
            string? refus = PlusieursXPlane.RefusOuvert(XPlane, Textes.T("Ferme X-Plane avant de désinstaller."), null);
            if (refus != null)
            {
                Afficher(refus, true);
                return Task.CompletedTask;
            }
            // The check gets a one-item array and the package getter as a method group, not an
            // opened stream.
            string? refusDesinstallation = Installation.RefusDesinstallation(new[] { XPlane }, Configuration.PaquetPlugin);
            if (refusDesinstallation != null)
            {
                Afficher(refusDesinstallation, true);
                return Task.CompletedTask;
            }
            if (MessageBox.Show(this, Textes.T("Retirer BelvoBex de ce X-Plane ? Tes réglages sont gardés. Pense à désactiver ce PC si tu changes de PC."),
                    "BelvoBex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return Task.CompletedTask;
            // For Steam, the launch option is removed before any file. If that fails, the
            // uninstall stops, because the option would point to a launcher that no longer exists.
            if (Steam.EstDeSteam(XPlane))
            {
                string? erreur = OptionSteam.Ecrire(this, XPlane, false);
                if (erreur != null)
                {
                    Afficher(Textes.T("L'option de lancement est toujours dans Steam ({0}) : désinstallation arrêtée, sinon X-Plane ne démarrerait plus depuis Steam.", erreur), true);
                    return Task.CompletedTask;
                }
            }
            // Installation.Desinstaller returns the count of removed files shown in the message.
            Afficher(Textes.T("BelvoBex est retiré ({0} fichiers).", Installation.Desinstaller(XPlane, Configuration.PaquetPlugin)), false);
            ActualiserInstallation();
            EmplacementsApplication emplacements = EmplacementsApplication.DeWindows();
            // Removing the app is offered only when its folder exists.
            if (Directory.Exists(emplacements.Dossier)
                && MessageBox.Show(this, Textes.T("Retirer aussi l'application BelvoBex de ce PC (avec ses raccourcis) ?"),
                    "BelvoBex", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The goodbye box comes before Retirer runs. fermetureVoulue is set before
                // Shutdown so the close is treated as wanted.
                MessageBox.Show(this, Textes.T("BelvoBex est désinstallé de ce PC."), "BelvoBex", MessageBoxButton.OK, MessageBoxImage.Information);
                InstallationApplication.Retirer(emplacements, Environment.ProcessPath);
                fermetureVoulue = true;
                Application.Current.Shutdown();
            }
            return Task.CompletedTask;
        });

    // Changer de langue rouvre la fenêtre au même endroit, sur la même page.
    private void LangueChoisie(object sender, SelectionChangedEventArgs e)
    {
        // Ignored until langueEnPlace is set, when the item has no string tag, or when the
        // language is already the current one, so reselecting it reopens nothing.
        if (!langueEnPlace || ChoixLangue.SelectedItem is not ComboBoxItem choix || choix.Tag is not string langue || langue == App.ChoixLangue)
            return;
        App.ChangerLangue(langue);
        // The new window reuses the same portail and signed-in email, and is placed at the same
        // position and size.
        MainWindow fenetre = new(portail, emailConnecte)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = Left,
            Top = Top,
            Width = Width,
            Height = Height,
        };
        // Whichever of these four pages is checked is checked again in the new window.
        if (NavInstallation.IsChecked.GetValueOrDefault()) fenetre.NavInstallation.IsChecked = true;
        if (NavAide.IsChecked.GetValueOrDefault()) fenetre.NavAide.IsChecked = true;
        if (NavBibliotheque.IsChecked.GetValueOrDefault()) fenetre.NavBibliotheque.IsChecked = true;
        if (NavNouveautes.IsChecked.GetValueOrDefault()) fenetre.NavNouveautes.IsChecked = true;
        // The new window becomes the application's main window before this one closes.
        // fermetureVoulue marks the close as wanted.
        Application.Current.MainWindow = fenetre;
        fenetre.Show();
        fermetureVoulue = true;
        Close();
    }

    internal void OuvrirPage(string page)
    {
        // Unknown page names change nothing.
        switch (page)
        {
            case "installation":
                NavInstallation.IsChecked = true;
                break;
            case "aide":
                NavAide.IsChecked = true;
                break;
            case "licence":
                NavLicence.IsChecked = true;
                break;
            case "bibliotheque":
                NavBibliotheque.IsChecked = true;
                break;
            case "nouveautes":
                NavNouveautes.IsChecked = true;
                break;
        }
    }
}
