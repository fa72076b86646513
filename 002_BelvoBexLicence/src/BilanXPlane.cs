/*
 * Builds a diagnostic report for one simulator install. It reads the simulator log, the plugin's
 * layer log, the launcher journal and install facts. Lire gathers these from disk through
 * LireLignes, which gives null when a file cannot be opened, and passes them to Analyser. Analyser
 * works only on its EntreesBilan argument and emits PointBilan entries in a fixed order: version,
 * plugin, loading, licence, Vulkan layer, XPME, other layers, device loss, map and flight weather.
 * Vol adds up the per-window statistics into a BilanVol. Key=value fields are parsed by Champs
 * with the shared regex, and Nombre turns them into finite invariant-culture doubles.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BelvoBex.Licence;

public static class BilanXPlane
{
    /// <summary>
    /// 40 MiB, or 41,943,040 bytes. A log larger than this is cut down to its first 400 lines plus
    /// its last 40 MiB.
    /// </summary>
    public const long LogOctetsMax = 40L * 1024 * 1024;

    /// <summary>
    /// Captures a lowercase or underscore key at line start or after a space, then everything up to
    /// the next space. Values therefore never contain spaces, and quoted values keep their quotes.
    /// For example, "[BelvoBex][Licence] etat=valide" yields etat → "valide".
    /// </summary>
    static readonly Regex Champ = new("(?:^| )([a-z_]+)=([^ ]*)", RegexOptions.Compiled);
    /// <summary>
    /// Compared by exact equality, so these names are dropped from the "other layers" list but
    /// variants with another suffix are not.
    /// </summary>
    static readonly string[] CouchesPilotes = { "VK_LAYER_AMD_switchable_graphics", "VK_LAYER_NV_optimus", "VK_LAYER_NV_present" };
    /// <summary>
    /// Only a line starting with "Loaded: " and containing this id counts as a successful load.
    /// </summary>
    private const string IdPlugin = "com.velvezo.belvobex";

    /// <summary>
    /// Versions below this give an Attention entry; an unparseable version string is reported as
    /// Bon.
    /// </summary>
    public static readonly Version XPlaneMinimum = new(12, 4, 3);

    // Le journal d'X-Plane peut peser plusieurs dizaines de Mo ; on ne lit que
    // sa tête et ses derniers octets. Log.txt reste ouvert en écriture par
    // X-Plane : on partage la lecture avec X-Plane plutôt que d'y toucher.
    public static Bilan? Lire(string dossierXPlane, string versionApplication, bool? carteEnPlace)
    {
        // A missing simulator log becomes an empty list, which Analyser reports as "no launch
        // found".
        var logX = LireLignes(Path.Combine(dossierXPlane, "Log.txt"));
        // The layer log may stay null; CoucheDeCeLancement then answers false.
        var logCouche = LireLignes(Path.Combine(Installation.DossierPlugin(dossierXPlane), "rain_streak_release", "logs", "BelvoBexRainStreakLayer.log"));
        string? versionInstallee = null;
        // If the manifest cannot be read or parsed, the version stays null and Analyser reports
        // the plugin as not installed. Other exception types propagate.
        try { versionInstallee = Installation.LireManifeste(dossierXPlane)?.Version; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
        return Analyser(new EntreesBilan(logX ?? [], logCouche, versionInstallee, versionApplication, carteEnPlace,
                                         Plateforme.Nom, LireLignes(Administrateur.CheminJournalLanceur(dossierXPlane)),
                                         ScenesXpme.Presentes(dossierXPlane)));
    }

    internal static List<string>? LireLignes(string chemin)
    {
        try
        {
            // FileShare.Delete is included as well, so this reader does not stop the file from
            // being deleted or replaced while it is open.
            using var fichier = new FileStream(chemin, FileMode.Open, FileAccess.Read,
                                               FileShare.ReadWrite | FileShare.Delete);
            var lignes = new List<string>();
            using var lecteur = new StreamReader(fichier);
            // The length is checked before anything is read. A 100 MB log yields its first 400
            // lines followed by the lines of its last 40 MiB.
            if (fichier.Length > LogOctetsMax)
            {
                // La tête porte la version et la date du lancement : on la
                // garde aussi, avant les 40 derniers Mo.
                for (var i = 0; i < 400 && lecteur.ReadLine() is { } d; i++)
                    lignes.Add(d);
                // Seeks to Length minus 40 MiB. The head lines were read through the reader's
                // buffer, not at this position.
                fichier.Seek(-LogOctetsMax, SeekOrigin.End);
                // Without this, the reader would keep returning text it had already buffered from
                // the head instead of text from the new position.
                lecteur.DiscardBufferedData();
                lecteur.ReadLine();   // ligne tronquée
            }
            // A file of 40 MiB or less is read whole, from the start.
            while (lecteur.ReadLine() is { } ligne)
                lignes.Add(ligne);
            return lignes;
        }
        catch (IOException)          // absent ou inaccessible : le bilan le signale
        {
            // Null means the file could not be opened; an empty file gives an empty list instead.
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
    }

    // Nombres au format de la langue choisie : un bilan avec un point décimal
    // passerait mal en français.
    static string N(double v, int decimales) => v.ToString($"N{decimales}", Culture);
    /// <summary>
    /// English uses en-US and every other language uses fr-FR. N(1234.5, 1) gives "1,234.5" in
    /// English and a comma-decimal form with a space as group separator in French.
    /// </summary>
    static CultureInfo Culture => Textes.Langue == Langue.Anglais
        ? CultureInfo.GetCultureInfo("en-US") : CultureInfo.GetCultureInfo("fr-FR");

    // Pure, pour pouvoir être testée sans rouvrir X-Plane.
    public static Bilan Analyser(EntreesBilan e)
    {
        List<PointBilan> lignes = [];
        var log = e.Log;

        // Only the first line is checked for a version. If the log is empty or has no version
        // there, the report stops early.
        var version = log.Count > 0 ? JournalPc.VersionDansLigne(log[0]) : null;
        if (version is null)
        {
            lignes.Add(new PointBilan(EtatPoint.Attention, Textes.T("X-Plane"),
                Textes.T("Aucun lancement d'X-Plane trouvé dans ce dossier : lance X-Plane une fois, puis reviens ici.")));
            // XPME ne dépend pas du lancement : on le signale aussi.
            if (PointXpme(e) is { } xpme0)
                lignes.Add(xpme0);
            // This is the only path that builds the Bilan with false. It holds at most the
            // simulator entry and the XPME entry, and no flight summary.
            return new Bilan(lignes, null, false);
        }

        var lancement = DateDeLancement(log);
        // If DateDeLancement finds nothing, the date suffix is empty.
        var date = lancement is { } d
            ? Textes.T(" — dernier lancement le {0}", d.ToString(Textes.T("dd/MM/yyyy") + " HH:mm", Culture)) : "";
        // Anything after the first '-' is dropped, so "12.4.3-r1" parses as 12.4.3 and is not
        // below the minimum. "12.4" parses with no build part and compares below 12.4.3, which
        // gives Attention.
        var trouvee = Version.TryParse(version.Split('-')[0], out var v) ? v : null;
        lignes.Add(trouvee is not null && trouvee < XPlaneMinimum
            ? new PointBilan(EtatPoint.Attention, Textes.T("X-Plane"),
                Textes.T("X-Plane {0} : BelvoBex demande X-Plane 12.4.3 ou plus récent.", version) + date)
            : new PointBilan(EtatPoint.Bon, Textes.T("X-Plane"), Textes.T("X-Plane {0}", version) + date));

        // An update prompt appears only when both versions parse and the application's is greater.
        // An unparseable or older application version falls through to Bon.
        if (e.VersionInstallee == null)
            lignes.Add(new PointBilan(EtatPoint.Attention, Textes.T("Plugin"),
                Textes.T("BelvoBex n'est pas installé dans ce X-Plane.")));
        else if (e.VersionApplication is { } application
                 && Version.TryParse(application, out var app) && Version.TryParse(e.VersionInstallee, out var installee)
                 && app > installee)
            lignes.Add(new PointBilan(EtatPoint.Attention, Textes.T("Plugin"),
                Textes.T("BelvoBex {0} est installé ; la {1} est prête : page Installation, « Mettre à jour ».",
                         e.VersionInstallee, application)));
        else
            lignes.Add(new PointBilan(EtatPoint.Bon, Textes.T("Plugin"),
                Textes.T("BelvoBex {0} est installé.", e.VersionInstallee)));

        // The error line found is the first one in the log, not the last. Its message keeps the
        // text from "Error Code" to the end of the line.
        var charge = log.Any(l => l.StartsWith("Loaded: ", StringComparison.Ordinal) && l.Contains(IdPlugin, StringComparison.Ordinal));
        var erreur = log.FirstOrDefault(l => l.Contains("BelvoBex", StringComparison.Ordinal)
                                             && l.Contains("Error Code", StringComparison.Ordinal));
        // A successful load outranks an error line. With neither, a load entry appears only if the
        // plugin is installed.
        if (charge)
            lignes.Add(new PointBilan(EtatPoint.Bon, Textes.T("Chargement"), Textes.T("X-Plane a chargé le plugin au dernier lancement.")));
        else if (erreur is not null)
            lignes.Add(new PointBilan(EtatPoint.Attention, Textes.T("Chargement"),
                Textes.T("X-Plane n'a pas pu charger le plugin : envoie ton journal ci-dessous.") + " (" + erreur[erreur.IndexOf("Error Code", StringComparison.Ordinal)..].Trim() + ")"));
        else if (e.VersionInstallee != null)
            lignes.Add(new PointBilan(EtatPoint.Attention, Textes.T("Chargement"),
                Textes.T("Le plugin n'a pas été chargé au dernier lancement : relance X-Plane.")));

        // Scans from the end, so the latest licence event wins. With no event at all, no licence
        // entry is added.
        var etatLicence = DernierChamp(log, "[BelvoBex][Licence]", "etat");
        if (etatLicence == "valide")
            lignes.Add(new PointBilan(EtatPoint.Bon, Textes.T("Licence"), Textes.T("Licence valide.")));
        else if (etatLicence == "developpement")
            lignes.Add(new PointBilan(EtatPoint.Info, Textes.T("Licence"), Textes.T("Version de développement : la licence n'est pas vérifiée.")));
        else if (etatLicence != null)
            lignes.Add(new PointBilan(EtatPoint.Attention, Textes.T("Licence"), MessageLicence(etatLicence)));

        // The layer check runs only when the platform is not "mac" and the plugin was loaded in
        // this log.
        if (e.Plateforme != "mac" && charge)
        {
            // La couche s'est chargée si son propre journal date de ce
            // lancement, ou si X-Plane la liste parmi ses couches Vulkan.
            var couche = CoucheDeCeLancement(e.Couche, lancement)
                         || (LigneCouches(log)?.Contains("VK_LAYER_VELVEZO", StringComparison.Ordinal) ?? false);
            if (couche)
            {
                // The details come from the layer log whatever its date, once the layer is judged
                // loaded.
                List<string> details = [];
                // The comparison with true is needed because e.Couche may be null, which makes the
                // Any call yield null.
                if (e.Couche?.Any(l => l.Contains("rain_shader_match", StringComparison.Ordinal)
                                       && l.Contains("action=patched", StringComparison.Ordinal)) == true)
                    details.Add(Textes.T("pluie retouchée"));
                if (e.Couche?.Any(l => l.Contains("cloud_glow_map ", StringComparison.Ordinal)
                                       && l.Contains("status=applied", StringComparison.Ordinal)) == true)
                    details.Add(Textes.T("nuages éclairés"));
                lignes.Add(new PointBilan(EtatPoint.Bon, Textes.T("Rain FX et nuages éclairés"),
                    Textes.T("La couche s'est chargée.")
                    + (details.Count > 0 ? " " + Textes.T("Pendant le vol : {0}.", string.Join(", ", details)) : "")));
            }
            else
            {
                // La couche n'est pas passée par X-Plane : cause la plus probable
                // d'abord.
                var administrateur = log.Any(l => l.StartsWith("[BelvoBex][Droits]", StringComparison.Ordinal)
                                                  && Champs(l).TryGetValue("administrateur", out var valeur) && valeur == "oui");
                // The causes are tried in order. Admin rights plus an XPME launch comes first,
                // then admin rights alone, then the launcher's error 740, then a launcher that was
                // active. Otherwise the launcher was not used. "Admin rights" means any Droits
                // line with administrateur=oui.
                var mesure = administrateur && LanceParXpme(log)
                             ? Textes.T("X-Plane a été lancé par XPlane Map Enhancement (XPME), qui tourne en administrateur : Windows n'y charge pas la couche. Les cases « Exécuter en tant qu'administrateur » n'y sont pour rien. Démarre seulement le service XPME (« Start Service », pas « Run Game » ; décoche « Start game when this mod starts » dans Settings s'il est coché), puis lance X-Plane par l'icône « X-Plane 12 » (depuis Steam pour un X-Plane de Steam).")
                         : administrateur ? Textes.T("X-Plane a tourné en administrateur : Windows n'y charge pas la couche. Retire « Exécuter en tant qu'administrateur » de X-Plane.exe (Propriétés > Compatibilité) et de l'icône « X-Plane 12 » (Propriétés > Raccourci > Avancé), puis relance X-Plane par son icône.")
                         : Administrateur.Refus740(e.Lanceur, lancement)
                           ? Textes.T("Le lanceur n'a pas pu démarrer X-Plane : X-Plane est réglé pour s'exécuter en administrateur (erreur Windows 740). Clic droit sur X-Plane.exe > Propriétés > Compatibilité : décoche « Exécuter ce programme en tant qu'administrateur », puis relance X-Plane par son icône.")
                         : log.Any(l => l.StartsWith("[BelvoBex][Taskbar] status=active", StringComparison.Ordinal))
                           ? Textes.T("X-Plane est passé par le lanceur, mais la couche ne s'est pas chargée : envoie ton journal ci-dessous.")
                           : Textes.T("X-Plane n'est pas passé par BelvoBex : lance-le par l'icône « X-Plane 12 » (ou avec l'option Steam, page Installation).");
                // Exactly one Attention entry is added, carrying the first cause that matched.
                lignes.Add(new PointBilan(EtatPoint.Attention, Textes.T("Rain FX et nuages éclairés"), mesure));
            }
        }

        // The XPME entry is independent of the plugin load and appears after the layer section.
        if (PointXpme(e) is { } xpme)
            lignes.Add(xpme);

        List<string> autres = [];
        var reshade = false;
        // Splits the "Vulkan Layers:" text on commas, trims each part and keeps its first word. "
        // VK_LAYER_OBS_HOOK v1, VK_LAYER_NV_optimus" keeps only VK_LAYER_OBS_HOOK, shown as "OBS".
        foreach (var c in (LigneCouches(log) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                     .Select(c => c.Split(' ')[0])
                     .Where(c => c.StartsWith("VK_LAYER_", StringComparison.Ordinal)
                                 && !c.StartsWith("VK_LAYER_VELVEZO", StringComparison.Ordinal)
                                 && !c.StartsWith("VK_LAYER_IXVIRO", StringComparison.Ordinal)   // installée avec BelvoBex
                                 && !Array.Exists(CouchesPilotes, p => p == c)))           // couches des pilotes graphiques
        {
            // The case-insensitive match sends any layer with this word to its own Attention entry
            // instead of the Info list.
            if (c.Contains("reshade", StringComparison.OrdinalIgnoreCase))
                reshade = true;
            else
                autres.Add(NomCouche(c));
        }
        if (reshade)
            lignes.Add(new PointBilan(EtatPoint.Attention, Textes.T("ReShade"),
                Textes.T("ReShade est actif dans X-Plane : en cas de plantage ou d'image figée, essaie sans lui.")));
        // Distinct merges repeats, such as a layer listed twice or two unknown layers that reduce
        // to the same name.
        var uniques = autres.Distinct().ToList();
        if (uniques.Count > 0)
            lignes.Add(new PointBilan(EtatPoint.Info, Textes.T("Autres couches Vulkan"), string.Join(", ", uniques)));

        // Any occurrence in the retained log triggers the entry, not only one near the end.
        if (log.Any(l => l.Contains("VK_ERROR_DEVICE_LOST", StringComparison.Ordinal)))
            lignes.Add(new PointBilan(EtatPoint.Attention, Textes.T("Carte graphique"),
                Textes.T("X-Plane s'est arrêté sur une erreur de la carte graphique (VK_ERROR_DEVICE_LOST) : mets à jour son pilote ; si ça revient, envoie ton journal.")));

        // A null value, meaning unknown, adds no map entry.
        if (e.CarteEnPlace is true)
            lignes.Add(new PointBilan(EtatPoint.Bon, Textes.T("Lueur des villes"), Textes.T("La carte est en place.")));
        else if (e.CarteEnPlace is false)
            lignes.Add(new PointBilan(EtatPoint.Attention, Textes.T("Lueur des villes"),
                Textes.T("La carte n'est pas encore en place : elle se télécharge quand ce PC est activé (page Licence).")));

        var vol = Vol(log);
        // Vol stores translated weather names, so the comparison uses the translated label. The
        // entry appears only when clear air is the single class seen.
        if (vol?.Meteo.Count == 1 && vol.Meteo[0] == Textes.T("air clair"))
            lignes.Add(new PointBilan(EtatPoint.Info, Textes.T("Météo du vol"),
                Textes.T("Air clair pendant tout le vol : le faisceau et les gouttes ne se voient que dans la brume, la pluie ou la neige. C'est normal.")));

        return new Bilan(lignes, vol, true);
    }

    static PointBilan? PointXpme(EntreesBilan e)
    {
        // Shown only on the "windows" platform and only when e.Xpme is set.
        if (!e.Xpme || e.Plateforme != "windows")
            return null;
        return new PointBilan(EtatPoint.Info, Textes.T("XPlane Map Enhancement"),
            Textes.T("XPlane Map Enhancement (XPME) est installé dans ce X-Plane. Lancé par XPME, X-Plane tourne en administrateur et Windows y bloque la pluie (Rain FX) et les nuages éclairés de BelvoBex. Pour les garder : démarre seulement le service XPME (« Start Service », pas « Run Game » ; décoche « Start game when this mod starts » dans Settings s'il est coché), puis lance X-Plane par l'icône « X-Plane 12 » (depuis Steam pour un X-Plane de Steam)."));
    }

    // X-Plane lancé en administrateur par XPME : d'abord l'avertissement de la
    // couche, sinon le parent noté par les événements « Droits ».
    static bool LanceParXpme(IReadOnlyList<string> log)
    {
        // The latest layer warning that has a cause field decides the answer on its own. Warning
        // lines without a cause are skipped.
        for (var i = log.Count - 1; i >= 0; i--)
            if (log[i].StartsWith("[BelvoBex][Couche] avertissement=", StringComparison.Ordinal)
                && Champs(log[i]).TryGetValue("cause", out var c))
                return c == "administrateur_xpme";
        for (var i = log.Count - 1; i >= 0; i--)
            if (log[i].StartsWith("[BelvoBex][Droits]", StringComparison.Ordinal))
            {
                var champs = Champs(log[i]);
                // Quotes are trimmed because Champs keeps them in the value.
                var parent = champs.TryGetValue("parent", out var p) ? p.Trim('"') : "";
                // All three must hold: elevation is present and not "default", parent_eleve is
                // absent or not "non", and the parent file name matches. Backslashes become
                // slashes, so "C:\Tools\XPlaneMapEnhancement.exe" yields that file name on any OS.
                return champs.TryGetValue("elevation", out var el) && el != "default" &&
                       (!champs.TryGetValue("parent_eleve", out var pe) || pe != "non") &&
                       Path.GetFileName(parent.Replace('\\', '/')).Equals("XPlaneMapEnhancement.exe", StringComparison.OrdinalIgnoreCase);
            }
        // With neither a warning nor a Droits line, the answer is false.
        return false;
    }

    public static BilanVol? Vol(IReadOnlyList<string> log)
    {
        // Frame and plugin times are summed weighted by frame count, so windows with more frames
        // weigh more in the averages.
        double minutes = 0, images = 0, fmPondere = 0, pluginPondere = 0;
        var hitches = 0;
        var faisceau = false;
        var halos = false;
        var halosAeroport = false;
        var pluie = false;
        var neige = false;
        var meteos = new HashSet<string>();

        foreach (var l in log)
        {
            // Fenêtres sans image : rien de mesurable, on les ignore.
            if (l.StartsWith("[BelvoBex][Cpu] status=window", StringComparison.Ordinal))
            {
                var c = Champs(l);
                // A missing, unparseable or zero frame count skips the whole window.
                if (Nombre(c, "frames") is > 0 and var n)
                {
                    // Seconds from window_s are added here and divided by 60 only when the result
                    // is built.
                    minutes += Nombre(c, "window_s") ?? 0;
                    images += n;
                    fmPondere += n * (Nombre(c, "frame_ms_mean") ?? 0);
                    pluginPondere += n * (Nombre(c, "plugin_ms_mean") ?? 0);
                    // Each window's hitch count is truncated to an integer before it is added.
                    hitches += (int)(Nombre(c, "hitches") ?? 0);
                }
            }
            else if (l.StartsWith("[BelvoBex][V2RendererDiag] instance_tick", StringComparison.Ordinal))
            {
                var c = Champs(l);
                // A missing field makes Nombre null, and null > 0 is false, so missing fields
                // never set a flag.
                faisceau |= Nombre(c, "active_beams") > 0;
                halos |= Nombre(c, "glow_lamps_drawn") > 0;
                halosAeroport |= Nombre(c, "ground_glow_drawn") > 0 || Nombre(c, "mast_glow_drawn") > 0;
                pluie |= Nombre(c, "medium_rain_mm_h") > 0;
                neige |= Nombre(c, "medium_snow_mm_h") > 0;
                // The raw class is kept here; NomMeteo maps it later.
                if (c.TryGetValue("medium_class", out var classe))
                    meteos.Add(classe);
            }
            else if (l.StartsWith("[BelvoBex][Effets] bilan", StringComparison.Ordinal))
            {
                var c = Champs(l);
                // Lines from "Effets bilan" set the same flags as the renderer lines, using French
                // field names.
                faisceau |= Nombre(c, "faisceaux") > 0;
                halos |= Nombre(c, "halos") > 0;
                halosAeroport |= Nombre(c, "halos_sol") > 0 || Nombre(c, "halos_mats") > 0;
                pluie |= Nombre(c, "pluie_mm_h") > 0;
                neige |= Nombre(c, "neige_mm_h") > 0;
                if (c.TryGetValue("meteo", out var m))
                    meteos.Add(m);
            }
        }
        // With no counted frame or no duration, there is no flight summary.
        if (images <= 0 || minutes <= 0)
            return null;

        List<string> eclairages = [];
        if (faisceau) eclairages.Add(Textes.T("faisceau des phares"));
        if (halos) eclairages.Add(Textes.T("halos des feux de l'avion"));
        if (halosAeroport) eclairages.Add(Textes.T("halos de l'aéroport"));
        if (pluie) eclairages.Add(Textes.T("pluie éclairée"));
        if (neige) eclairages.Add(Textes.T("neige éclairée"));

        // Unknown classes become null and are removed. Distinct merges HAZE and MIST, which share
        // one label.
        var meteo = meteos.Select(NomMeteo).Where(m => m is not null).Select(m => m!).Distinct().ToList();
        // With 100 frames at 20 ms and 300 at 10 ms, the weighted sum is 5000 over 400 frames, or
        // 12.5 ms. That gives 80 frames/s, and a 1 ms plugin time gives an 8 % share.
        var fmParImage = fmPondere / images;
        var pluginParImage = pluginPondere / images;
        // A zero frame time yields 0 frames/s and a 0 % share instead of a division by zero.
        return new BilanVol(minutes / 60, fmParImage > 0 ? 1000 / fmParImage : 0, pluginParImage,
                            fmParImage > 0 ? 100 * pluginParImage / fmParImage : 0, hitches, eclairages, meteo);
    }

    public static string Resume(BilanVol v)
    {
        // Minutes, frames/s and the percentage are rounded to whole numbers and plugin time to one
        // decimal, in the culture of the UI language.
        return Textes.T("{0} min suivies · {1} images/s en moyenne · BelvoBex : {2} ms par image ({3} % du temps d'une image) · {4} à-coups",
            N(v.Minutes, 0), N(v.ImagesParSeconde, 0), N(v.PluginMs, 1),
            N(v.PartPourcent, 0), v.ACoups);
    }

    static string? NomMeteo(string classe) => classe switch
    {
        "CLEAR" => Textes.T("air clair"),
        "HAZE" or "MIST" => Textes.T("brume"),
        "FOG" => Textes.T("brouillard"),
        "RAIN" => Textes.T("pluie"),
        "SNOW" => Textes.T("neige"),
        "CLOUD" => Textes.T("nuage"),
        // Classe inconnue : rien à afficher.
        _ => null,
    };

    /// <summary>
    /// Unlisted layers only lose their prefix, so VK_LAYER_FOO is shown as "FOO".
    /// </summary>
    static string NomCouche(string c) =>
        c == "VK_LAYER_OBS_HOOK" ? "OBS" :
        c == "VK_LAYER_EOS_Overlay" ? "Epic Online Services" :
        c == "VK_LAYER_VALVE_steam_overlay" ? "Steam (overlay)" :
        c == "VK_LAYER_VALVE_steam_fossilize" ? "Steam (shaders)" :
        c == "VK_LAYER_MEDIASDK_HOOK" ? "Media SDK" :
        c.Replace("VK_LAYER_", "");

    /// <summary>
    /// Analyser calls this only for states other than "valide" and "developpement". Any unknown
    /// state is reported as an invalid licence file.
    /// </summary>
    static string MessageLicence(string etat) => etat switch
    {
        "absente" => Textes.T("Ce PC n'est pas activé."),
        "expire" => Textes.T("La licence n'a pas été renouvelée depuis 30 jours : lance X-Plane avec Internet, il la renouvelle."),
        "autre_machine" or "empreinte_differente" => Textes.T("La licence présente n'est pas celle de ce PC : active-le."),
        "emis_dans_le_futur" or "horloge_reculee" => Textes.T("L'horloge de ce PC semble reculée : remets-la à l'heure."),
        _ => Textes.T("Le fichier de licence est invalide : réactive ce PC."),
    };

    static string? LigneCouches(IReadOnlyList<string> log)
    {
        // Only the first line with the marker is used; the result is the text after the marker,
        // untrimmed.
        var ligne = log.FirstOrDefault(x => x.Contains("Vulkan Layers:", StringComparison.Ordinal));
        if (ligne is null)
            return null;
        return ligne[(ligne.IndexOf("Vulkan Layers:", StringComparison.Ordinal) + "Vulkan Layers:".Length)..];
    }

    // Date du lancement, lue en tête du journal d'X-Plane.
    public static DateTime? DateDeLancement(IReadOnlyList<string> log)
    {
        // Only the first 20 lines are searched. Runs of spaces are collapsed because the day of
        // the month can be padded with an extra space. Day and month names are parsed in the
        // invariant (English) culture.
        foreach (var l in log.Take(20))
        {
            if (l.StartsWith("X-Plane Started on ", StringComparison.Ordinal)
                && DateTime.TryParseExact(Regex.Replace(l["X-Plane Started on ".Length..].Trim(), " +", " "),
                                          "ddd MMM d HH:mm:ss yyyy", CultureInfo.InvariantCulture,
                                          DateTimeStyles.None, out var d))
                return d;
        }
        return null;
    }

    // Le journal de la couche date-t-il de ce lancement (à 5 minutes près), et
    // la couche y a-t-elle créé son périphérique ?
    static bool CoucheDeCeLancement(IReadOnlyList<string>? couche, DateTime? lancement)
    {
        // Returns false for a null or empty layer log, or when the launch date is unknown.
        if (couche is not { Count: > 0 } || lancement is not { } debut)
            return false;
        var ligne = couche[0];
        // The first line must start with a 19-character timestamp within 5 minutes of the launch,
        // either way. The layer log must also contain a successful create_device line.
        if (ligne.Length < 19
            || !DateTime.TryParseExact(ligne[..19], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                                       DateTimeStyles.None, out var date)
            || Math.Abs((date - debut).TotalMinutes) > 5)
            return false;
        return couche.Any(l => l.Contains("create_device status=ok", StringComparison.Ordinal));
    }

    static string? DernierChamp(IReadOnlyList<string> log, string prefixe, string cle)
    {
        // Scans from the end, so the last matching line that has the key wins.
        for (var i = log.Count - 1; i >= 0; i--)
            if (log[i].StartsWith(prefixe, StringComparison.Ordinal) && Champs(log[i]).TryGetValue(cle, out var v))
                return v;
        return null;
    }

    // Une clé répétée : la première valeur gagne.
    static Dictionary<string, string> Champs(string ligne)
    {
        // Keys are compared ordinally, so case matters.
        var champs = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Match m in Champ.Matches(ligne))
            champs.TryAdd(m.Groups[1].Value, m.Groups[2].Value);
        return champs;
    }

    /// <summary>
    /// Values are parsed in the invariant culture. Unparseable, NaN or infinite values give null,
    /// as a missing key does.
    /// </summary>
    static double? Nombre(Dictionary<string, string> c, string cle)
        => c.TryGetValue(cle, out var v)
           && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
           && double.IsFinite(n) ? n : null;
}
