/*
 * Tests backing up the plugin's settings into a zip and restoring them into another simulator
 * install, where aircraft paths under the source root are rebased onto the target root. Regle
 * builds a source install with a settings file, a light placement file and an aircraft profile
 * file, and Sauvegarde writes its backup to a fresh folder. A second test checks that a zip with
 * an entry escaping its folder, or with a file changed after the backup, is refused before
 * anything on disk changes.
 */
using System.IO.Compression;
using BelvoBex.Licence;

namespace BelvoBex.Tests;

public class ReglagesTests
{
    /// <summary>Les placements notés sous la racine <paramref name="r"/> ; le dossier voisin « 2 » reste sous <paramref name="voisin"/>.</summary>
    private static string Placements(string r, string voisin) =>
        $"\"{r}/Aircraft/A.acf\" 1 2\n  \"{r}/Aircraft/B.acf\" 3\r\n\"{voisin}2/C.acf\" 4\n\"/ailleurs/D.acf\" 5\n";

    /// <summary>Un X-Plane aux réglages notés : leurs chemins d'avion sous sa racine, sauf deux.</summary>
    private static (string XPlane, string Plugin) Regle()
    {
        var xplane = Essai.XPlane();
        var plugin = Installation.DossierPlugin(xplane);
        Directory.CreateDirectory(plugin);
        File.WriteAllText(Path.Combine(plugin, "reglages.txt"), "phares=1\n");
        // Passing the same root twice puts the third line in a sibling folder named root plus "2",
        // which shares the root's text as a prefix but is not under it.
        File.WriteAllText(Path.Combine(plugin, "light_placement.txt"), Placements(SauvegardeReglages.Racine(xplane), SauvegardeReglages.Racine(xplane)));
        File.WriteAllText(Path.Combine(plugin, "profils_avions.txt"), $"\"{SauvegardeReglages.Racine(xplane)}/Aircraft/A.acf\" defaut\n");
        return (xplane, plugin);
    }

    private static string Sauvegarde(string xplane)
    {
        var zip = Path.Combine(Essai.Dossier(), SauvegardeReglages.NomParDefaut(DateTime.Now));
        SauvegardeReglages.SauvegarderDans(xplane, zip, DateTime.UtcNow, "PC-1");
        return zip;
    }

    [Fact]
    public void Sauvegarder_puis_restaurer_dans_un_autre_X_Plane_rebase_ses_chemins()
    {
        var (a, pa) = Regle();
        // EtatActuel reports true and 4 for this folder, and the summary below counts the same
        // four aircraft.
        Assert.Equal((true, 4), SauvegardeReglages.EtatActuel(pa));
        var zip = Sauvegarde(a);

        var contenu = SauvegardeReglages.LireFichier(zip);
        Assert.Equal(["reglages.txt", "light_placement.txt", "profils_avions.txt"], contenu.Fiche.Fichiers.Select(f => f.Nom));
        Assert.EndsWith("faite sur PC-1 : tes réglages et des placements de feux pour 4 avion(s).", SauvegardeReglages.Resume(contenu));

        var b = Essai.XPlane();
        var pb = Installation.DossierPlugin(b);
        Directory.CreateDirectory(pb);
        File.WriteAllText(Path.Combine(pb, "reglages.txt"), "les miens");
        var r = SauvegardeReglages.RestaurerDepuis(zip, b, DateTime.UtcNow);

        // Three paths are rewritten: the two placement lines under the old root and the single
        // profile line, while the sibling folder and the outside path stay as they were; the
        // target's previous settings are copied aside first.
        Assert.Equal(3, r.CheminsReecrits);
        Assert.Equal("les miens", File.ReadAllText(Path.Combine(r.CopieAvant!, "reglages.txt")));
        Assert.Equal("phares=1\n", File.ReadAllText(Path.Combine(pb, "reglages.txt")));
        Assert.Equal(Placements(SauvegardeReglages.Racine(b), SauvegardeReglages.Racine(a)),
            File.ReadAllText(Path.Combine(pb, "light_placement.txt")));
        Assert.Equal($"\"{SauvegardeReglages.Racine(b)}/Aircraft/A.acf\" defaut\n", File.ReadAllText(Path.Combine(pb, "profils_avions.txt")));
    }

    [Fact]
    public void Une_sauvegarde_etrangere_ou_abimee_est_refusee_sans_rien_toucher()
    {
        var (a, pa) = Regle();
        void Modifier(string zip, Action<ZipArchive> f) { using var z = ZipFile.Open(zip, ZipArchiveMode.Update); f(z); }

        var etrangere = Sauvegarde(a);
        // An entry named ../dehors.txt points outside the extraction folder, so merely reading the
        // backup throws.
        Modifier(etrangere, z => z.CreateEntry("../dehors.txt"));
        Assert.Throws<InvalidDataException>(() => SauvegardeReglages.LireFichier(etrangere));

        var abimee = Sauvegarde(a);
        // Replacing reglages.txt with other content keeps the zip readable but differs from what
        // was backed up; the restore error names that file.
        Modifier(abimee, z =>
        {
            z.GetEntry("reglages.txt")!.Delete();
            using var w = new StreamWriter(z.CreateEntry("reglages.txt").Open());
            w.Write("phares=2\n");
        });
        File.WriteAllText(Path.Combine(pa, "reglages.txt"), "les miens");
        var e = Assert.Throws<InvalidDataException>(() => SauvegardeReglages.RestaurerDepuis(abimee, a, DateTime.UtcNow));
        Assert.Contains("reglages.txt", e.Message);
        // A refused restore leaves the current settings untouched and creates no copies folder.
        Assert.Equal("les miens", File.ReadAllText(Path.Combine(pa, "reglages.txt")));
        Assert.False(Directory.Exists(Path.Combine(pa, SauvegardeReglages.DossierCopies)));

        // Rien à sauvegarder : une erreur, et pas de zip laissé.
        var vide = Path.Combine(Essai.Dossier(), "vide.zip");
        // An install with no plugin settings has nothing to back up: the call throws and no zip is
        // left in the destination folder.
        Assert.Throws<InvalidOperationException>(() => SauvegardeReglages.SauvegarderDans(Essai.XPlane(), vide, DateTime.UtcNow, "PC-1"));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(vide)!));
    }
}
