/*
 * Tests two things laid beside the plugin. One is the city-glow map: a zip checked against a
 * descriptor giving size, SHA-256 and named files before it is installed, copied or removed. The
 * other is each X-Plane's Linux menu entry, written at install and removed at uninstall. Carte
 * builds the archive in memory with its matching descriptor, and AvecLanceur gives an X-Plane an
 * empty launcher file.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using BelvoBex.Licence;

namespace BelvoBex.Tests;

/// <summary>La carte de Lueur des villes et l'entrée de menu Linux d'un X-Plane : ce que le plugin pose à côté de lui.</summary>
public class CarteEtMenuTests
{
    /// <summary>Une carte zippée et son descripteur, qui nomme <paramref name="nommes"/>.</summary>
    private static (byte[] Zip, CarteLueurVilles.Descripteur D) Carte(string[] fichiers, params string[] nommes)
    {
        // leaveOpen keeps the stream usable after the archive is disposed, which is when the zip
        // is completed; only then does ToArray return the whole archive.
        var flux = new MemoryStream();
        using (var zip = new ZipArchive(flux, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var f in fichiers)
                using (var e = new StreamWriter(zip.CreateEntry(f).Open())) e.Write("lueur " + f);
        var octets = flux.ToArray();
        // Size and lowercase-hex SHA-256 come from the final bytes, so any later change to the
        // array breaks the match. The named list may differ from the entries actually zipped.
        return (octets, new("europe", octets.Length, Convert.ToHexString(SHA256.HashData(octets)).ToLowerInvariant(), [.. nommes]));
    }

    [Fact]
    public void La_carte_s_installe_se_copie_et_se_retire_par_ce_qu_elle_nomme()
    {
        string[] fichiers = ["lueur_villes/nuit.bin", "lueur_villes/tuiles/a.dds"];
        var (zip, d) = Carte(fichiers, fichiers);
        // Two separate X-Plane folders. DossierPlugin only gives the path; the later refusal test
        // shows it creates no folder.
        string source = Installation.DossierPlugin(Essai.XPlane()), autre = Installation.DossierPlugin(Essai.XPlane());

        CarteLueurVilles.Installer(source, zip, d);
        // EnPlace holds where the map was installed, and in the other folder only once Copier has
        // brought the same files over.
        Assert.True(CarteLueurVilles.EnPlace(source, d));
        Assert.False(CarteLueurVilles.EnPlace(autre, d));
        CarteLueurVilles.Copier(source, autre, d);
        Assert.True(CarteLueurVilles.EnPlace(autre, d));
        Assert.Equal("lueur lueur_villes/tuiles/a.dds", File.ReadAllText(Path.Combine(autre, "lueur_villes", "tuiles", "a.dds")));

        // Retirer reports 3 for this two-file map and leaves no lueur_villes folder.
        Assert.Equal(3, CarteLueurVilles.Retirer(autre));
        Assert.False(Directory.Exists(Path.Combine(autre, "lueur_villes")));
        // Une autre carte (une autre empreinte) n'est pas celle en place.
        Assert.False(CarteLueurVilles.EnPlace(source, d with { Sha256 = new string('0', 64) }));
    }

    [Fact]
    public void La_carte_refuse_une_archive_alteree_un_fichier_non_nomme_et_une_source_incomplete()
    {
        // The first map names both files. The second zips a ../ entry that it does not name and
        // that would fall outside the plugin folder.
        var (zip, d) = Carte(["lueur_villes/nuit.bin", "lueur_villes/intrus.bin"], "lueur_villes/nuit.bin", "lueur_villes/intrus.bin");
        var (zipIntrus, dIntrus) = Carte(["lueur_villes/nuit.bin", "../dehors.bin"], "lueur_villes/nuit.bin");
        var plugin = Installation.DossierPlugin(Essai.XPlane());
        // Flipping a bit of the last byte makes the bytes disagree with the descriptor's hash. It
        // is flipped back before the valid install further down.
        zip[^1] ^= 1;

        Assert.Throws<InvalidDataException>(() => CarteLueurVilles.Installer(plugin, zip, d));
        Assert.Throws<InvalidDataException>(() => CarteLueurVilles.Installer(plugin, zipIntrus, dIntrus));
        // Both refusals happen without even creating the plugin folder.
        Assert.False(Directory.Exists(plugin));

        zip[^1] ^= 1;
        CarteLueurVilles.Installer(plugin, zip, d);
        // With one named file deleted, the map no longer counts as in place, and Copier refuses
        // such an incomplete source.
        File.Delete(Path.Combine(plugin, "lueur_villes", "intrus.bin"));
        Assert.False(CarteLueurVilles.EnPlace(plugin, d));
        Assert.Throws<InvalidOperationException>(() => CarteLueurVilles.Copier(plugin, Essai.Dossier(), d));
    }

    private static string AvecLanceur(string xplane)
    {
        // An empty file at the Lanceur path is enough for the launcher to count as present.
        Directory.CreateDirectory(Path.GetDirectoryName(EntreesMenuLinux.Lanceur(xplane))!);
        File.WriteAllText(EntreesMenuLinux.Lanceur(xplane), "");
        return xplane;
    }

    [Fact]
    public void L_entree_de_menu_d_un_XPlane_se_pose_a_l_installation_et_part_a_la_desinstallation()
    {
        // Runs on Linux only, where Dossier lies under the redirected home.
        if (!OperatingSystem.IsLinux()) return;
        // Quotes and a percent sign in the folder name check that the entry's fields carry the
        // path through.
        var xplane = Essai.XPlane(nom: "X-Plane 12 \"test\" 100%");
        var entree = Path.Combine(EntreesMenuLinux.Dossier(), EntreesMenuLinux.NomXPlane(xplane));
        Assert.StartsWith(Essai.Maison, entree);

        // The package carries the Linux launcher, so installing it writes the menu entry.
        Installation.Installer(Essai.Paquet(("64/lin.xpl", "v1"), ("rain_streak_release/BelvoBexLauncher", "")), xplane, "1.0.0");
        var texte = File.ReadAllText(entree);
        // Exec holds the launcher path as ArgumentExec writes it, while X-BelvoBex-XPlane holds
        // the raw folder path.
        Assert.Contains("Exec=" + EntreesMenuLinux.ArgumentExec(EntreesMenuLinux.Lanceur(xplane)) + "\n", texte);
        Assert.Contains("X-BelvoBex-XPlane=" + xplane + "\n", texte);

        Installation.Desinstaller(xplane);
        Assert.False(File.Exists(entree));
    }

    [Fact]
    public void L_entree_d_un_autre_XPlane_au_lanceur_present_ne_cede_qu_a_une_premiere_installation()
    {
        string a = AvecLanceur(Essai.XPlane()), b = AvecLanceur(Essai.XPlane()), sansLanceur = Essai.XPlane();
        var menu = Essai.Dossier();
        string De(string x) => Path.Combine(menu, EntreesMenuLinux.NomXPlane(x));

        // Without a launcher no entry is written, even on a first install.
        Assert.False(EntreesMenuLinux.PoserXPlane(sansLanceur, menu, true));
        Assert.True(EntreesMenuLinux.PoserXPlane(a, menu));
        // While a's entry stands with a's launcher present, b is refused unless it is b's first
        // install. That install replaces a's entry, leaving only b's.
        Assert.False(EntreesMenuLinux.PoserXPlane(b, menu));
        Assert.True(EntreesMenuLinux.PoserXPlane(b, menu, premiereInstallation: true));
        Assert.Equal([De(b)], Directory.GetFiles(menu));
        // Le lanceur de b parti, son entrée n'empêche plus celle de a.
        File.Delete(EntreesMenuLinux.Lanceur(b));
        // With b's launcher gone, a retakes the slot without a first-install flag.
        Assert.True(EntreesMenuLinux.PoserXPlane(a, menu));
        Assert.Equal([De(a)], Directory.GetFiles(menu));
        // b's entry is already gone, so this call shows that removing a missing entry does not
        // throw.
        EntreesMenuLinux.RetirerXPlane(b, menu);
        EntreesMenuLinux.RetirerXPlane(a, menu);
        Assert.Empty(Directory.GetFiles(menu));
    }
}
