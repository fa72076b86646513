/*
 * Tests editing Steam launch options so the simulator starts through the BelvoBex launcher, hiding
 * and restoring the Steam banner, and choosing how to start the simulator. Essai.Steam returns a
 * Steam folder, a simulator folder and a user's localconfig.vdf. Steam.Ecrire returns how many
 * configs it changed, throws while its running check reports Steam as up, and keeps one copy of
 * the original file. AvecLanceur and SansLanceur edit a launch option string around %command%, and
 * LancementXPlane.Preparer picks Steam, the launcher or the bare executable from what is on disk.
 */
using BelvoBex.Licence;

namespace BelvoBex.Tests;

/// <summary>L'option de lancement dans Steam, son bandeau, et la façon de lancer X-Plane.</summary>
public class SteamTests
{
    [Fact]
    public void Ecrire_pose_l_option_devant_celle_de_l_utilisateur_puis_la_retire_seule()
    {
        var (steam, xplane, config) = Essai.Steam();
        var lanceur = EntreesMenuLinux.Lanceur(xplane);
        var avant = File.ReadAllText(config);

        // The last argument is the running check, and false lets the write go ahead; writing again
        // once the option is present changes nothing and returns 0.
        Assert.Equal(1, Steam.Ecrire(steam, lanceur, true, () => false));
        Assert.True(Steam.OptionPosee(steam, lanceur));
        // Walks the nested VDF blocks down to the app entry to read LaunchOptions: the quoted
        // launcher and %command% come before the user's existing -vulkan.
        Assert.Equal("\"" + lanceur + "\" %command% -vulkan",
            NoeudVdf.Lire(File.ReadAllText(config)).BlocExistant("UserLocalConfigStore")!.BlocExistant("Software")!.BlocExistant("Valve")!
                .BlocExistant("Steam")!.BlocExistant("apps")!.BlocExistant(Steam.AppXPlane12)!.Valeur("LaunchOptions"));
        Assert.Equal(0, Steam.Ecrire(steam, lanceur, true, () => false));

        // Removal returns 1 and leaves exactly the user's -vulkan.
        Assert.Equal(1, Steam.Ecrire(steam, lanceur, false, () => false));
        Assert.False(Steam.OptionPosee(steam, lanceur));
        Assert.Contains("\"LaunchOptions\"\t\t\"-vulkan\"", File.ReadAllText(config));
        // L'original est gardé une fois, tel quel.
        Assert.Equal(avant, File.ReadAllText(config + ".avant-belvobex"));
    }

    [Fact]
    public void L_option_prend_la_place_de_command_et_s_en_va_sans_rien_laisser()
    {
        const string l = "/jeux/XP/BelvoBexLauncher";
        // Cases: an empty value, a bare option, %command% already mid-line, and padding around an
        // upper-case %COMMAND%. The launcher goes just before %command%, which is written in lower
        // case with the padding trimmed; applying it again changes nothing, and removal keeps the
        // trimmed, lower-cased text.
        string[] avant = ["", "-vulkan", "A=1 %command% -x", "  A=1 %COMMAND%  "];
        string[] avec = [$"\"{l}\" %command%", $"\"{l}\" %command% -vulkan", $"A=1 \"{l}\" %command% -x", $"A=1 \"{l}\" %command%"];
        Assert.Equal(avec, avant.Select(a => Steam.AvecLanceur(a, l)));
        Assert.Equal(avec, avec.Select(a => Steam.AvecLanceur(a, l)));
        Assert.Equal(["", "-vulkan", "A=1 %command% -x", "A=1 %command%"], avec.Select(a => Steam.SansLanceur(a, l)));
    }

    [Fact]
    public void Ecrire_refuse_tant_que_Steam_tourne_et_ne_cree_rien_pour_retirer()
    {
        var (steam, xplane, config) = Essai.Steam();
        // A second user config holding an empty store, which a removal must leave as it is.
        var autre = Path.Combine(Directory.CreateDirectory(Path.Combine(steam, "userdata", "2", "config")).FullName, "localconfig.vdf");
        File.WriteAllText(autre, "\"UserLocalConfigStore\" { }");
        var avant = File.ReadAllText(config);

        var lanceur = EntreesMenuLinux.Lanceur(xplane);

        // With the check reporting Steam as running, Ecrire throws and the config stays byte for
        // byte the same.
        Assert.Throws<InvalidOperationException>(() => Steam.Ecrire(steam, lanceur, true, () => true));
        Assert.Equal(avant, File.ReadAllText(config));
        // Removing when no option was ever written changes no config and returns 0.
        Assert.Equal(0, Steam.Ecrire(steam, lanceur, false, () => false));
        Assert.Equal("\"UserLocalConfigStore\" { }", File.ReadAllText(autre));
        Assert.Equal(xplane, Steam.SansOption([Essai.XPlane(), xplane], steam, EntreesMenuLinux.Lanceur));
    }

    [Fact]
    public void Le_bandeau_Steam_se_masque_puis_se_retablit_pour_un_XPlane()
    {
        var xplane = Essai.XPlane();

        // A trailing slash still matches the same install, and the banner file lives under the
        // test's home folder.
        Assert.True(MasqueBandeauSteam.Masquer(xplane + "/", null));
        Assert.True(MasqueBandeauSteam.EstMasque(xplane, null));
        Assert.StartsWith(Essai.Maison, MasqueBandeauSteam.Fichier);
        Assert.True(MasqueBandeauSteam.Retablir(xplane, null));
        Assert.False(MasqueBandeauSteam.EstMasque(xplane, null));
    }

    [Fact]
    public void Preparer_passe_par_Steam_le_lanceur_ou_X_Plane_seul_et_previent_de_ce_qui_manque()
    {
        var steam = Essai.XPlane(Path.Combine(Essai.Dossier(), "steamapps", "common"));
        var parSteam = LancementXPlane.Preparer(steam);
        // An install under steamapps/common is started through Steam's address, with a warning
        // that something is not installed.
        Assert.Equal((FaconLancement.Steam, LancementXPlane.AdresseSteam), (parSteam.Facon, parSteam.Commande.FileName));
        Assert.Contains("n'est pas installé", parSteam.Avertissement);

        var xplane = Essai.XPlane();
        // With the plugin installed but no launcher file, Preparer falls back to the executable,
        // run from the install folder, and warns that the launcher is missing.
        Installation.Installer(Essai.Paquet(("64/lin.xpl", "v1")), xplane, "1.0.0");
        var seul = LancementXPlane.Preparer(xplane);
        Assert.Equal((FaconLancement.XPlaneSeul, Path.Combine(xplane, Plateforme.ExecutableXPlane), xplane),
            (seul.Facon, seul.Commande.FileName, seul.Commande.WorkingDirectory));
        Assert.Contains("lanceur de BelvoBex manque", seul.Avertissement);

        // An empty launcher file is enough to switch to the launcher, with no warning.
        Directory.CreateDirectory(Path.GetDirectoryName(EntreesMenuLinux.Lanceur(xplane))!);
        File.WriteAllText(EntreesMenuLinux.Lanceur(xplane), "");
        var lanceur = LancementXPlane.Preparer(xplane);
        Assert.Equal((FaconLancement.Lanceur, EntreesMenuLinux.Lanceur(xplane), null), (lanceur.Facon, lanceur.Commande.FileName, lanceur.Avertissement));

        // A manifest cut down to "{" makes the warning report a damaged install.
        File.WriteAllText(Path.Combine(Installation.DossierPlugin(xplane), Installation.NomManifeste), "{");
        Assert.Contains("abîmée", LancementXPlane.Preparer(xplane).Avertissement);
    }
}
