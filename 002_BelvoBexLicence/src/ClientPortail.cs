using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelvoBex.Licence;

/// <summary>
/// Le client du portail pour l'application elle-même : il parle à la même API que le site, sous le
/// compte de celui qui la fait tourner et de sa session. Les erreurs métier reviennent en
/// <see cref="RefusPortail"/> avec la phrase à montrer telle quelle.
/// </summary>
public sealed class ClientPortail
{
    public const string CodeReponseIllisible = "ReponseIllisible";
    public const string CodeEmailNonConfirme = "EmailNonConfirme";
    public const string TriPopulaires = "populaires";
    public const string TriRecents = "recents";

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading, so the anonymous member
    /// Fingerprint is sent as "fingerprint" and c.Nom as "nom". Null members are still written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;

    public ClientPortail(Uri adresse, HttpClient? http = null)
    {
        // A client passed in is changed in place: base address, timeout and user agent. This must
        // happen before that client sends its first request, or HttpClient throws.
        this.http = http ?? new HttpClient();
        // Paths below are relative with no leading slash, so they resolve under this address. A
        // base ending in "/portail/" keeps that segment, while one ending in "/portail" loses it.
        this.http.BaseAddress = adresse;
        // This is the limit for each whole call. Expiry surfaces as TaskCanceledException, which
        // CreerEtConnecter and Vente catch.
        this.http.Timeout = TimeSpan.FromSeconds(30);
        this.http.DefaultRequestHeaders.UserAgent.ParseAdd("BelvoBex.App/1");
    }

    /// <summary>La langue dans laquelle le serveur des comptes doit répondre (en-tête <c>Accept-Language</c>).</summary>
    public void ChoisirLangue(string code)
    {
        // Cleared first so that repeated calls replace the language instead of adding to it.
        // ParseAdd throws FormatException on a malformed tag.
        http.DefaultRequestHeaders.AcceptLanguage.Clear();
        http.DefaultRequestHeaders.AcceptLanguage.ParseAdd(code);
    }

    private static async Task<T> Lire<T>(HttpResponseMessage r, CancellationToken ct)
    {
        if (r.IsSuccessStatusCode)
        {
            try
            {
                var corps = await r.Content.ReadFromJsonAsync<T>(Json, ct);
                if (corps is not null) return corps;
            }
            // Un 200 qui n'est pas du JSON (page d'erreur d'un proxy, corps tronqué) est un
            // refus « comme les autres » — pas une erreur interne qui s'afficherait brute.
            catch (Exception e) when (e is JsonException or NotSupportedException or InvalidOperationException)
            {
            }
            // Also reached when the body is the JSON literal null, which deserializes to null for
            // a reference type.
            throw new RefusPortail(r.StatusCode, ClientPortail.CodeReponseIllisible,
                Textes.T("Le serveur des comptes a renvoyé une réponse illisible (maintenance ?) : réessaie dans un moment."));
        }

        Refus? refus = null;
        try { refus = await r.Content.ReadFromJsonAsync<Refus>(Json, ct); }
        catch (JsonException) { }
        catch (NotSupportedException) { }

        // The server's own message wins. The status wording is only a fallback when the body has
        // no message or is not JSON.
        var message = refus?.Message ?? r.StatusCode switch
        {
            HttpStatusCode.Unauthorized => Textes.T("Session expirée : reconnecte-toi."),
            HttpStatusCode.TooManyRequests => Textes.T("Trop d'essais : attends une minute."),
            _ => Textes.T("Le serveur a répondu {0}.", (int)r.StatusCode)
        };
        // Without a server code, the enum name becomes the code: 401 gives "Unauthorized", 429
        // gives "TooManyRequests". A status outside the enum, such as 599, gives "599".
        throw new RefusPortail(r.StatusCode, refus?.Code ?? r.StatusCode.ToString(), message) { AutreMachine = refus?.AutreMachine };
    }

