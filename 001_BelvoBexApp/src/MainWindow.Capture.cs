/*
 * Puts the window into one named screen state: each page string checks a navigation tab and fills
 * the window's shared fields (captures, nouveautes, mesAvions, suivi, licences and others) with
 * fixed values. It then calls the display method that reads those fields. Within each branch,
 * fields are assigned before AfficherNouveautes, AfficherBibliotheque, AfficherSuivi or
 * AfficherLicences runs. Layout is forced before any scroll so that target positions exist. A page
 * string that matches no test changes nothing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelvoBex.Licence;

namespace BelvoBex.App;

public partial class MainWindow : Window
{
    /// <summary>Montre le bon écran.</summary>
    internal void ModeCapture(string page)
    {
        // "installation" is tested apart from the else-if chain below, so it only checks its tab
        // and then matches none of the later branches.
        if (page == "installation")
        {
            NavInstallation.IsChecked = true;
        }

        if (page is "verification" or "verification-vol")
        {
            NavAide.IsChecked = true;
            // The report is read and drawn only when XPlane holds a value; otherwise this branch
            // just checks the tab.
            if (XPlane is { } xplane)
            {
                AfficherBilan(BilanXPlane.Lire(xplane, Configuration.Version, true));
            }

            if (page == "verification-vol")
            {
                // Le défilement vers les effets simulés attend que l'écran
                // soit mis en page.
                UpdateLayout();
                EffetsVol.BringIntoView();
                // A second layout pass applies the scroll that BringIntoView asked for before the
                // method returns.
                UpdateLayout();
            }
        }
        else if (page == "aide")
        {
            NavAide.IsChecked = true;
            // The journal message follows the current interface language, French or English.
            MessageJournal.Text = Licence.Textes.Langue == Licence.Langue.Francais
                ? "X-Plane s'est fermé tout seul au décollage, sous la pluie, avec le 777."
                : "X-Plane closed by itself at take-off, in the rain, with the 777.";
            // Each tuple is a file name plus the top and bottom hex colours of a sky gradient; one
            // image is drawn per tuple, so every call adds two attachments.
            foreach ((string nom, string haut, string bas) in new[]
            {
                ("X-Plane_777_pluie_LFPO.png", "#0B1E33", "#2A3F55"),
                ("X-Plane_777_decollage.png", "#1B3550", "#6B7F8F"),
            })
            {
                DrawingVisual dessin = new();
                using (DrawingContext dc = dessin.RenderOpen())
                {
                    // At an angle of 90 the gradient runs vertically, with the first colour at the
                    // top and the second at the bottom.
                    LinearGradientBrush ciel = new(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(haut),
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(bas), 90);
                    dc.DrawRectangle(ciel, null, new Rect(0, 0, 640, 360));
                    // The black band covers y 250 to 360, the lowest 110 pixels of the 640×360
                    // frame.
                    dc.DrawRectangle(System.Windows.Media.Brushes.Black, null, new Rect(0, 250, 640, 110));
                    // Le sillage des phares d'atterrissage dans la pluie.
                    for (int i = 0; i < 9; i++)
                    {
                        // The dots move right and upward while shrinking: i = 0 gives centre (120,
                        // 300) with radius 4, and i = 8 gives (520, 268) with radius 1.6.
                        dc.DrawEllipse(System.Windows.Media.Brushes.Gold, null, new Point(120 + i * 50, 300 - i * 4), 4 - i * 0.3, 4 - i * 0.3);
                    }
                }

                // The bitmap size matches the drawn rectangle, and at 96 dpi one drawing unit
                // equals one pixel.
                RenderTargetBitmap image = new(640, 360, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                image.Render(dessin);
                var encodeur = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 85 };
                encodeur.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
                // The stream is disposed at the end of each iteration, and ToArray copies its
                // bytes into the attachment before that.
                using var flux = new MemoryStream();
                encodeur.Save(flux);
                // Nothing here clears captures, so calling this page again appends two more
                // attachments.
                captures.Add(new CaptureJointe(nom, flux.ToArray()));
            }

            // The attachment list on screen is redrawn only after both images are added.
            ActualiserCaptures();
        }
        else if (page == "nouveautes")
        {
            NavNouveautes.IsChecked = true;
            // The first entry carries Configuration.Version, so it always shows the running
            // version. The other two carry fixed version strings.
            nouveautes =
            [
                new(Configuration.Version, "stable", new DateTimeOffset(2026, 10, 18, 22, 1, 31, TimeSpan.Zero),
                    "Nuages éclairés par les villes : leur couleur est celle que voit un œil habitué à la nuit, moins orange sous un ciel couvert, avec la même luminosité.",
                    "Clouds lit by cities: their colour is the one an eye used to the night sees, less orange under an overcast sky, with the same brightness."),
                new("0.5.1", "stable", new DateTimeOffset(2026, 10, 18, 6, 41, 0, TimeSpan.Zero),
                    "Plus léger la nuit sous la pluie et dans le brouillard : les gouttes éclairées par les feux de l'aéroport et les halos au sol demandent moins de calcul, sans changement visible.",
                    "Lighter at night in rain and fog: the drops lit by airport lights and the ground halos need less computing, with no visible change."),
                new("0.5.0", "stable", new DateTimeOffset(2026, 10, 16, 16, 41, 0, TimeSpan.Zero),
                    "Halos au sol des feux d'aéroport, la nuit dans la brume et le brouillard : ils reviennent, allumés par défaut.",
                    "Ground halos of airport lights, at night in haze and fog: they are back, on by default."),
            ];
            AfficherNouveautes();
        }
        else if (page is "bibliotheque" or "bibliotheque-trouver" or "bibliotheque-presets" or "bibliotheque-avions")
        {
            NavBibliotheque.IsChecked = true;
            apercuBibliotheque = true;
            // With a simulator known, the root comes from SauvegardeReglages; otherwise a fixed
            // drive path is used. Either way it prefixes the full path of each aircraft below.
            string racine = XPlane is { } xplane ? SauvegardeReglages.Racine(xplane) : "D:/X-Plane 12";
            pseudo = "Pilote972";
            mesAvions =
            [
                new("777-300ER_xp12.acf", racine + "/Aircraft/FF 777/777-300ER_xp12.acf", "Aircraft/FF 777/777-300ER_xp12.acf", 12, 6, true),
                new("b738.acf", racine + "/Aircraft/Laminar Research/Boeing 737-800/b738.acf", "Aircraft/Laminar Research/Boeing 737-800/b738.acf", 5, 0, false),
                new("Q4XP.acf", racine + "/Aircraft/FlyJSim Q4XP/Q4XP.acf", "Aircraft/FlyJSim Q4XP/Q4XP.acf", 0, 4, true),
            ];
            // This flag is computed once and picks the French or English text for every shared
            // item and preset below.
            bool fr = Licence.Textes.Langue == Licence.Langue.Francais;
            mesPartages =
            [
                new("a1", "Pilote972", "777-300ER_xp12.acf", "Aircraft/FF 777", fr ? "Phares calés de nuit à Orly" : "Landing lights set at night at Orly",
                    12, 37, DateTime.UtcNow.AddDays(-3), true, false, "publie", 6),
            ];
            // Only b738.acf appears both here and in avionsPartages, so the lists overlap on one
            // aircraft.
            avionsInstalles = ["Aircraft/Laminar Research/Airbus A330-300/A330.acf", "Aircraft/Laminar Research/Boeing 737-800/b738.acf"];
            avionsPartages =
            [
                new("b738.acf", 3),
                new("A330.acf", 1),
                new("ToLiss321.acf", 4),
            ];
            // avionOuvert names the same file as every entry in partagesOuverts, so the opened
            // aircraft and its list of shares agree.
            avionOuvert = "b738.acf";
            partagesOuverts =
            [
                new("b1", "Tropic_Wings", "b738.acf", "Aircraft/Laminar Research/Boeing 737-800", fr ? "Phares de roulage plus bas, strobes recentrés sur les saumons, faisceau plus court." : "Lower taxi lights, strobes centred on the wingtips, shorter beam.",
                    9, 214, DateTime.UtcNow.AddDays(-12), false, false, "publie", 5),
                new("b3", "Nuit_Antilles", "b738.acf", "", fr ? "Halos plus doux, gouttes des feux marquées." : "Softer halos, strong drops from the lights.",
                    0, 31, DateTime.UtcNow.AddDays(-1), false, false, "publie", 4),
                new("b2", "CDG Spotter", "b738.acf", "Aircraft/Laminar Research/Boeing 737-800", "",
                    6, 58, DateTime.UtcNow.AddDays(-30), false, true, "publie", 0),
            ];
            mesPresets =
            [
                new("p1", "Pilote972", fr ? "Nuit tropicale" : "Tropical night", fr ? "Orages de la Martinique, halos doux, gouttes marquées." : "Martinique thunderstorms, soft halos, strong drops.", 38, 41, "0.11.1", DateTime.UtcNow.AddDays(-2), true, false),
            ];
            // Preset p1 appears both here and in mesPresets, so the user's own preset is also part
            // of the general list.
            presets =
            [
                new("p2", "Tropic_Wings", fr ? "Brume d'aube" : "Dawn haze", fr ? "Pour les départs dans la brume : faisceau plus long, halos au sol plus forts." : "For departures in haze: longer beam, stronger ground halos.", 38, 512, "0.11.1", DateTime.UtcNow.AddDays(-6), false, false),
                new("p3", "CDG Spotter", fr ? "Léger (60 images/s)" : "Light (60 fps)", fr ? "Portée des effets à 60 %, densité des gouttes à 1." : "Effect range at 60 %, drop density at 1.", 36, 287, "0.11.1", DateTime.UtcNow.AddDays(-15), false, true),
                new("p1", "Pilote972", fr ? "Nuit tropicale" : "Tropical night", fr ? "Orages de la Martinique, halos doux, gouttes marquées." : "Martinique thunderstorms, soft halos, strong drops.", 38, 41, "0.11.1", DateTime.UtcNow.AddDays(-2), true, false),
            ];
            AfficherBibliotheque();
            // Only the three sub-pages scroll; plain "bibliotheque" stays at the top of the page.
            if (page is "bibliotheque-trouver" or "bibliotheque-presets" or "bibliotheque-avions")
            {
                // Layout must run first; before it, the lists have no positions to scroll to.
                UpdateLayout();
                if (page == "bibliotheque-trouver")
                {
                    ListeTrouver.BringIntoView();
                }
                else
                {
                    // The target's origin is transformed into the coordinates of the scroll
                    // viewer's content, which gives its top edge as a vertical offset. The
                    // aircraft page aims at TitrePlacements, and the presets page aims at
                    // ListeMesPresets.
                    double y = (page == "bibliotheque-avions" ? (Visual)TitrePlacements : ListeMesPresets)
                        .TransformToAncestor((Visual)PageBibliotheque.Content).Transform(new Point()).Y;
                    // Scrolling to that offset puts the target's top edge at the top of the
                    // visible area.
                    PageBibliotheque.ScrollToVerticalOffset(y);
                }
                // Laid out again so the new offset is applied before returning.
                UpdateLayout();
            }
        }
        else if (page == "steam")
        {
            NavInstallation.IsChecked = true;
            CarteSteam.Visibility = Visibility.Visible;
            // The message goes through Textes.T so it appears in the interface language.
            EtatSteam.Text = Licence.Textes.T("L'option n'est pas encore dans Steam.");
            AideSteam.Visibility = Visibility.Visible;
        }
        else if (page == "suivi")
        {
            // The three entries cover the three EtatSuivi states once each: up to date, different
            // file and behind.
            suivi =
            [
                new("D:\\X-Plane 12", "0.3.2", EtatSuivi.AJour, null),
                new("C:\\X-Plane 12 beta", Configuration.Version, EtatSuivi.FichierDifferent, null),
                new("E:\\X-Plane 12", "0.4.0", EtatSuivi.EnRetard, null),
            ];
            AfficherSuivi();
        }
        else if (page == "suivi-different")
        {
            // A single installation in the different-file state is shown, using the running
            // version.
            suivi = [new("D:\\X-Plane 12", Configuration.Version, EtatSuivi.FichierDifferent, null)];
            AfficherSuivi();
        }
        else if (page == "version")
        {
            // Textes.T fills {0} with "0.3.0" and {1} with Configuration.Version.
            TitreVersion.Text = Licence.Textes.T("BelvoBex {0} est disponible (tu as la {1}).", "0.3.0", Configuration.Version);
            NouveautesVersion.Text = Licence.Textes.Langue == Licence.Langue.Francais
                ? "Les gouttes sur le pare-brise sont plus fines à l'aube, et les feux de piste s'allument au bon cran par temps de brume."
                : "Finer windshield drops at dawn, and runway lights at the right step in haze.";
            BandeauVersion.Visibility = Visibility.Visible;
        }
        else if (page == "code")
        {
            Email.Text = "pilote@exemple.fr";
            ZoneCode.Visibility = Visibility.Visible;
        }
        else if (page == "compte-cree")
        {
            CarteConnexion.Visibility = Visibility.Collapsed;
            Connecte.Visibility = Visibility.Visible;
            CompteConnecte.Text = "pilote@exemple.fr";
            // With an empty list, AfficherLicences shows the signed-in account with no licence.
            licences = [];
            AfficherLicences();
            // The confirmation and the account-created message are shown after the licences are
            // drawn.
            MontrerConfirmation(true);
            Afficher(MessageCompteCree(), false);
        }
        else if (page == "connecte")
        {
            CarteConnexion.Visibility = Visibility.Collapsed;
            Connecte.Visibility = Visibility.Visible;
            CompteConnecte.Text = "pilote@exemple.fr";
            // Two licences are shown: l1 has a machine attached and a count of 2 of 5, and l2 has
            // no machine and a count of 5 of 5.
            licences =
            [
                new("l1", "7K2QD", "ACTIVE", 2, 5, new("m1", "PC-SALON", "Windows 11 (build 26100)", DateTime.UtcNow.AddDays(-12)), false),
                new("l2", "X9Z8Y", "ACTIVE", 5, 5, null, false),
            ];
            AfficherLicences();
        }
    }
}
