using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BelvoBex.Licence;

/// <summary>
/// Les mises à jour : la dernière version annoncée par le serveur, crue
/// seulement sur sa signature, puis le téléchargement vérifié et le
/// remplacement de l'exécutable.
/// </summary>
public static class MisesAJour
{
    public const string RolePlugin = "plugin";
    public const string RoleApplication = "application";

    /// <summary>
    /// Le rôle visé sur CET ordinateur : tel quel sous Windows, suffixé du
    /// nom de la plateforme ailleurs.
    /// </summary>
    public static string RoleIci(string role) =>
        OperatingSystem.IsWindows() ? role : role + "-" + Plateforme.Nom;

    public static Task<ManifesteVersion?> Derniere(HttpClient http, string clePubliqueVersionsPem, CancellationToken ct = default) =>
        DuCanal(http, clePubliqueVersionsPem, "stable", ct);

    /// <summary>
    /// Avec les versions d'essai acceptées, la plus récente des deux canaux ;
    /// à égalité, la stable. Strictement plus récente, seulement.
    /// </summary>
    public static async Task<ManifesteVersion?> Derniere(HttpClient http, string clePubliqueVersionsPem,
        bool essai, CancellationToken ct = default)
    {
        var stable = await DuCanal(http, clePubliqueVersionsPem, "stable", ct);
        if (!essai) return stable;
        var manifesteEssai = await DuCanal(http, clePubliqueVersionsPem, "essai", ct);
        // The trial answer counts only if its signed manifest says "essai". A stable manifest
        // served on that channel is ignored.
        return LaPlusRecente(stable, manifesteEssai?.Canal == "essai" ? manifesteEssai : null);
    }

    /// <summary>Le gagnant : la plus récente, l'égalité à la stable.</summary>
    public static ManifesteVersion? LaPlusRecente(ManifesteVersion? a, ManifesteVersion? b) =>
        a is { } sa ? b is { } sb && sb.PlusRecenteQue(sa.Version) ? sb : sa : b;

    private static async Task<ManifesteVersion?> DuCanal(HttpClient http,
        string clePubliqueVersionsPem, string canal, CancellationToken ct)
    {
        using var r = await http.GetAsync("api/v1/versions/derniere?canal=" + canal, ct);
        // No content and any error status both mean "no version". A network failure still throws.
        if (r.StatusCode == HttpStatusCode.NoContent || !r.IsSuccessStatusCode) return null;
        Annonce? annonce;
        try { annonce = await r.Content.ReadFromJsonAsync<Annonce>(ct); }
        catch (JsonException) { return null; }          // une annonce illisible = "à jour", l'application tourne
        if (annonce?.Manifeste is null || annonce.Signature is null) return null;
        byte[] octets;
        try { octets = Convert.FromBase64String(annonce.Manifeste); }
        catch (FormatException) { return null; }
        // Only the signed bytes become the manifest; nothing else in the announcement is used.
        return ManifesteVersion.Verifier(octets, annonce.Signature, clePubliqueVersionsPem);
    }

    /// <summary>
    /// Le paquet de CE rôle pour CE système, lu tout en vérifiant sa somme
    /// contre le manifeste signé — rien de présenté par le serveur n'est cru.
    /// </summary>
    public static async Task<byte[]> Telecharger(HttpClient http, ManifesteVersion m, string role,
        string cle, string empreinte, IProgress<double>? progression = null, CancellationToken ct = default)
    {
        var paquet = m.Paquet(role) ?? throw new InvalidOperationException(Textes.T("Cette version n'a pas de paquet pour ce système."));
        var (sha, taille) = (paquet.Sha256, paquet.Taille);
        using var demande = new HttpRequestMessage(HttpMethod.Post, "api/v1/versions/" + m.Version + "/" + role);
        demande.Content = JsonContent.Create(new { cle, empreinte });
        // Headers only, so the body is streamed and its size checked while it arrives.
        using var r = await http.SendAsync(demande, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!r.IsSuccessStatusCode) throw new InvalidOperationException(Textes.T("Le serveur refuse le téléchargement : licence ou PC non activé."));
        await using var flux = await r.Content.ReadAsStreamAsync(ct);
        using var tampon = new System.IO.MemoryStream();
        var morceau = new byte[81920];
        int lu;
        while ((lu = await flux.ReadAsync(morceau, ct)) > 0)
        {
            // Stops as soon as the body exceeds the signed size, so an oversized answer is never
            // fully buffered.
            if (tampon.Length + lu > taille) throw new System.IO.InvalidDataException(Textes.T("Le fichier reçu n'est pas celui annoncé."));
            tampon.Write(morceau, 0, lu);
            // Reports a fraction, e.g. 40960 of 163840 bytes gives 0.25.
            progression?.Report(tampon.Length / (double)taille);
        }
        var octets = tampon.ToArray();
        // Catches a short body. The manifest hash must be lowercase hex to match.
        if (octets.Length != taille
            || Convert.ToHexString(SHA256.HashData(octets)).ToLowerInvariant() != sha)
            throw new System.IO.InvalidDataException(Textes.T("Le fichier reçu n'est pas celui annoncé."));
        return octets;
    }

    /// <summary>
    /// Remplace exe par nouveau : l'exécutable en cours ne s'écrase pas, il se
    /// renomme en ".ancien", puis le nouveau prend son nom ; si cela échoue,
    /// l'ancien reprend sa place. NettoyerAncien efface l'ancien ensuite.
    /// </summary>
    public static void RemplacerExecutable(string exe, byte[] nouveau)
    {
        var temp = exe + ".nouveau";
        var ancien = exe + ".ancien";
        // Written beside the executable first: a failed write leaves exe untouched.
        File.WriteAllBytes(temp, nouveau);
        // File.Move throws if the destination exists, so a leftover ".ancien" goes first.
        if (File.Exists(ancien)) File.Delete(ancien);
        File.Move(exe, ancien);
        try { File.Move(temp, exe); }
        catch { File.Move(ancien, exe); throw; }
    }

    public static async Task NettoyerAncien(string? exe, int essais = 10)
    {
        if (exe is null) return;
        var ancien = exe + ".ancien";
        // Up to essais attempts 500 ms apart, about 5 s by default. Other exceptions propagate.
        for (var i = 0; i < essais && File.Exists(ancien); i++)
        {
            try { File.Delete(ancien); return; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { await Task.Delay(500); }
        }
    }

    /// <summary>Les clés se lisent dans leur casse serveur.</summary>
    private sealed record Annonce(
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("manifeste")] string Manifeste,
        [property: JsonPropertyName("signature")] string Signature);
}
