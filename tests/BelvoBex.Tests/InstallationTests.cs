using System.Text.Json;
using BelvoBex.Licence;

namespace BelvoBex.Tests;

public class InstallationTests
{
    [Fact]
    public void Installer_pose_le_paquet_puis_garde_la_version_remplacee()
    {
        var xplane = Essai.XPlane();
        using var journal = JournalPoses.PourUnEssai(Path.Combine(Essai.Dossier(), "poses.log"));
        var plugin = Installation.DossierPlugin(xplane);

        Assert.Equal(3, Installation.Installer(Essai.Paquet(("64/lin.xpl", "v1"), ("reglages.txt", "defaut"), ("ancien.txt", "a")), xplane, "1.0.0"));
        File.WriteAllText(Path.Combine(plugin, "reglages.txt"), "les miens");
        Assert.Equal(1, Installation.Installer(Essai.Paquet(("64/lin.xpl", "v2"), ("reglages.txt", "defaut")), xplane, "1.1.0"));

        var fiche = JsonSerializer.Deserialize<Manifeste>(File.ReadAllText(Path.Combine(plugin, Installation.NomManifeste)))!;
        Assert.Equal("1.1.0", fiche.Version);
        Assert.Equal(["64/lin.xpl", "reglages.txt"], fiche.Fichiers.Order());
        Assert.Equal("v2", File.ReadAllText(Path.Combine(plugin, "64", "lin.xpl")));
        Assert.Equal("les miens", File.ReadAllText(Path.Combine(plugin, "reglages.txt")));
        Assert.False(File.Exists(Path.Combine(plugin, "ancien.txt")));
        // La version remplacée, gardée pour y revenir.
        var precedente = Path.Combine(plugin, Installation.DossierPrecedente);
        Assert.Equal("v1", File.ReadAllText(Path.Combine(precedente, "64", "lin.xpl")));
        Assert.Equal("a", File.ReadAllText(Path.Combine(precedente, "ancien.txt")));
        Assert.Equal("1.0.0", Installation.VersionPrecedente(xplane));
    }

    [Fact]
    public void Installer_refuse_un_dossier_sans_XPlane_et_un_chemin_qui_sort_du_plugin()
    {
        using var journal = JournalPoses.PourUnEssai(Path.Combine(Essai.Dossier(), "poses.log"));
        Assert.Throws<InvalidOperationException>(() => Installation.Installer(Essai.Paquet(("a", "a")), Essai.Dossier(), "1.0.0"));
        var xplane = Essai.XPlane();
        Assert.Throws<InvalidDataException>(() => Installation.Installer(Essai.Paquet(("../dehors.txt", "x")), xplane, "1.0.0"));
        Assert.False(File.Exists(Path.Combine(xplane, "Resources", "plugins", "dehors.txt")));
    }
}
