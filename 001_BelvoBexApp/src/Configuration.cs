using System.IO;
using System.Reflection;
using BelvoBex.Licence;

namespace BelvoBex.App;

/// <summary>Réglages de l'application : portail de licences, version et ressources embarquées.</summary>
public static class Configuration
{
    /// <summary>
    /// Computed once on first access; the stream is disposed after hashing. Null when no plugin is
    /// embedded.
    /// </summary>
    private static readonly Lazy<string?> empreintePlugin = new(() =>
    {
        using var paquet = PaquetPlugin();
        return paquet is null ? null : SuiviPlugin.EmpreinteDuPaquet(paquet);
    });

    public const string AdresseParDefaut = "https://licences.portail.example/";

    /// <summary>Variable d'environnement pour viser un autre portail (tests, mise en route).</summary>
    public static Uri AdressePortail
    {
        get
        {
            var surEnvironnement = Environment.GetEnvironmentVariable("BELVOBEX_PORTAIL");
            // Read on every access. Trailing slashes are reduced to exactly one so relative paths
            // combine under it: "/api//" becomes "/api/". An ill-formed value throws
            // UriFormatException.
            return new(string.IsNullOrWhiteSpace(surEnvironnement) ? AdresseParDefaut : surEnvironnement.TrimEnd('/') + "/");
        }
    }

    /// <summary>
    /// Version affichée et comparée aux mises à jour, sans le suffixe « +build ».
    /// </summary>
    public static string Version =>
        Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?.Split('+')[0]
        ?? "0.0.0";

    /// <summary>
    /// The name must match the manifest name exactly; a missing resource gives null.
    /// </summary>
    private static Stream? Ressource(string nom) =>
        Assembly.GetExecutingAssembly().GetManifestResourceStream(nom);

    /// <summary>Clé publique pour les licences.</summary>
    public static string ClePubliquePem
    {
        get
        {
            // A missing key throws rather than letting licence checks run without one.
            using var ressource = Ressource("cle_publique.pem")
                                  ?? throw new InvalidOperationException("clé publique absente de l'application");
            using var lecteur = new StreamReader(ressource);
            return lecteur.ReadToEnd();
        }
    }

    /// <summary>Clé publique pour les listes de mise à jour.</summary>
    public static string ClePubliqueVersionsPem
    {
        get
        {
            using var ressource = Ressource("cle_versions.pem")
                                  ?? throw new InvalidOperationException("clé des versions absente de l'application");
            using var lecteur = new StreamReader(ressource);
            return lecteur.ReadToEnd();
        }
    }

    /// <summary>Paquet du plugin embarqué par le build ; absent dans un build de développement.</summary>
    public static Stream? PaquetPlugin() => Ressource("plugin.zip");

    /// <summary>Empreinte du plugin embarqué, calculée une seule fois.</summary>
    public static string? EmpreintePlugin => empreintePlugin.Value;

    /// <summary>La carte attendue d'après les ressources embarquées.</summary>
    public static CarteLueurVilles.Descripteur? CarteAttendue()
    {
        using var ressource = Ressource("carte_lueur_villes.json");
        // Null when the build embeds no map.
        return ressource is null ? null : CarteLueurVilles.Lire(ressource);
    }
}
