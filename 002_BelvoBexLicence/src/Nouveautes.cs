using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelvoBex.Licence;

/// <summary>
/// Ce qui a changé à chaque version — le client le montre après une mise à jour, et dans le
/// panneau « Quoi de neuf ».
/// </summary>
public static class Nouveautes
{
    /// <summary>Ce qu'on garde de l'historique.</summary>
    public const int Max = 50;

    /// <summary>
    /// L'historique des versions, plus récente d'abord.
    ///
    /// <para>
    /// Une version sans date de publication ne va pas dans l'historique. On garde les notes
    /// française et anglaise telles quelles : le client choisit la langue d'affichage.
    /// </para>
    /// </summary>
    public static async Task<List<NoteVersion>> Lire(HttpClient http, bool essai,
        CancellationToken ct = default)
    {
        using HttpResponseMessage r = await http.GetAsync(
            "api/v1/versions/historique" + (essai ? "?canal=essai" : ""), ct);
        // A non-success status throws here, before the body is read.
        r.EnsureSuccessStatusCode();
        List<Ligne>? brut;
        try
        {
            // A body of JSON null gives null, which the filter below treats as an empty history.
            brut = await r.Content.ReadFromJsonAsync<List<Ligne>>(Json, ct);
        }
        catch (JsonException)
        {
            // Parse errors become InvalidDataException, so callers catch one type for a bad
            // history.
            throw new InvalidDataException(Textes.T("Le serveur a renvoy\u00e9 un historique illisible."));
        }
        // Entries missing a version or publish date are dropped; a missing channel counts as
        // stable and missing notes become empty strings.
        return (brut ?? [])
            .Where(l => l.Publie is not null && l.Version is not null)
            .Select(l => new NoteVersion(l.Version!, l.Canal ?? "stable", l.Publie!.Value,
                l.NouveautesFr ?? "", l.NouveautesEn ?? ""))
            // Du plus récent au plus ancien — par version, pas par date.
            .OrderByDescending(v => Version.Parse(v.Version))
            .Take(Max)
            .ToList();
    }

    /// <summary>
    /// The Web defaults make property names case-insensitive, though each property also names its
    /// JSON key.
    /// </summary>
    static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    /// Un article de l'historique, tel que l'API le raconte.
    sealed record Ligne(
        [property: JsonPropertyName("version")] string? Version,
        [property: JsonPropertyName("canal")] string? Canal,
        [property: JsonPropertyName("publie")] DateTimeOffset? Publie,
        [property: JsonPropertyName("nouveautesFr")] string? NouveautesFr,
        [property: JsonPropertyName("nouveautesEn")] string? NouveautesEn);
}
