using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelvoBex.Licence;

// La carte du plugin Lueur des villes, livrée séparément du plugin : le serveur
// ne la remet qu'à une licence et un PC activés.
public static class CarteLueurVilles
{
    /// <summary>
    /// Path relative to the plugin folder. EnPlace reads this marker to check the package, and
    /// Retirer reads its file list.
    /// </summary>
    public const string Marque = "lueur_villes/carte.json";

    /// <summary>
    /// A JSON literal null throws here. Malformed JSON throws JsonException from the serializer
    /// instead.
    /// </summary>
    public static Descripteur Lire(Stream json) => JsonSerializer.Deserialize<Descripteur>(json, Json)
        ?? throw new InvalidDataException("descripteur de carte vide");

    /// <summary>
    /// Returns null when the marker is absent, unreadable or not valid JSON, so a damaged marker
    /// counts as no map. Other exceptions still propagate.
    /// </summary>
    static Descripteur? Posee(string dossierPlugin)
    {
        string chemin = Path.Combine(dossierPlugin, Marque);
        try
        {
            return File.Exists(chemin)
                ? JsonSerializer.Deserialize<Descripteur>(File.ReadAllText(chemin), Json)
                : null;
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            return null;
        }
    }

    // Posée quand le dépôt de la carte courante a été lu en entier. Le marqueur
    // ne peut pas se contenter de dire « carte installée quelque part » : une
    // version plus ancienne laisserait alors passer la précédente.
    public static bool EnPlace(string dossierPlugin, Descripteur d)
    {
        Descripteur? posee = Posee(dossierPlugin);
        // The listed files must exist, but their content is not hashed again.
        return posee is not null && posee.Sha256 == d.Sha256
            && d.Fichiers.All(f => File.Exists(Path.Combine(dossierPlugin, f)));
    }

    public static async Task<byte[]> Telecharger(HttpClient http, Descripteur d,
        string cle, string empreinte, IProgress<double>? progression = null, CancellationToken ct = default)
    {
        using HttpRequestMessage demande = new(HttpMethod.Post, "api/v1/cartes/" + Uri.EscapeDataString(d.Nom))
        {
            Content = JsonContent.Create(new { cle, machine_empreinte = empreinte }),
        };
        using HttpResponseMessage r = await http.SendAsync(demande, HttpCompletionOption.ResponseHeadersRead, ct);
        // Every non-success status gets the same licence/PC message, whatever its cause.
        if (!r.IsSuccessStatusCode)
            throw new InvalidOperationException(Textes.T("Le serveur refuse la carte : licence ou PC non activé."));

        await using Stream flux = await r.Content.ReadAsStreamAsync(ct);
        using MemoryStream tampon = new();
        byte[] morceau = new byte[81920];
        int lu;
        while ((lu = await flux.ReadAsync(morceau, ct)) > 0)
        {
            // Checked before writing, so excess bytes are never buffered. With Taille 0, the first
            // byte throws before the progress division runs.
            if (tampon.Length + lu > d.Taille)
                throw new InvalidDataException(Textes.T("La carte reçue n'est pas celle attendue."));
            tampon.Write(morceau, 0, lu);
            // For example, a Taille of 200000 after one 81920-byte chunk reports 0.4096.
            progression?.Report((double)tampon.Length / d.Taille);
        }
        byte[] octets = tampon.ToArray();
        // A short download leaves the loop quietly; only this size and hash check rejects it.
        Controler(octets, d);
        return octets;
    }

    static void Controler(byte[] octets, Descripteur d)
    {
        // The hash is compared in lower-case hex, so the descriptor's Sha256 must be lower case.
        if (octets.Length != d.Taille
            || Convert.ToHexString(SHA256.HashData(octets)).ToLowerInvariant() != d.Sha256)
            throw new InvalidDataException(Textes.T("La carte reçue n'est pas celle attendue."));
    }

