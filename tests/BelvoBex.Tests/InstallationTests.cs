/*
 * Tests laying the plugin into an X-Plane: the manifest written at NomManifeste, the replaced
 * version kept in DossierPrecedente, refusal of bad targets and paths, finding X-Planes from the
 * install list and Steam libraries, uninstalling, a one-step rollback, and the full uninstall that
 * also clears the Steam option. Desinstaller and RevenirALaVersionPrecedente work from the
 * manifest's file list. When that list is unreadable, only a supplied package lets uninstalling go
 * ahead. Tests that write to the pose journal redirect it with JournalPoses.PourUnEssai for as
 * long as the handle lives.
 */
using System.Text.Json;
using BelvoBex.Licence;

namespace BelvoBex.Tests;

public class InstallationTests
{
    [Fact]
    public void Installer_pose_le_paquet_puis_garde_la_version_remplacee()
    {
        var xplane = Essai.XPlane();
        // The redirected pose journal stays in effect until this handle is disposed at the end of
        // the test.
        using var journal = JournalPoses.PourUnEssai(Path.Combine(Essai.Dossier(), "poses.log"));
        var plugin = Installation.DossierPlugin(xplane);

        // The first install lays all three files and returns 3.
        Assert.Equal(3, Installation.Installer(Essai.Paquet(("64/lin.xpl", "v1"), ("reglages.txt", "defaut"), ("ancien.txt", "a")), xplane, "1.0.0"));
        File.WriteAllText(Path.Combine(plugin, "reglages.txt"), "les miens");
        // This returns 1: lin.xpl is the only file whose content changes. The user's reglages.txt
        // is kept, and ancien.txt, absent from the new package, goes.
        Assert.Equal(1, Installation.Installer(Essai.Paquet(("64/lin.xpl", "v2"), ("reglages.txt", "defaut")), xplane, "1.1.0"));

        // The manifest lists both files of the new package, reglages.txt included although its
        // user content was left alone.
        var fiche = JsonSerializer.Deserialize<Manifeste>(File.ReadAllText(Path.Combine(plugin, Installation.NomManifeste)))!;
        Assert.Equal("1.1.0", fiche.Version);
        Assert.Equal(["64/lin.xpl", "reglages.txt"], fiche.Fichiers.Order());
        Assert.Equal("v2", File.ReadAllText(Path.Combine(plugin, "64", "lin.xpl")));
        Assert.Equal("les miens", File.ReadAllText(Path.Combine(plugin, "reglages.txt")));
        Assert.False(File.Exists(Path.Combine(plugin, "ancien.txt")));
        // La version remplacée, gardée pour y revenir.
        var precedente = Path.Combine(plugin, Installation.DossierPrecedente);
        // The whole replaced set, including ancien.txt, sits in DossierPrecedente with its old
        // content, and VersionPrecedente reads 1.0.0 from it.
        Assert.Equal("v1", File.ReadAllText(Path.Combine(precedente, "64", "lin.xpl")));
        Assert.Equal("a", File.ReadAllText(Path.Combine(precedente, "ancien.txt")));
        Assert.Equal("1.0.0", Installation.VersionPrecedente(xplane));
    }

    [Fact]
    public void Installer_refuse_un_dossier_sans_XPlane_et_un_chemin_qui_sort_du_plugin()
    {
        using var journal = JournalPoses.PourUnEssai(Path.Combine(Essai.Dossier(), "poses.log"));
        // A folder lacking the X-Plane executable and Resources/plugins throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => Installation.Installer(Essai.Paquet(("a", "a")), Essai.Dossier(), "1.0.0"));
        var xplane = Essai.XPlane();
        // A ../ entry would land in Resources/plugins itself. It is rejected as invalid data, and
        // no file appears there.
        Assert.Throws<InvalidDataException>(() => Installation.Installer(Essai.Paquet(("../dehors.txt", "x")), xplane, "1.0.0"));
        Assert.False(File.Exists(Path.Combine(xplane, "Resources", "plugins", "dehors.txt")));
    }

