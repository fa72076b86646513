using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace BelvoBex.Tests;

/// <summary>
/// Ce que les essais partagent : un dossier temporaire par essai, un X-Plane fait à la main, un paquet
/// du plugin. Le dossier personnel et les données du processus d'essai sont détournés une fois pour
/// toutes vers un dossier temporaire, pour que rien ne s'écrive hors des essais.
/// </summary>
internal static class Essai
{
    public static readonly string Maison = Path.Combine(Path.GetTempPath(), "belvobex-essais-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Detourner()
    {
        Directory.CreateDirectory(Maison);
        Environment.SetEnvironmentVariable("HOME", Maison);
        // Créés d'avance : .NET ne rend un dossier spécial que s'il existe, sinon "" et tout irait au dossier courant.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Maison, "donnees")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Maison, "config")).FullName);
    }

    /// <summary>Le dossier qui porte BelvoBex.sln : la racine du dépôt.</summary>
    public static string Racine()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "BelvoBex.sln"))) d = d.Parent!;
        return d.FullName;
    }

    /// <summary>Un dossier neuf, propre à un essai.</summary>
    public static string Dossier()
    {
        var d = Path.Combine(Maison, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Un X-Plane 12 tel que ce système le reconnaît : son exécutable et Resources/plugins.</summary>
    public static string XPlane(string? parent = null, string nom = "X-Plane 12")
    {
        var xplane = Path.Combine(parent ?? Dossier(), nom);
        Directory.CreateDirectory(Path.Combine(xplane, "Resources", "plugins"));
        File.WriteAllText(Path.Combine(xplane, BelvoBex.Licence.Plateforme.ExecutableXPlane), "");
        return xplane;
    }

    /// <summary>
    /// Un dossier Steam dont <c>libraryfolders.vdf</c> nomme une seconde bibliothèque, où
    /// <c>appmanifest_2014780.acf</c> mène à un X-Plane ; celui du dossier d'origine mène à un dossier vide.
    /// Le <c>localconfig.vdf</c> d'un compte porte déjà une option de l'utilisateur pour X-Plane.
    /// </summary>
    public static (string Steam, string XPlane, string Config) Steam()
    {
        string steam = Dossier(), bibliotheque = Dossier();
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(steam, "steamapps")).FullName, "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"0\"\t{{ \"path\" \"{steam}\" }}\n\t\"1\"\t{{ \"path\" \"{bibliotheque}\" }}\n}}\n");
        foreach (var (dossier, nom) in new[] { (steam, "Parti"), (bibliotheque, "X-Plane 12") })
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(dossier, "steamapps")).FullName, "appmanifest_2014780.acf"),
                $"\"AppState\"\n{{\n\t\"appid\"\t\"2014780\"\n\t\"installdir\"\t\"{nom}\"\n}}\n");
        var config = Path.Combine(Directory.CreateDirectory(Path.Combine(steam, "userdata", "1", "config")).FullName, "localconfig.vdf");
        File.WriteAllText(config, "\"UserLocalConfigStore\" { \"Software\" { \"Valve\" { \"Steam\" { \"apps\" { \"2014780\" { \"LaunchOptions\" \"-vulkan\" } } } } } }");
        return (steam, XPlane(Path.Combine(bibliotheque, "steamapps", "common")), config);
    }

    /// <summary>Un paquet du plugin : chaque fichier sous <c>BelvoBex/</c>.</summary>
    public static MemoryStream Paquet(params (string Chemin, string Contenu)[] fichiers)
    {
        var flux = new MemoryStream();
        using (var zip = new ZipArchive(flux, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (chemin, contenu) in fichiers)
                using (var ecriture = new StreamWriter(zip.CreateEntry("BelvoBex/" + chemin).Open()))
                    ecriture.Write(contenu);
        flux.Position = 0;
        return flux;
    }
}