    // On ne met jamais en place une carte dont l'empreinte n'est pas celle
    // annoncée : un téléchargement interrompu resterait sinon pour de bon.
    public static void Installer(string dossierPlugin, byte[] paquet, Descripteur d)
    {
        // Checked again because the package may not come from Telecharger.
        Controler(paquet, d);

        string racine = Path.GetFullPath(dossierPlugin);
        using ZipArchive zip = new(new MemoryStream(paquet), ZipArchiveMode.Read);

        // On lit la liste avant toute écriture : un fichier que la carte ne nomme
        // pas arrête l'installation avant que rien ne soit écrit.
        List<ZipArchiveEntry> entrees = zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();

        // Un chemin hors du dossier visé (« ../ », chemin absolu) effacerait des
        // fichiers ailleurs. On ne l'écrit donc que si la cible reste dedans.
        foreach (ZipArchiveEntry entree in entrees)
        {
            // Backslashes become '/' before an ordinal, case-sensitive match against Fichiers.
            string relatif = entree.FullName.Replace('\\', '/');
            if (!d.Fichiers.Contains(relatif, StringComparer.Ordinal))
                throw new InvalidDataException(Textes.T("Fichier inattendu dans la carte : {0}", entree.FullName));
        }

        foreach (ZipArchiveEntry entree in entrees)
        {
            string relatif = entree.FullName.Replace('\\', '/');
            string cible = Path.GetFullPath(Path.Combine(racine, relatif));
            // The trailing separator stops a sibling such as "plugin2" from passing as inside
            // "plugin".
            if (!cible.StartsWith(racine + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(Textes.T("Fichier inattendu dans la carte : {0}", entree.FullName));
            Directory.CreateDirectory(Path.GetDirectoryName(cible)!);
            // Extracting to .tmp and then moving means a half-written file never sits under its
            // final name.
            entree.ExtractToFile(cible + ".tmp", overwrite: true);
            File.Move(cible + ".tmp", cible, overwrite: true);
        }

        // The marker is written last, so an interrupted install leaves EnPlace false.
        string marque = Path.Combine(racine, Marque);
        Directory.CreateDirectory(Path.GetDirectoryName(marque)!);
        File.WriteAllText(marque, JsonSerializer.Serialize(d, Json));
    }

    // Copie une carte déjà en place, pour rattacher une atmosphère ajoutée plus
    // tard sans retélécharger ce qu'on possède. Même garde-fou que l'installation :
    // on ne touche que les chemins que la carte nomme.
    public static void Copier(string depuis, string vers, Descripteur d)
    {
        // The source must hold this exact package, complete.
        if (!EnPlace(depuis, d))
            throw new InvalidOperationException(Textes.T("La carte de Lueur des villes n'est pas en place dans ce X-Plane."));

        string racine = Path.GetFullPath(vers);
        foreach (string f in d.Fichiers)
        {
            string cible = Path.GetFullPath(Path.Combine(racine, f));
            if (!cible.StartsWith(racine + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(Textes.T("Fichier inattendu dans la carte : {0}", f));
            Directory.CreateDirectory(Path.GetDirectoryName(cible)!);
            File.Copy(Path.Combine(depuis, f), cible + ".tmp", true);
            File.Move(cible + ".tmp", cible, true);
        }
        // As in Installer, the marker comes last so a partial copy is not taken as in place.
        string marque = Path.Combine(racine, Marque);
        Directory.CreateDirectory(Path.GetDirectoryName(marque)!);
        File.WriteAllText(marque, JsonSerializer.Serialize(d, Json));
    }

    // Retrait d'un plugin désinstallé : on n'efface que ce que le marqueur nomme,
    // sans toucher au reste du plugin (qui peut être neuf).
    public static int Retirer(string dossierPlugin)
    {
        Descripteur? d = Posee(dossierPlugin);
        // Without a readable marker, nothing is deleted.
        if (d is null) return 0;

        int retires = 0;
        // The marker is deleted last, so an interrupted removal can be run again.
        foreach (string f in d.Fichiers.Append(Marque))
        {
            string chemin = Path.Combine(dossierPlugin, f);
            if (File.Exists(chemin)) { File.Delete(chemin); retires++; }
        }
        string racine = Path.Combine(dossierPlugin, "lueur_villes");
        if (Directory.Exists(racine))
        {
            // Longest paths come first, so children are emptied before their parents are tested.
            foreach (string rep in Directory.GetDirectories(racine, "*", SearchOption.AllDirectories)
                .OrderByDescending(x => x.Length))
                if (!Directory.EnumerateFileSystemEntries(rep).Any()) Directory.Delete(rep);
            if (!Directory.EnumerateFileSystemEntries(racine).Any()) Directory.Delete(racine);
        }
        return retires;
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Indentation applies to the
    /// written marker.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public sealed record Descripteur(
        string Nom,
        long Taille,
        string Sha256,
        List<string> Fichiers);
}