    [Fact]
    public void TrouverXPlane_reunit_le_fichier_des_installations_et_les_bibliotheques_Steam()
    {
        // Essai.Steam gives two libraries: the main one's manifest points at a missing folder, the
        // second at a real X-Plane.
        var (steam, deSteam, _) = Essai.Steam();
        var xplane = Essai.XPlane();
        var liste = Path.Combine(Essai.Dossier(), "x-plane_install_12.txt");
        // The list holds xplane with a trailing slash, a folder without X-Plane, a blank line, and
        // the Steam X-Plane that Steam also reports.
        File.WriteAllLines(liste, [xplane + "/", Essai.Dossier(), "", deSteam]);
        // A Log.txt marks deSteam as the one launched last, which puts it first when no icon set
        // is given.
        File.WriteAllText(Path.Combine(deSteam, "Log.txt"), "lancé en dernier");

        // La bibliothèque dont le dossier n'a plus d'X-Plane ne donne rien ; un doublon compte une fois.
        Assert.Equal([deSteam], Steam.XPlanes(steam));
        // The slash-ended entry matches xplane, the non-X-Plane folder and blank line drop out,
        // and deSteam, found twice, appears once.
        Assert.Equal([deSteam, xplane], Installation.TrouverXPlane(liste, null, Steam.XPlanes(steam)));
        // Celui que sert une icône passe devant celui lancé en dernier.
        Assert.Equal([xplane, deSteam], Installation.TrouverXPlane(liste, new HashSet<string> { xplane }, Steam.XPlanes(steam)));
    }

    [Fact]
    public void Desinstaller_retire_fichiers_sauvegarde_et_restes_mais_garde_les_reglages()
    {
        var xplane = Essai.XPlane();
        var plugin = Installation.DossierPlugin(xplane);
        // Two installs leave a previous-version folder beside the current files.
        Installation.Installer(Essai.Paquet(("64/lin.xpl", "v1"), ("reglages.txt", "defaut"), ("doc/a.txt", "a")), xplane, "1.0.0");
        Installation.Installer(Essai.Paquet(("64/lin.xpl", "v2"), ("reglages.txt", "defaut"), ("doc/a.txt", "a")), xplane, "1.1.0");
        // A stray .tmp file that no manifest names.
        File.WriteAllText(Path.Combine(plugin, "64", "lin.xpl.tmp"), "reste");

        // Uninstalling returns 2 and leaves only reglages.txt, so the backup and the stray file go
        // as well. A second call finds nothing and returns 0.
        Assert.Equal(2, Installation.Desinstaller(xplane));
        Assert.Equal([Path.Combine(plugin, "reglages.txt")], Directory.GetFileSystemEntries(plugin));
        Assert.Equal(0, Installation.Desinstaller(xplane));
    }

    [Fact]
    public void Fiche_illisible_rien_ne_se_retire_sans_paquet_et_le_paquet_complete_ce_qu_elle_nomme()
    {
        var xplane = Essai.XPlane();
        var plugin = Installation.DossierPlugin(xplane);
        Installation.Installer(Essai.Paquet(("64/lin.xpl", "v1"), ("reglages.txt", "defaut"), ("doc/a.txt", "a")), xplane, "1.0.0");
        // Une pose interrompue : la fiche coupée en plein milieu nomme encore doc/a.txt.
        File.WriteAllText(Path.Combine(plugin, Installation.NomManifeste), "{\"Version\":\"1.0.0\",\"Fichiers\":[\"doc/a.txt\",\"64/");

        // With no package to fall back on, the truncated manifest makes RefusDesinstallation name
        // this X-Plane. Desinstaller and the rollback then both throw, and doc/a.txt stays.
        Assert.Contains(xplane, Installation.RefusDesinstallation([Essai.XPlane(), xplane], null));
        Assert.Throws<InvalidOperationException>(() => Installation.Desinstaller(xplane));
        Assert.True(File.Exists(Path.Combine(plugin, "doc", "a.txt")));
        Assert.Throws<InvalidOperationException>(() => Installation.RevenirALaVersionPrecedente(xplane));

        // Once a package can be opened, the refusal lifts. The folder ends with reglages.txt
        // alone, so doc/a.txt, named only by the broken manifest, and lin.xpl, named only by the
        // package, are both gone.
        Func<Stream?> paquet = () => Essai.Paquet(("64/lin.xpl", "v1"));
        Assert.Null(Installation.RefusDesinstallation([xplane], paquet));
        Assert.Equal(2, Installation.Desinstaller(xplane, paquet));
        Assert.Equal([Path.Combine(plugin, "reglages.txt")], Directory.GetFileSystemEntries(plugin));
    }