    /// <summary>Refus du portail, avec le code que renvoie le serveur.</summary>
    private sealed record Refus(
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("autreMachine")] string? AutreMachine);

    private sealed record Message([property: JsonPropertyName("message")] string? Texte);
    private sealed record JetonPortail(
        [property: JsonPropertyName("accessToken")] string AccessToken,
        [property: JsonPropertyName("refreshToken")] string RefreshToken);

    /// <summary>
    /// Le jeton de renouvellement de la session en cours — <c>null</c> hors session.
    /// </summary>
    public string? JetonRenouvellement { get; private set; }

    private void Ouvrir(JetonPortail j)
    {
        Jeton = j.AccessToken;
        JetonRenouvellement = j.RefreshToken;
        // This is a default header, so every later request on this HttpClient carries the token,
        // including the sign-in and sign-up calls.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Jeton);
    }

    /// <summary>
    /// Crée le compte et renvoie le message du serveur. La session n'est pas ouverte.
    /// </summary>
    public async Task<string> Inscrire(string email, string motDePasse, CancellationToken ct = default)
    {
        var r = await http.PostAsJsonAsync("api/v1/compte/inscription",
            new { email, password = motDePasse }, Json, ct);
        var message = await Lire<Message>(r, ct);
        // An answer with no message gives an empty string, not null.
        return message.Texte ?? "";
    }

    /// <summary>CREER UN COMPTE : crée le compte et, s'il n'y a pas de code à saisir, ouvre la session.</summary>
    public async Task<(string Message, bool Connecte)> CreerEtConnecter(string email, string motDePasse,
        CancellationToken ct = default)
    {
        // An error here propagates, because the account was not created. Only failures of the
        // sign-in that follows are turned into Connecte = false.
        var message = await Inscrire(email, motDePasse, ct);
        try
        {
            // A timeout or network failure also lands in the catch below, so false does not always
            // mean a code is awaited.
            await Connecter(email, motDePasse, null, ct);
        }
        catch (Exception e) when (e is RefusPortail or HttpRequestException or TaskCanceledException)
        {
            // Le compte existe, l'ouverture de session attendra la confirmation du code.
            return (message, false);
        }

        return (message, true);
    }

    /// <summary>
    /// Ouvre la session portail. <paramref name="code"/> à <c>null</c> le 1er essai (s'il y a du code à
    /// saisir, c'est lui qui le demande), la valeur saisie ensuite.
    /// </summary>
    public async Task Connecter(string email, string motDePasse, string? code = null, CancellationToken ct = default)
    {
        var r = await http.PostAsJsonAsync("api/v1/compte/connexion",
            new { email, password = motDePasse, code }, Json, ct);
        Ouvrir(await Lire<JetonPortail>(r, ct));
    }

    /// <summary>
    /// Reprend la session à partir du jeton de renouvellement. Lève <see cref="RefusPortail"/> si le
    /// jeton n'est plus valable.
    /// </summary>
    public async Task ReprendreSession(string jetonRenouvellement, CancellationToken ct = default)
    {
        var r = await http.PostAsJsonAsync("api/v1/compte/session", new { refreshToken = jetonRenouvellement }, Json, ct);
        Ouvrir(await Lire<JetonPortail>(r, ct));
    }

    /// <summary>Ferme la session sur ce client.</summary>
    public void Deconnecter()
    {
        Jeton = null;
        JetonRenouvellement = null;
        http.DefaultRequestHeaders.Authorization = null;
    }

    /// <summary>Demande un nouveau code ; réponse dans la langue du client.</summary>
    public async Task<string> RenvoyerConfirmation(string email, CancellationToken ct = default)
    {
        var r = await http.PostAsJsonAsync("api/v1/compte/renvoyer-confirmation", new { email }, Json, ct);
        var corps = await Lire<Message>(r, ct);
        return corps.Texte ?? "";
    }

    /// <summary>Demande un code de réinitialisation et renvoie le message du serveur.</summary>
    public async Task<string> MotDePasseOublie(string email, CancellationToken ct = default)
    {
        var r = await http.PostAsJsonAsync("api/v1/compte/mot-de-passe-oublie", new { email }, Json, ct);
        var corps = await Lire<Message>(r, ct);
        return corps.Texte ?? "";
    }

    /// <summary>
    /// La vente en cours du compte, ou <c>null</c> s'il n'y en a pas — ou si le serveur ne sait pas
    /// répondre (hors ligne, maintenance) : ce cahier-là est un confort, il ne « verrouille »
    /// jamais une machine de lui-même.
    /// </summary>
    public async Task<VenteEnCours?> Vente(CancellationToken ct = default)
    {
        try
        {
            // This goes through SendAsync directly, not EnvoyerSousSession, so an expired session
            // is not renewed here and simply yields null.
            using var r = await http.SendAsync(Demande(HttpMethod.Get, "api/v1/vente"), ct);
            // A JSON null body also gives null.
            return r.IsSuccessStatusCode ? await r.Content.ReadFromJsonAsync<VenteEnCours>(Json, ct) : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Déclenché quand un appel a dû renouveler la session pour aboutir.
    /// </summary>
    public event Action? SessionRenouvelee;

    private static HttpRequestMessage Demande(HttpMethod methode, string chemin, object? corps = null)
        => new(methode, chemin) { Content = corps is null ? null : JsonContent.Create(corps, options: Json) };

    /// <summary>
    /// Envoie une demande sous la session. Sur un 401, la session est renouvelée une fois avec le jeton
    /// de renouvellement et la demande est refaite ; si le renouvellement est refusé, le 401 d'origine
    /// est rendu tel quel.
    /// </summary>
    private async Task<HttpResponseMessage> EnvoyerSousSession(Func<HttpRequestMessage> demande, CancellationToken ct)
    {
        // Requests go through a factory so that each send, including the retry, gets its own
        // request and content.
        var r = await http.SendAsync(demande(), ct);
        // Renew only when this client holds a session. With no access token, or no refresh token,
        // the 401 goes straight back to the caller. The refresh token is copied into a local
        // first, so the value sent is the one seen here.
        if (r.StatusCode != HttpStatusCode.Unauthorized || Jeton is null || JetonRenouvellement is not { } renouvellement)
            return r;

        try
        {
            await ReprendreSession(renouvellement, ct);
        }
        catch (RefusPortail e)
        {
            // If the refresh is refused, the original 401 is returned undisposed, so the caller's
            // Lire turns it into the "session expired" refusal. Only an unreadable refresh answer
            // is rethrown, after releasing the first response.
            if (e.Code != CodeReponseIllisible) return r;
            r.Dispose();
            throw;
        }

        r.Dispose();
        // Raised only after a successful refresh and before the resend, so listeners see the new
        // tokens.
        SessionRenouvelee?.Invoke();
        // This is the only retry. If the second send also returns 401, that response goes back as
        // is. ReprendreSession has gone through Ouvrir, so the default Authorization header now
        // carries the new token. The factory builds a fresh request because an HttpRequestMessage
        // cannot be sent twice.
        return await http.SendAsync(demande(), ct);
    }

    /// <summary>Les licences du compte (<c>GET /api/v1/licences</c>), sous la session.</summary>
    public async Task<List<VueLicence>> Licences(CancellationToken ct = default)
        => await Lire<List<VueLicence>>(await EnvoyerSousSession(() => Demande(HttpMethod.Get, "api/v1/licences"), ct), ct);

    /// <summary>
    /// Le jeton d'accès de la session en cours — <c>null</c> hors session.
    /// </summary>
    public string? Jeton { get; private set; }

    /// <summary>Le profil du compte (<c>GET /api/v1/compte/profil</c>).</summary>
    public async Task<ProfilCompte> Profil(CancellationToken ct = default)
        => await Lire<ProfilCompte>(await EnvoyerSousSession(() => Demande(HttpMethod.Get, "api/v1/compte/profil"), ct), ct);

    /// <summary>
    /// Ajoute une clé à ce compte (<c>POST /api/v1/licences</c>) et renvoie le message du serveur.
    /// Lève <see cref="RefusPortail"/> si le serveur refuse la clé.
    /// </summary>
    public async Task<string> AjouterCle(string cle, CancellationToken ct = default)
    {
        var corps = await Lire<Message>(await EnvoyerSousSession(() => Demande(HttpMethod.Post, "api/v1/licences", new { key = cle }), ct), ct);
        return corps.Texte ?? "";
    }

    /// <summary>
    /// Active la licence sur cet appareil (<c>POST /api/v1/licences/{cle}/activations</c>), avec son
    /// empreinte, ses composants, le nom de la machine et le système.
    /// </summary>
    public async Task<ReponseActivation> Activer(string licenceId, string empreinte,
        IEnumerable<Composant> composants, string nomMachine, string systeme, CancellationToken ct = default)
    {
        // Escaped so that a "/" or a space in the identifier cannot change the route: "a b/c"
        // becomes "a%20b%2Fc".
        var chemin = $"api/v1/licences/{Uri.EscapeDataString(licenceId)}/activations";
        return await Lire<ReponseActivation>(await EnvoyerSousSession(() => Demande(HttpMethod.Post, chemin, new
        {
            Fingerprint = empreinte,
            Components = composants.Select(c => new { c.Nom, c.Hache }).ToList(),
            ComputerName = nomMachine,
            Os = systeme
        }), ct), ct);
    }

    /// <summary>
    /// Retire une activation de la licence (<c>DELETE api/v1/licences/{cle}/activations/{machine}</c>).
    /// Lève <see cref="RefusPortail"/> si le serveur refuse.
    /// </summary>
    public async Task<string> Desactiver(string licenceId, string empreinteOuMachine, CancellationToken ct = default)
    {
        var chemin = $"api/v1/licences/{Uri.EscapeDataString(licenceId)}/activations/{Uri.EscapeDataString(empreinteOuMachine)}";
        var corps = await Lire<Message>(await EnvoyerSousSession(() => Demande(HttpMethod.Delete, chemin), ct), ct);
        return corps.Texte ?? "";
    }

    /// <summary>
    /// Demande au service de remettre à zéro la licence (<c>POST api/v1/licences/{cle}/reinitialisation</c>),
    /// avec le motif donné. Lève <see cref="RefusPortail"/> si le serveur refuse.
    /// </summary>
    public async Task<string> DemanderReinitialisation(string licenceId, string motif, CancellationToken ct = default)
    {
        var corps = await Lire<Message>(
            await EnvoyerSousSession(() => Demande(HttpMethod.Post, $"api/v1/licences/{Uri.EscapeDataString(licenceId)}/reinitialisation", new { motif }), ct), ct);
        return corps.Texte ?? "";
    }

    private sealed record ReponseJournal(
        [property: JsonPropertyName("message")] string? Texte,
        [property: JsonPropertyName("reference")] string? Reference);

    /// <summary>
    /// Envoie le journal et renvoie le message du serveur et sa référence.
    /// </summary>
    public async Task<(string Texte, string Reference)> EnvoyerJournal(byte[] zip, string message,
        string application, string xplane, string pc, CancellationToken ct = default)
    {
        var corps = await Lire<ReponseJournal>(await EnvoyerSousSession(() =>
        {
            // Built inside the factory so a retry after renewal gets new content. The same zip
            // bytes are sent both times.
            var contenu = new ByteArrayContent(zip);
            contenu.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            return new HttpRequestMessage(HttpMethod.Post, "api/v1/journaux")
            {
                Content = new MultipartFormDataContent
                {
                    { contenu, "journal", "journal.zip" },
                    { new StringContent(message), "message" },
                    { new StringContent(application), "application" },
                    { new StringContent(xplane), "xplane" },
                    { new StringContent(pc), "pc" }
                }
            };
        }, ct), ct);
        return (corps.Texte ?? "", corps.Reference ?? "");
    }

    private sealed record ReponsePseudo(
        [property: JsonPropertyName("message")] string? Texte,
        [property: JsonPropertyName("pseudo")] string? Pseudo);

    /// <summary>
    /// Enregistre le pseudo du compte. Lève <see cref="RefusPortail"/> si le serveur le refuse.
    /// </summary>
    public async Task<string> ChoisirPseudo(string pseudo, CancellationToken ct = default)
    {
        var corps = await Lire<ReponsePseudo>(await EnvoyerSousSession(() => Demande(HttpMethod.Put, "api/v1/feux/pseudo", new { pseudo }), ct), ct);
        // If the server does not echo the pseudo, the requested one is returned.
        return corps.Pseudo ?? pseudo;
    }

    /// <summary>
    /// Les avions des feux partagés (<c>GET api/v1/feux/avions</c>).
    /// </summary>
    public async Task<List<VueAvionFeux>> AvionsPartages(CancellationToken ct = default)
        => await Lire<List<VueAvionFeux>>(await EnvoyerSousSession(() => Demande(HttpMethod.Get, "api/v1/feux/avions"), ct), ct);

    /// <summary>
    /// Les feux partagés de l'avion choisi. Lève <see cref="RefusPortail"/> si le serveur refuse.
    /// </summary>
    public async Task<List<VuePartageFeux>> Partages(string avion, CancellationToken ct = default)
        => await Lire<List<VuePartageFeux>>(await EnvoyerSousSession(() => Demande(HttpMethod.Get, $"api/v1/feux?avion={Uri.EscapeDataString(avion)}"), ct), ct);

    /// <summary>Les feux publiés par le compte.</summary>
    public async Task<List<VuePartageFeux>> MesPartages(CancellationToken ct = default)
        => await Lire<List<VuePartageFeux>>(await EnvoyerSousSession(() => Demande(HttpMethod.Get, "api/v1/feux/mes"), ct), ct);

    private sealed record ReponsePartage(
        [property: JsonPropertyName("message")] string? Texte,
        [property: JsonPropertyName("id")] string? Id);

    /// <summary>
    /// Partage un feu et renvoie le message du serveur. Lève <see cref="RefusPortail"/> s'il refuse.
    /// </summary>
    public async Task<string> Partager(string avion, string contenu, string description,
        string application, string? reglages = null, CancellationToken ct = default)
    {
        // Les réglages ne sont envoyés que s'ils sont donnés.
        object corps = reglages is null
            ? new { avion, contenu, description, application }
            : new { avion, contenu, description, application, reglages };
        // The body object is built once and serialized again on each send, so a retry posts the
        // same fields.
        var rep = await Lire<ReponsePartage>(await EnvoyerSousSession(() => Demande(HttpMethod.Post, "api/v1/feux", corps), ct), ct);
        return rep.Texte ?? "";
    }

    /// <summary>
    /// Le contenu complet d’un feu partagé, pour l’importer dans l’éditeur. Lève
    /// <see cref="RefusPortail"/> si le serveur refuse.
    /// </summary>
    public async Task<VuePartageFeuxComplet> Telecharger(string id, CancellationToken ct = default)
        => await Lire<VuePartageFeuxComplet>(await EnvoyerSousSession(() => Demande(HttpMethod.Get, $"api/v1/feux/{Uri.EscapeDataString(id)}"), ct), ct);

    /// <summary>Retire un feu du compte.</summary>
    public async Task<string> RetirerPartage(string id, CancellationToken ct = default)
    {
        var corps = await Lire<Message>(await EnvoyerSousSession(() => Demande(HttpMethod.Delete, $"api/v1/feux/{Uri.EscapeDataString(id)}"), ct), ct);
        return corps.Texte ?? "";
    }

    /// <summary>Signale un feu partagé au serveur, avec un motif.</summary>
    public async Task<string> Signaler(string id, string motif, CancellationToken ct = default)
    {
        var corps = await Lire<Message>(
            await EnvoyerSousSession(() => Demande(HttpMethod.Post, $"api/v1/feux/{Uri.EscapeDataString(id)}/signalement", new { motif }), ct), ct);
        return corps.Texte ?? "";
    }

    /// <summary>
    /// Les presets partagés sous un tri donné — <see cref="TriPopulaires"/> ou <see cref="TriRecents"/>.
    /// Lève <see cref="RefusPortail"/> si le serveur refuse.
    /// </summary>
    public async Task<List<VuePreset>> Presets(string tri = TriPopulaires, CancellationToken ct = default)
        => await Lire<List<VuePreset>>(await EnvoyerSousSession(() => Demande(HttpMethod.Get, $"api/v1/presets?tri={Uri.EscapeDataString(tri)}"), ct), ct);

    /// <summary>Les presets publiés par le compte.</summary>
    public async Task<List<VuePreset>> MesPresets(CancellationToken ct = default)
        => await Lire<List<VuePreset>>(await EnvoyerSousSession(() => Demande(HttpMethod.Get, "api/v1/presets/mes"), ct), ct);

    private sealed record ReponsePreset(
        [property: JsonPropertyName("message")] string? Texte,
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("nouveau")] bool Nouveau);

    /// <summary>
    /// Partage un preset et renvoie le message du serveur, l'identifiant du preset et s'il est nouveau.
    /// Lève <see cref="RefusPortail"/> s'il refuse.
    /// </summary>
    public async Task<PresetEnvoye> PartagerPreset(string nom, string contenu, string description,
        string application, CancellationToken ct = default)
    {
        var corps = await Lire<ReponsePreset>(await EnvoyerSousSession(() =>
            Demande(HttpMethod.Post, "api/v1/presets", new { nom, contenu, description, application }), ct), ct);
        // Missing text or id become empty strings. A missing "nouveau" reads as false.
        return new PresetEnvoye(corps.Texte ?? "", corps.Id ?? "", corps.Nouveau);
    }

    /// <summary>
    /// Le contenu du preset, pour l'importer. Lève <see cref="RefusPortail"/> si le serveur refuse.
    /// </summary>
    public async Task<VuePresetComplet> TelechargerPreset(string id, CancellationToken ct = default)
        => await Lire<VuePresetComplet>(await EnvoyerSousSession(() => Demande(HttpMethod.Get, $"api/v1/presets/{Uri.EscapeDataString(id)}"), ct), ct);

    /// <summary>Retire un preset du compte.</summary>
    public async Task<string> RetirerPreset(string id, CancellationToken ct = default)
    {
        var corps = await Lire<Message>(await EnvoyerSousSession(() => Demande(HttpMethod.Delete, $"api/v1/presets/{Uri.EscapeDataString(id)}"), ct), ct);
        return corps.Texte ?? "";
    }

    /// <summary>Signale un preset partagé au serveur, avec un motif.</summary>
    public async Task<string> SignalerPreset(string id, string motif, CancellationToken ct = default)
    {
        var corps = await Lire<Message>(
            await EnvoyerSousSession(() => Demande(HttpMethod.Post, $"api/v1/presets/{Uri.EscapeDataString(id)}/signalement", new { motif }), ct), ct);
        return corps.Texte ?? "";
    }
}
