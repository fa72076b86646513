/*
 * Drives the account, licence and diagnostic parts of the main window: it shows the last X-Plane
 * check, lists the local logs, and zips and sends them with attached screenshots through the
 * connected portal account. It also shows this PC's licence state, and handles sign-in, the saved
 * session, account creation, licence keys and the tester update channel. Sign-in and session
 * resume both end in MontrerConnecte, which loads the licences, then the profile, then possibly
 * the trial version. The methods share the window's fields: portail, session, captures, licences,
 * testeur and emailConnecte. Most user actions run through Agir, so errors not caught here go to
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using BelvoBex.Licence;
using Controles = System.Windows.Controls;

namespace BelvoBex.App;

public partial class MainWindow : Window
{
    /// Le résultat du dernier contrôle de X-Plane.
    private void AfficherBilan(Bilan bilan)
    {
        // The list is cleared first, so each call replaces the previous bilan instead of appending
        // to it.
        ListeBilan.Children.Clear();
        foreach (var point in bilan.Points)
        {
            // Each point becomes one row: a 10-pixel dot docked left, then the title and the
            // wrapped detail stacked beside it. The dot's brush follows Etat: Bon gives Vert,
            // Attention gives Orange, and any other state gives TexteDoux.
            var ligne = new Controles.DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            var puce = new System.Windows.Shapes.Ellipse
            {
                Width = 10, Height = 10, Margin = new Thickness(0, 5, 10, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Fill = (Brush)FindResource(point.Etat switch
                {
                    EtatPoint.Bon => "Vert",
                    EtatPoint.Attention => "Orange",
                    _ => "TexteDoux",
                }),
            };
            Controles.DockPanel.SetDock(puce, Controles.Dock.Left);
            ligne.Children.Add(puce);

            var texte = new Controles.StackPanel();
            texte.Children.Add(new Controles.TextBlock { Text = point.Titre, FontWeight = FontWeights.SemiBold });
            texte.Children.Add(new Controles.TextBlock
            {
                Text = point.Detail, Style = (Style)FindResource("Doux"), TextWrapping = TextWrapping.Wrap,
            });
            ligne.Children.Add(texte);
            ListeBilan.Children.Add(ligne);
        }

        // One chained assignment sets all three flight controls: they are shown only when
        // LancementLu is true. Their texts are still filled below while hidden.
        TitreVol.Visibility = TexteVol.Visibility = EffetsVol.Visibility = bilan.LancementLu
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Effets and Meteo are joined with commas, and the weather sentence is added only when
        // Meteo has entries. Example: Effets ["pluie"] and an empty Meteo give just "Effets vus :
        // pluie.".
        if (bilan.Vol is { } vol)
        {
            TexteVol.Text = BilanXPlane.Resume(vol);
            EffetsVol.Text = (vol.Effets.Count > 0
                ? Textes.T("Effets vus : {0}.", string.Join(", ", vol.Effets))
                : Textes.T("Aucun effet vu pendant le vol."))
                + (vol.Meteo.Count > 0 ? " " + Textes.T("Météo vue : {0}.", string.Join(", ", vol.Meteo)) : "");
        }
        else
        {
            // No measured flight: the effects line is emptied so an older flight's effects do not
            // stay on screen.
            TexteVol.Text = Textes.T(
                "Aucun vol mesuré : le plugin n'a pas tourné une minute entière au dernier lancement.");
            EffetsVol.Text = "";
        }
    }

    /// <summary>
    /// Les journaux sur ce PC : ce que le diagnostic envoie.
    /// </summary>
    private void ActualiserJournal()
    {
        // Without an X-Plane folder, the send button is disabled and the text points to the
        // Installation page.
        if (XPlane is not { } racine)
        {
            PiecesJournal.Text = Textes.T("Choisis le dossier de X-Plane (page Installation).");
            BoutonJournal.IsEnabled = false;
            return;
        }

        var pieces = JournalPc.Pieces(racine);
        // The send button is enabled only when at least one log is found. Each log takes one line
        // with its name and size.
        BoutonJournal.IsEnabled = pieces.Count > 0;
        PiecesJournal.Text = pieces.Count == 0
            ? Textes.T("Aucun journal dans ce dossier de X-Plane : lance X-Plane une fois, puis reviens ici.")
            : string.Join("\n", pieces.Select(p => $"{p.Nom} — {Taille(p.Octets)}"));
    }

    /// <summary>
    /// From 1,048,576 bytes up, the size is shown in MB with one decimal in the current culture.
    /// Below that it is shown in KB rounded up, never less than 1. Examples: 1500 bytes gives
    /// (1500+1023)/1024 = 2 Ko, 0 bytes gives 1 Ko, and 3,145,728 bytes gives 3.0 Mo.
    /// </summary>
    private static string Taille(long octets) => octets >= 1_048_576
        ? Textes.T("{0} Mo", (octets / 1024.0 / 1024.0).ToString("0.0", CultureInfo.CurrentCulture))
        : Textes.T("{0} Ko", Math.Max(1L, (octets + 1023) / 1024));

    /// <summary>
    /// Les journaux de X-Plane, emballés avec le résumé et les captures jointes, puis envoyés
    /// avec le compte connecté.
    /// </summary>
    private async void EnvoyerJournal(object sender, RoutedEventArgs e) => await Agir(async () =>
    {
        // The checks run in order: account token, then X-Plane folder, then logs present. Each
        // failure shows an error and stops before any summary or zip is built.
        if (portail.Jeton is null)
        {
            Afficher(Textes.T("Connecte-toi d'abord (page Licence) : le journal part avec ton compte."), true);
            return;
        }
        if (XPlane is not { } racine)
        {
            Afficher(Textes.T("Choisis le dossier de X-Plane (page Installation)."), true);
            return;
        }
        var pieces = JournalPc.Pieces(racine);
        if (pieces.Count == 0)
        {
            Afficher(Textes.T(
                "Aucun journal dans ce dossier de X-Plane : lance X-Plane une fois, puis reviens ici."), true);
            return;
        }
        // The message is trimmed. The X-Plane version may be null; it is sent to the portal as an
        // empty string.
        var message = MessageJournal.Text.Trim();
        var version = JournalPc.VersionXPlane(racine);
        // ToList takes a copy of the captures, so a screenshot added or removed during the awaits
        // below does not change what is zipped.
        var jointes = captures.ToList();

        // Les droits de X-Plane : réglage de l'exécutable, élévation de cette application,
        // raccourci lancé en administrateur.
        var droits = JournalPc.Droits(
            Administrateur.ReglageExe(Path.Combine(racine, "X-Plane.exe")),
            Administrateur.ApplicationElevee,
            Raccourcis.VersLeLanceurEnAdministrateur(racine));
        // The summary gathers the app version, the system, the machine name, the X-Plane folder
        // and version, the user's message, the current UTC time, the attached captures and the
        // rights found above.
        var resume = JournalPc.Resume(
            Configuration.Version, Systeme(), Environment.MachineName, racine, version, message,
            DateTimeOffset.UtcNow, jointes, droits);

        // Zipping runs on a thread-pool thread so the window stays responsive while large logs are
        // packed.
        var zip = await Task.Run(() => JournalPc.Zip(pieces, resume, JournalPc.LogOctetsMax, jointes));
        // Zip receives LogOctetsMax (20 MiB), but the finished archive is still refused above
        // ZipOctetsMax (24 MiB). Removing captures is the only thing the user can do about that, so
        // the message only suggests it when some are attached.
        if (zip.Length > JournalPc.ZipOctetsMax)
        {
            Afficher(jointes.Count > 0
                ? Textes.T("Le journal est trop gros pour être envoyé : retire des captures.")
                : Textes.T("Le journal est trop gros pour être envoyé."), true);
            return;
        }

        // The message, the captures and their list are cleared only after the portal call returns.
        // If it throws, these lines are skipped and everything stays in place for another try.
        var (reponse, reference) = await portail.EnvoyerJournal(
            zip, message, Configuration.Version, version ?? "", Environment.MachineName);
        MessageJournal.Clear();
        captures.Clear();
        ActualiserCaptures();
        Afficher(Textes.T("{0} Référence : {1}.", reponse, reference), false);
    });

    /// <summary>Les captures jointes au journal : à joindre, retirer, et rejeter quand elles ne sont pas des images.</summary>
    private async void AjouterCaptures(object sender, RoutedEventArgs e)
    {
        // The filter is built from CaptureJpeg.Extensions, each prefixed with "*" and joined with
        // ";". For example, ".png" and ".jpg" give "*.png;*.jpg".
        var choix = new OpenFileDialog
        {
            Title = Textes.T("Ajouter des captures…"),
            Filter = Textes.T("Images") + "|" + string.Join(";", CaptureJpeg.Extensions.Select(x => "*" + x)),
            Multiselect = true,
        };
        // The dialog opens in X-Plane's Output/screenshots folder when that folder exists.
        if (XPlane is { } racine && Directory.Exists(Path.Combine(racine, "Output", "screenshots")))
            choix.InitialDirectory = Path.Combine(racine, "Output", "screenshots");
        // ShowDialog returns a nullable bool, so only an explicit true adds files. A cancel does
        // nothing.
        if (choix.ShowDialog(this) == true)
            await Agir(() => JoindreCaptures(choix.FileNames));
    }

    private void SurvolCaptures(object sender, DragEventArgs e)
    {
        // Only file drops get the Copy effect and are marked handled; other data leaves the event
        // untouched.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    private async void DeposerCaptures(object sender, DragEventArgs e)
    {
        // A drop that does not carry a string array of paths is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] fichiers) return;
        e.Handled = true;
        await Agir(() => JoindreCaptures(fichiers));
    }

    /// <summary>
    /// Joint jusqu'à six captures, converties en JPEG ; les fichiers illisibles sont signalés.
    /// </summary>
    private async Task JoindreCaptures(IEnumerable<string> fichiers)
    {
        // Rejected names are collected for a single message at the end. deTrop records that the
        // limit stopped the loop.
        var refusees = new List<string>();
        var deTrop = false;
        foreach (var fichier in fichiers)
        {
            // The image test comes before the limit test. A non-image met before the limit is
            // reached is still reported as refused.
            if (!CaptureJpeg.EstImage(fichier))
            {
                refusees.Add(Path.GetFileName(fichier));
                continue;
            }
            // Once captures holds CapturesMax items, the loop stops. Remaining files are not
            // examined, so later non-images are not reported either.
            if (captures.Count >= JournalPc.CapturesMax)
            {
                deTrop = true;
                break;
            }
            try
            {
                var nom = Path.GetFileName(fichier);
                // Conversion to JPEG, capped at CaptureCoteMax, runs off the UI thread. The Add
                // happens after the await, back in this method.
                var jpeg = await Task.Run(() => CaptureJpeg.Convertir(fichier, JournalPc.CaptureCoteMax));
                captures.Add(new CaptureJointe(nom, jpeg));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or NotSupportedException or ArgumentException or InvalidOperationException)
            {
                // Only the listed read and conversion errors turn the file into a refused name.
                // Any other exception leaves this method and reaches Agir.
                refusees.Add(Path.GetFileName(fichier));
            }
        }
        ActualiserCaptures();
        // The refusal message takes precedence: when files were both refused and left over, only
        // the refusal is shown.
        if (refusees.Count > 0)
            Afficher(Textes.T("Pas une image lisible : {0}.", string.Join(", ", refusees)), true);
        else if (deTrop)
            Afficher(Textes.T("{0} captures au plus : les autres ne sont pas jointes.", JournalPc.CapturesMax), true);
    }

    /// <summary>Les captures jointes sous forme d'image : la preuve visible, pas un nom de fichier.</summary>
    private void ActualiserCaptures()
    {
        // The rows are rebuilt from scratch from captures on every call.
        ListeCaptures.Children.Clear();
        foreach (var capture in captures)
        {
            var ligne = new Controles.DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var retirer = new Controles.Button
            {
                Style = (Style)FindResource("Lien"), Content = Textes.T("Retirer"),
                Margin = new Thickness(12, 0, 0, 0),
            };
            // Each Retirer handler keeps its own capture in the closure, removes that object and
            // rebuilds the list.
            retirer.Click += (_, _) => { captures.Remove(capture); ActualiserCaptures(); };
            Controles.DockPanel.SetDock(retirer, Controles.Dock.Right);
            ligne.Children.Add(retirer);
            var vignette = new Controles.Image
            {
                Source = Vignette(capture.Jpeg),
                Height = 40,
                Margin = new Thickness(0, 0, 10, 0),
            };
            Controles.DockPanel.SetDock(vignette, Controles.Dock.Left);
            ligne.Children.Add(vignette);
            ligne.Children.Add(new Controles.TextBlock
            {
                Text = capture.Nom + " — " + Taille(capture.Jpeg.Length),
                FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            });
            ListeCaptures.Children.Add(ligne);
        }
        // The add button is disabled once CapturesMax screenshots are attached, matching the limit
        // in JoindreCaptures.
        BoutonCaptures.IsEnabled = captures.Count < JournalPc.CapturesMax;
    }

    /// <summary>
    /// The thumbnail is decoded at 80 pixels high, twice its 40-pixel display height. OnLoad reads
    /// the whole stream during EndInit, and Freeze makes the bitmap read-only.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage Vignette(byte[] jpeg)
    {
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.StreamSource = new MemoryStream(jpeg);
        image.DecodePixelHeight = 80;
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>La vérification dans le dossier de X-Plane, ou rien s'il n'y est pas.</summary>
    private ResultatVerification? VerificationLocale() =>
        XPlane is { } racine
            ? PlusieursXPlane.VerifierIci(racine, TousLesXPlane, VerifierFichier)
            : null;

    /// <summary>
    /// A null key becomes an empty string. Each check uses the current UTC time, so the result can
    /// change between calls.
    /// </summary>
    private ResultatVerification VerifierFichier(string fichier, string? cle) =>
        VerificationLicence.Verifier(fichier, cle ?? "", empreinte, Configuration.ClePubliquePem, DateTimeOffset.UtcNow);

    /// <summary>
    /// Keeps only the licence content from the check, which the refusal list uses.
    /// </summary>
    private ContenuLicence? ContenuDe(string fichier, string? cle) =>
        VerifierFichier(fichier, cle).Contenu;

    /// <summary>
    /// Without an X-Plane folder, the indicator turns orange and pcActive becomes false. Otherwise
    /// Valide gives Vert, Avertissement gives Orange and any other state gives Rouge.
    /// </summary>
    private void ActualiserPc()
    {
        var resultat = VerificationLocale();
        if (resultat is null)
        {
            Voyant.Fill = (Brush)FindResource("Orange");
            EtatPc.Text = Textes.T("Choisis le dossier de X-Plane (page Installation).");
            DetailPc.Text = "";
            pcActive = false;
            ActualiserAchat();
            return;
        }
        var activee = resultat.Etat == EtatLicence.Valide;
        // pcActive is set before ActualiserAchat so the purchase view reads the new state.
        pcActive = activee;
        ActualiserAchat();
        Voyant.Fill = (Brush)FindResource(activee ? "Vert"
            : resultat.Etat == EtatLicence.Avertissement ? "Orange" : "Rouge");
        EtatPc.Text = activee
            ? Textes.T("Activé — BelvoBex fonctionne sur ce PC ({0}).", Environment.MachineName)
            : VerificationLicence.Message(resultat.Etat);
        // Contenu is assumed present whenever the state is Ok. Expire is in Unix seconds. The date
        // pattern goes through Textes.T so each language picks its own order, and it is formatted
        // with the invariant culture.
        DetailPc.Text = activee
            ? Textes.T("Licence vérifiée jusqu'au {0} ; elle se renouvelle seule tant que ce PC se connecte à Internet.",
                DateTimeOffset.FromUnixTimeSeconds(resultat.Contenu!.Expire).LocalDateTime.ToString(Textes.T("dd/MM/yyyy"), CultureInfo.InvariantCulture))
            : Textes.T("Empreinte de ce PC : {0}…", empreinte[..12]);
    }

    // ----- Compte -----

    private string EmailSaisi() => Email.Text.Trim();

    /// <summary>
    /// The second-factor code is sent only when its zone is visible; otherwise null goes to the
    /// portal.
    /// </summary>
    private async void SeConnecter(object sender, RoutedEventArgs e)
    {
        await Agir(async () =>
        {
            // Both the email and the password are required before the portal is called.
            if (EmailSaisi().Length == 0 || MotDePasse.Password.Length == 0)
            {
                Afficher(Textes.T("Entre ton adresse e-mail et ton mot de passe."), true);
                return;
            }
            try
            {
                await portail.Connecter(EmailSaisi(), MotDePasse.Password,
                    ZoneCode.Visibility == Visibility.Visible ? CodeSecondFacteur.Text : null);
            }
            catch (RefusPortail ex) when (ex.Code is "DoubleAuthentification" or "CodeIncorrect")
            {
                // When a second factor is required or the code is wrong, the code zone is shown,
                // emptied and focused, so the next click sends a code. Only CodeIncorrect is shown
                // as an error.
                ZoneCode.Visibility = Visibility.Visible;
                CodeSecondFacteur.Clear();
                CodeSecondFacteur.Focus();
                Afficher(ex.Message, ex.Code == "CodeIncorrect");
                return;
            }
            // After success, the password and code are cleared and the zone hidden before the
            // session is saved and the account shown.
            MotDePasse.Clear();
            CodeSecondFacteur.Clear();
            ZoneCode.Visibility = Visibility.Collapsed;
            GarderSession(EmailSaisi());
            await MontrerConnecte(EmailSaisi());
            // Calls the message-close handler directly to clear any earlier sign-in message.
            FermerMessage(this, new RoutedEventArgs());
        });
    }

    /// <summary>
    /// Garde l'accès au compte pour la prochaine ouverture ; une erreur d'écriture est ignorée.
    /// </summary>
    private void GarderSession(string email)
    {
        // Nothing is stored without a renewal token. Write and encryption errors are swallowed so
        // that sign-in still succeeds.
        if (portail.JetonRenouvellement is not { } jeton) return;
        try { session.Enregistrer(email, jeton); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) { }
    }

    /// <summary>
    /// Reprend la session gardée par ce compte Windows. Un accès refusé oublie le fichier :
    /// le portail l'a déjà annulé, et le garder enverrait au même refus à chaque démarrage.
    /// </summary>
    private async Task ReprendreSession()
    {
        // No session is resumed when App.Capture is set.
        if (App.Capture) return;
        // The tuple pattern unpacks the saved account and token. Nothing saved means nothing to
        // resume.
        if (session.Lire() is not (var compte, var jeton)) return;
        try
        {
            // After a successful resume, GarderSession saves the portal's current renewal token
            // again under the same account.
            await portail.ReprendreSession(jeton);
            GarderSession(compte);
            await Agir(() => MontrerConnecte(compte));
        }
        catch (RefusPortail ex) when (ex.Statut == System.Net.HttpStatusCode.Unauthorized)
        {
            // Only a 401 refusal forgets the file. This catch is tried first; the next one also
            // matches other RefusPortail cases and keeps the session.
            session.Oublier();
        }
        catch (Exception ex) when (ex is RefusPortail or HttpRequestException or TaskCanceledException or JsonException)
        {
            // Portail injoignable : la session reste gardée pour le prochain démarrage.
        }
    }

    /// <summary>
    /// Switches the view to the connected card, then loads the licences and the profile. The
    /// library reloads only when its navigation button is checked.
    /// </summary>
    private async Task MontrerConnecte(string compte)
    {
        emailConnecte = compte;
        CarteConnexion.Visibility = Visibility.Collapsed;
        Connecte.Visibility = Visibility.Visible;
        CompteConnecte.Text = compte;
        await ChargerLicences();
        if (NavBibliotheque.IsChecked == true)
            await ChargerBibliotheque();
    }

    private async void CreerCompte(object sender, RoutedEventArgs e)
    {
        await Agir(async () =>
        {
            if (EmailSaisi().Length == 0 || MotDePasse.Password.Length == 0)
            {
                Afficher(Textes.T("Entre ton adresse e-mail et un mot de passe (10 caractères au moins)."), true);
                return;
            }
            // A refusal is shown as a plain message, not an error, and nothing more happens.
            var (message, connecte) = await portail.CreerEtConnecter(EmailSaisi(), MotDePasse.Password);
            if (!connecte) // Le message dit pourquoi le compte n'a pas été créé.
            { Afficher(message, false); return; }

            MotDePasse.Clear();
            GarderSession(EmailSaisi());
            await MontrerConnecte(EmailSaisi());
            // After creation, the confirmation card stays visible because the PC cannot be
            // activated until the email link is opened.
            MontrerConfirmation(true);
            Afficher(MessageCompteCree(), false);
        });
    }

    private static string MessageCompteCree() => Textes.T(
        "Compte créé : tu es connecté. Ajoute ta clé ; pour activer ce PC, ouvre d'abord le lien "
        + "de l'e-mail de confirmation (inutile de te connecter sur le site).");

    private void MontrerConfirmation(bool montrer) =>
        CarteConfirmation.Visibility = montrer ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Uses the connected account, not the typed email. With no account connected, nothing happens.
    /// </summary>
    private async void RenvoyerConfirmationConnecte(object sender, RoutedEventArgs e)
    {
        await Agir(async () =>
        {
            if (emailConnecte is { } compte)
                Afficher(await portail.RenvoyerConfirmation(compte), false);
        });
    }

    private async void MotDePasseOublie(object sender, RoutedEventArgs e)
    {
        await Agir(async () =>
        {
            if (EmailSaisi().Length == 0)
            { Afficher(Textes.T("Entre d'abord ton adresse e-mail."), true); return; }
            // Both email actions use the typed address, so the user can use them without signing
            // in.
            Afficher(await portail.MotDePasseOublie(EmailSaisi()), false);
        });
    }

    private async void RenvoyerConfirmation(object sender, RoutedEventArgs e)
    {
        await Agir(async () =>
        {
            if (EmailSaisi().Length == 0)
            { Afficher(Textes.T("Entre d'abord ton adresse e-mail."), true); return; }
            Afficher(await portail.RenvoyerConfirmation(EmailSaisi()), false);
        });
    }

    private void SeDeconnecter(object sender, RoutedEventArgs e)
    {
        // The portal token and the saved session go first, so a restart cannot resume the account.
        portail.Deconnecter();
        session.Oublier();
        emailConnecte = null;
        licences.Clear();
        ActualiserAchat();
        // Le statut et les partages sont liés au compte : ils sont oubliés avec lui.
        testeur = false;
        // With testeur now false, ActualiserEssai hides the trial zone.
        ActualiserEssai();
        pseudo = null;
        mesPartages.Clear();
        avionsPartages.Clear();
        // The library is redrawn after both share lists are emptied.
        AfficherBibliotheque();
        ZoneCode.Visibility = Visibility.Collapsed;
        MontrerConfirmation(false);
        Connecte.Visibility = Visibility.Collapsed;
        CarteConnexion.Visibility = Visibility.Visible;
    }

    // ----- Licences -----

    private async void AjouterCle(object sender, RoutedEventArgs e)
    {
        await Agir(async () =>
        {
            // Normaliser returns null for a key that does not fit the format; the portal is not
            // called then.
            var cle = Cles.Normaliser(NouvelleCle.Text);
            if (cle is null)
            {
                Afficher(Textes.T("Cette clé n'a pas le bon format : VE-XXXXX-XXXXX-XXXXX-XXXXX."), true);
                return;
            }
            // Success is judged by the licence count growing after the reload. The portal's reply
            // is shown either way.
            var avant = licences.Count;
            var reponse = await portail.AjouterCle(cle);
            Afficher(reponse, false);
            NouvelleCle.Clear();
            await ChargerLicences();
            if (licences.Count > avant)
            {
                ajoutCleDemande = false;
                AfficherLicences();
            }
        });
    }

    private void MontrerAjoutCle(object sender, RoutedEventArgs e)
    {
        // ajoutCleDemande keeps the add-key card open even when licences exist.
        ajoutCleDemande = true;
        AfficherLicences();
        NouvelleCle.Focus();
    }

    private async Task ChargerLicences()
    {
        // The licences are replaced and displayed before the profile is loaded, so the trial state
        // follows the list.
        licences = await portail.Licences();
        AfficherLicences();
        await ChargerProfil();
    }

    /// Le statut testeur du compte, lu à chaque chargement des licences pour proposer les
    /// versions d'essai.
    private async Task ChargerProfil()
    {
        try
        {
            // A portal failure leaves testeur false and does not touch the channel saved in
            // X-Plane.
            var profil = await portail.Profil();
            testeur = profil.Testeur;
        }
        catch (Exception ex) when (ex is RefusPortail or HttpRequestException or TaskCanceledException or JsonException)
        {
            // Injoignable : pas de statut testeur, et le canal choisi dans X-Plane n'est pas touché.
            testeur = false;
            ActualiserEssai();
            return;
        }

        // Un compte sans statut reçoit le canal stable, quoi que X-Plane ait gardé avant.
        if (!testeur && XPlane is { } racine
            && CanalMisesAJour.EssaiChoisi(Installation.DossierPlugin(racine)))
            try { CanalMisesAJour.Choisir(Installation.DossierPlugin(racine), false); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // The zone is refreshed after any channel reset. A version check runs only for a tester on
        // the trial channel.
        ActualiserEssai();
        if (EssaiChoisi()) await ChercherVersion();
    }

    /// <summary>
    /// True only for a tester whose X-Plane plugin folder has the trial channel chosen.
    /// </summary>
    private bool EssaiChoisi() =>
        testeur && XPlane is { } racine && CanalMisesAJour.EssaiChoisi(Installation.DossierPlugin(racine));

    private void ActualiserEssai()
    {
        // The trial zone appears only for a tester whose plugin folder exists. It shows the
        // current channel and the opposite action.
        var dossier = XPlane is { } racine ? Installation.DossierPlugin(racine) : null;
        var visible = testeur && dossier is not null && Directory.Exists(dossier);
        ZoneEssai.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) return;

        var essai = CanalMisesAJour.EssaiChoisi(dossier!);
        EtatEssai.Text = essai
            ? Textes.T("Tu es testeur : ce X-Plane reçoit les versions d'essai. Elles arrivent avant "
                + "tout le monde et peuvent encore avoir des défauts ; le plugin suit ce choix dans X-Plane.")
            : Textes.T("Tu es testeur : ce X-Plane reçoit les versions stables.");
        BoutonEssai.Content = essai
            ? Textes.T("Revenir aux versions stables")
            : Textes.T("Recevoir les versions d'essai");
    }

    private async void BasculerEssai(object sender, RoutedEventArgs e)
    {
        // Flips the saved channel. A write error is shown but the view is still refreshed.
        if (XPlane is not { } racine) return;
        var dossier = Installation.DossierPlugin(racine);
        try { CanalMisesAJour.Choisir(dossier, !CanalMisesAJour.EssaiChoisi(dossier)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Afficher(Erreurs.Message(ex), true); }
        ActualiserEssai();
        // The previous offer and its banner are dropped before searching again, so an offer from
        // the other channel is not shown.
        offre = null;
        BandeauVersion.Visibility = Visibility.Collapsed;
        await ChercherVersion();
    }

    private void AfficherLicences()
    {
        // The rebuild refreshes the purchase state, then shows the empty-list notice and the add
        // card.
        ActualiserAchat();
        ListeLicences.Items.Clear();
        AucuneLicence.Visibility = licences.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Sans licence, la carte d'ajout reste ouverte ; sinon un lien la fait apparaître.
        var ajoutVisible = licences.Count == 0 || ajoutCleDemande;
        CarteAjouterCle.Visibility = ajoutVisible ? Visibility.Visible : Visibility.Collapsed;
        LienAutreCle.Visibility = ajoutVisible ? Visibility.Collapsed : Visibility.Visible;
        // The valid and refused licences are computed once across all X-Plane installs and passed
        // to every card.
        var valides = PlusieursXPlane.LicencesIci(TousLesXPlane, VerifierFichier);
        var refusees = PlusieursXPlane.Refusees(TousLesXPlane, ContenuDe);
        foreach (var licence in licences)
            ListeLicences.Items.Add(Carte(licence, valides, refusees));
    }
}
