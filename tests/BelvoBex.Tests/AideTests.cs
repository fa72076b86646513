/*
 * Runs the help readers against a scratch X-Plane folder. BilanXPlane.Lire turns Log.txt and the
 * layer's logs into a list of checked points and a flight summary; JournalPc picks, trims and zips
 * the files sent with a support log. Lance installs BelvoBex 1.0.0 and writes a Log.txt made of a
 * fixed 12.4.3-r1 header, the start line and the given lines. It also creates the layer's logs
 * folder, where each test adds its own files before comparing points, details and zip entries.
 */
using System.IO.Compression;
using System.Text;
using BelvoBex.Licence;

namespace BelvoBex.Tests;

public class AideTests
{
    private const string Entete = "Log.txt for X-Plane 12.4.3-r1 (64 bits), run on Mon Nov 24 10:00:00 2025";

    /// <summary>Un X-Plane où BelvoBex 1.0.0 est posé, et ses journaux : celui d'X-Plane et ceux de la couche.</summary>
    private static (string XPlane, string Logs) Lance(params string[] log)
    {
        var xplane = Essai.XPlane();
        // The install runs inside the JournalPoses.PourUnEssai scope, which is given a poses.log
        // path in the test folder; the scope ends before any log file is written.
        using (JournalPoses.PourUnEssai(Path.Combine(Essai.Dossier(), "poses.log")))
            Installation.Installer(Essai.Paquet(("a.txt", "a")), xplane, "1.0.0");
        File.WriteAllLines(Path.Combine(xplane, "Log.txt"), [Entete, "X-Plane Started on Mon Nov 24 10:00:00 2025", .. log]);
        var logs = Path.Combine(Installation.DossierPlugin(xplane), "rain_streak_release", "logs");
        Directory.CreateDirectory(logs);
        return (xplane, logs);
    }

    /// <summary>
    /// Each point is reduced to its state and title so that whole lists compare as tuples; details
    /// are asserted one by one.
    /// </summary>
    private static List<(EtatPoint, string)> Points(Bilan b) => b.Points.Select(p => (p.Etat, p.Titre)).ToList();

    [Fact]
    public void Verifier_lit_le_dernier_lancement_la_couche_et_le_vol()
    {
        // Of the two Licence lines, the later one (valide) gives the Licence point as Bon. On the
        // Vulkan line, the expected detail is "OBS" alone: the repeated OBS entry shows once, and
        // neither the rain layer nor VK_LAYER_NV_optimus is named.
        var (xplane, logs) = Lance(
            "Vulkan Layers: VK_LAYER_VELVEZO_rain 1, VK_LAYER_OBS_HOOK 1.0, VK_LAYER_NV_optimus 1, VK_LAYER_OBS_HOOK 1.0",
            "Loaded: /xp/Resources/plugins/BelvoBex/64/lin.xpl (com.velvezo.belvobex).",
            "[BelvoBex][Licence] etat=expire",
            "[BelvoBex][Licence] etat=valide",
            "[BelvoBex][Cpu] status=window window_s=60 frames=100 frame_ms_mean=10 plugin_ms_mean=1 hitches=1",
            "[BelvoBex][Cpu] status=window window_s=60 frames=300 frame_ms_mean=20 plugin_ms_mean=2 hitches=2.9",
            "[BelvoBex][Cpu] status=window window_s=60 frames=0 frame_ms_mean=99",
            "[BelvoBex][Effets] bilan faisceaux=2 pluie_mm_h=0.5 meteo=RAIN");
        File.WriteAllLines(Path.Combine(logs, "BelvoBexRainStreakLayer.log"),
            ["2025-11-24 10:01:00 start", "create_device status=ok", "rain_shader_match action=patched"]);

        var bilan = BilanXPlane.Lire(xplane, "1.1.0", true)!;
        // Plugin is Attention here, with "1.1.0" passed for a 1.0.0 install; in the next test,
        // "1.0.0" gives Bon. Passing true gives "Lueur des villes" as Bon, while false gives
        // Attention.
        Assert.Equal([(EtatPoint.Bon, "X-Plane"), (EtatPoint.Attention, "Plugin"), (EtatPoint.Bon, "Chargement"), (EtatPoint.Bon, "Licence"),
            (EtatPoint.Bon, "Rain FX et nuages éclairés"), (EtatPoint.Info, "Autres couches Vulkan"), (EtatPoint.Bon, "Lueur des villes")], Points(bilan));
        Assert.Equal("X-Plane 12.4.3-r1 — dernier lancement le 24/11/2025 10:00", bilan.Points[0].Detail);
        Assert.Equal("La couche s'est chargée. Pendant le vol : pluie retouchée.", bilan.Points[4].Detail);
        Assert.Equal("OBS", bilan.Points[5].Detail);
        var vol = bilan.Vol;
        // The expected numbers fit a frame-weighted mean over the two windows with frames, and the
        // frames=0 window is left out. Plugin time is (100×1 + 300×2)/400 = 1.75 ms, and frame
        // time is (100×10 + 300×20)/400 = 17.5 ms, so 1000/17.5 ≈ 57 images/s. The plugin's share
        // is 1.75/17.5 = 10 %, and two windows of 60 s make 2 minutes.
        Assert.Equal((2, 1.75, 10, 3), (vol.Minutes, vol.PluginMs, vol.PartPourcent, vol.ACoups));
        Assert.Equal(1000 / 17.5, vol.ImagesParSeconde, 9);
        Assert.Equal(["faisceau des phares", "pluie éclairée"], vol.Effets);
        Assert.Equal(["pluie"], vol.Meteo);
        Assert.Equal("2 min suivies · 57 images/s en moyenne · BelvoBex : 1,8 ms par image (10 % du temps d'une image) · 3 à-coups",
            BilanXPlane.Resume(vol));
    }