    [Fact]
    public void Revenir_retablit_la_version_precedente_et_ecarte_celle_quittee()
    {
        var xplane = Essai.XPlane();
        var plugin = Installation.DossierPlugin(xplane);
        var journal = Path.Combine(Essai.Dossier(), "poses.log");
        using var _ = JournalPoses.PourUnEssai(journal);
        Installation.Installer(Essai.Paquet(("64/lin.xpl", "v1"), ("ancien.txt", "a")), xplane, "1.0.0");
        Installation.Installer(Essai.Paquet(("64/lin.xpl", "v2"), ("neuf.txt", "n")), xplane, "1.1.0");

        // The rollback returns the restored version: lin.xpl is v1 again, ancien.txt is back, and
        // neuf.txt, only in 1.1.0, is gone.
        Assert.Equal("1.0.0", Installation.RevenirALaVersionPrecedente(xplane));
        Assert.Equal("v1", File.ReadAllText(Path.Combine(plugin, "64", "lin.xpl")));
        Assert.True(File.Exists(Path.Combine(plugin, "ancien.txt")));
        Assert.False(File.Exists(Path.Combine(plugin, "neuf.txt")));
        Assert.Equal("1.0.0", Installation.LireManifeste(xplane)!.Version);
        // SuiviPlugin records the version left behind. The journal line gives the X-Plane path
        // without the home folder, then old → restored.
        Assert.Equal("1.1.0", SuiviPlugin.VersionEcartee(xplane));
        Assert.Contains("retour fait — " + JournalPoses.SansDossierPersonnel(xplane) + " — 1.1.0 → 1.0.0", File.ReadAllText(journal));
        // Un seul pas en arrière.
        Assert.Null(Installation.VersionPrecedente(xplane));
        // The kept version was used by the rollback, so a second rollback throws.
        Assert.Throws<InvalidOperationException>(() => Installation.RevenirALaVersionPrecedente(xplane));
    }

    /// <summary>Ce que fait <c>--desinstaller</c> (App.DesinstallerTout) : trouver, refuser s'il le faut, retirer
    /// l'option de Steam, puis le plugin de chaque X-Plane.</summary>
    [Fact]
    public void Desinstallation_complete_retire_l_option_Steam_puis_le_plugin_de_chaque_XPlane()
    {
        var (steam, deSteam, _) = Essai.Steam();
        var xplane = Essai.XPlane();
        var liste = Path.Combine(Essai.Dossier(), "x-plane_install_12.txt");
        File.WriteAllLines(liste, [xplane, Essai.XPlane()]);
        foreach (var x in new[] { xplane, deSteam })
            Installation.Installer(Essai.Paquet(("64/lin.xpl", "v1")), x, "1.0.0");
        // Lanceur is the launcher path inside a plugin folder. Ecrire with true sets the Steam
        // option for deSteam's launcher before the uninstall runs.
        string Lanceur(string x) => Path.Combine(Installation.DossierPlugin(x), "rain_streak_release", "BelvoBexLauncher.exe");
        Steam.Ecrire(steam, Lanceur(deSteam), true, () => false);

        // Aucun X-Plane n'est lancé depuis ces dossiers.
        using (Plateforme.PourUnEssai(Path.GetDirectoryName(Path.GetDirectoryName(xplane))!))
            Assert.False(Installation.XPlaneTourne());
        // ADesinstaller keeps xplane and deSteam, which carry the plugin, and drops the bare
        // X-Plane from the list.
        var possibles = Installation.ADesinstaller(Installation.TrouverXPlane(liste, null, Steam.XPlanes(steam)));
        Assert.Equal(new[] { xplane, deSteam }.Order(), possibles.Order());
        Assert.Null(Installation.RefusDesinstallation(possibles, null));
        // The Steam option is cleared only for X-Planes inside a Steam library, before any plugin
        // folder is removed.
        foreach (var x in possibles.Where(Steam.EstDeSteam))
            Steam.Ecrire(steam, Lanceur(x), false, () => false);
        foreach (var x in possibles)
            Installation.Desinstaller(x, null);

        // The option is gone and neither X-Plane keeps a plugin folder.
        Assert.False(Steam.OptionPosee(steam, Lanceur(deSteam)));
        Assert.All(possibles, x => Assert.False(Directory.Exists(Installation.DossierPlugin(x))));
    }
}