    [Fact]
    public void Le_bilan_dit_ce_qui_a_manque_au_dernier_lancement()
    {
        // This folder never goes through Lance, so no Log.txt is written: only an Attention point
        // for X-Plane comes back, and LancementLu is false.
        var sansLancement = BilanXPlane.Lire(Essai.XPlane(), null, null)!;
        Assert.Equal([(EtatPoint.Attention, "X-Plane")], Points(sansLancement));
        Assert.False(sansLancement.LancementLu);

        var (xplane, logs) = Lance("[BelvoBex] dlopen failed Error Code = 126 : module introuvable");
        // Only the header line is rewritten to 12.4.2, which turns the X-Plane point to Attention.
        // The dlopen failure makes Chargement Attention and leaves no Licence or layer point.
        File.WriteAllLines(Path.Combine(xplane, "Log.txt"), ["Log.txt for X-Plane 12.4.2 (64 bits)", .. File.ReadLines(Path.Combine(xplane, "Log.txt")).Skip(1)]);
        var bilan = BilanXPlane.Lire(xplane, "1.0.0", false)!;
        Assert.Equal([(EtatPoint.Attention, "X-Plane"), (EtatPoint.Bon, "Plugin"), (EtatPoint.Attention, "Chargement"), (EtatPoint.Attention, "Lueur des villes")], Points(bilan));
        Assert.EndsWith("(Error Code = 126 : module introuvable)", bilan.Points[2].Detail);

        // Chargé, mais la couche vient d'un lancement d'avant et X-Plane tournait en administrateur.
        (xplane, logs) = Lance("Loaded: BelvoBex (com.velvezo.belvobex).", "[BelvoBex][Droits] administrateur=oui elevation=full");
        // The layer log starts at 09:54:59, before the 10:00:00 start line of Log.txt. Together
        // with the Droits line saying administrateur=oui, this gives the layer point as Attention
        // with the administrator explanation.
        File.WriteAllLines(Path.Combine(logs, "BelvoBexRainStreakLayer.log"), ["2025-11-24 09:54:59 start", "create_device status=ok"]);
        var couche = BilanXPlane.Lire(xplane, "1.0.0", null)!.Points.Single(p => p.Titre == "Rain FX et nuages éclairés");
        Assert.Equal(EtatPoint.Attention, couche.Etat);
        Assert.StartsWith("X-Plane a tourné en administrateur", couche.Detail);
    }

    [Fact]
    public void Un_journal_de_plus_de_40_Mo_se_lit_par_sa_tete_et_sa_fin()
    {
        var (xplane, _) = Lance();
        using (var w = new StreamWriter(Path.Combine(xplane, "Log.txt"), append: true))
        {
            for (var i = 0; i < 399; i++) w.WriteLine("tête");
            // Ligne 402 : après les 400 de la tête et celle que la coupe jette.
            w.WriteLine("[BelvoBex][Licence] etat=expire");
            // The run of x alone is LogOctetsMax bytes, so the file is over the limit. The Licence
            // line lies in the skipped middle, while the final Loaded line is still read from the
            // tail.
            w.Write(new string('x', (int)BilanXPlane.LogOctetsMax));
            w.WriteLine("\nLoaded: BelvoBex (com.velvezo.belvobex).");
        }
        var bilan = BilanXPlane.Lire(xplane, "1.0.0", null)!;
        Assert.Equal([(EtatPoint.Bon, "X-Plane"), (EtatPoint.Bon, "Plugin"), (EtatPoint.Bon, "Chargement")], Points(bilan).Take(3));
        Assert.DoesNotContain(bilan.Points, p => p.Titre == "Licence");
        File.Delete(Path.Combine(xplane, "Log.txt"));
    }

    [Fact]
    public void Le_journal_envoye_joint_les_bons_fichiers_coupes_avec_captures_et_resume()
    {
        var (xplane, logs) = Lance();
        var plugin = Installation.DossierPlugin(xplane);
        File.WriteAllText(Path.Combine(plugin, "reglages.txt"), "phares=1");
        string[] copies = ["Log-20251120-100000-1.txt", "Log-20251121-100000-1.txt", "Log-20251122-100000-1.txt", "Log-20251123-100000-1.txt"];
        string[] dates = ["couche-20251120-100000.log", "couche-20251121-100000.log", "couche-20251122-100000.log.previous", "couche-20251123-100000.log"];
        // Copies and dated layer logs get write times from the 20th to the 23rd of November. Only
        // the three latest of each kind, the 21st to the 23rd, are expected among the pieces, and
        // notes.txt is never picked.
        for (var i = 0; i < 4; i++)
            foreach (var f in new[] { copies[i], dates[i] })
            {
                File.WriteAllText(Path.Combine(logs, f), f);
                File.SetLastWriteTimeUtc(Path.Combine(logs, f), new DateTime(2025, 11, 20 + i, 0, 0, 0, DateTimeKind.Utc));
            }
        foreach (var f in new[] { "BelvoBexRainStreakLayer.log", "Couche.log.previous", "notes.txt" })
            File.WriteAllText(Path.Combine(logs, f), f);

        var pieces = JournalPc.Pieces(xplane);
        Assert.Equal(["X-Plane/Log.txt", .. copies[1..].Select(c => JournalPc.DossierSessions + c),
            "couche/BelvoBexRainStreakLayer.log", .. dates[1..].Select(d => "couche/" + d), "couche/Couche.log.previous",
            "plugin/reglages.txt", "plugin/installation.json"], pieces.Select(p => p.Nom));

        var version = JournalPc.VersionXPlane(xplane);
        CaptureJointe[] captures = [new("Écran du vol.png", [0xFF, 0xD8, 0xFF])];
        // A message made only of spaces comes out as "(aucun)" in the summary.
        var resume = JournalPc.Resume("1.1.0", "Linux", "PC-1", xplane, version, "  ", DateTimeOffset.UnixEpoch, captures);
        Assert.Contains($"X-Plane : 12.4.3-r1 ({xplane})\n\nMessage :\n(aucun)\n", resume.ReplaceLineEndings("\n"));

        // With a limit of 10 bytes, Log.txt keeps only its last 10 bytes, behind a line giving how
        // many bytes were cut out of the total. The capture given as a .png is expected as
        // captures/01-Ecran-du-vol.jpg: numbered, with no accent or spaces. The entries come in
        // order: the pieces, then the captures, then resume.txt.
        using var zip = new ZipArchive(new MemoryStream(JournalPc.Zip(pieces, resume, 10, captures)));
        Assert.Equal([.. pieces.Select(p => p.Nom), "captures/01-Ecran-du-vol.jpg", "resume.txt"], zip.Entries.Select(e => e.FullName));
        string Lire(string nom) { using var r = new StreamReader(zip.GetEntry(nom)!.Open()); return r.ReadToEnd(); }
        var log = File.ReadAllBytes(Path.Combine(xplane, "Log.txt"));
        Assert.Equal($"[BelvoBex] début coupé : {log.Length - 10} octets sur {log.Length}\n" + Encoding.UTF8.GetString(log[^10..]), Lire("X-Plane/Log.txt"));
        Assert.Equal(resume, Lire("resume.txt"));
    }
}
