/*
 * Tests the update flow against an in-memory HTTP handler: fetching the latest signed release
 * announcement for a channel, downloading the package with progress and integrity checks, swapping
 * the executable while keeping the previous one, and reading the release history. Static fixtures
 * create one P-256 key pair, a random 200,000-byte package and its lowercase hex SHA-256. Each
 * route holds a factory rather than a response, so every request builds its own message.
 * Announcements are signed with the shared key unless another key is passed, which lets a test
 * produce a well-formed signature that the client must not trust.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using BelvoBex.Licence;

namespace BelvoBex.Tests;

/// <summary>Le serveur des versions, servi par l'essai sur 127.0.0.1 : une réponse par « MÉTHODE chemin?requête ».</summary>
internal sealed class Serveur(Dictionary<string, Func<HttpResponseMessage>> routes) : HttpMessageHandler
{
    /// <summary>
    /// The base address only supplies a host so relative paths resolve; no socket is opened,
    /// because this handler answers every request itself.
    /// </summary>
    public HttpClient Client() => new(this) { BaseAddress = new Uri("http://127.0.0.1/") };

    /// <summary>
    /// Routes are keyed by method, one space, then path plus query, so "GET
    /// /api/v1/versions/derniere?canal=stable" matches only that exact query string; any unmatched
    /// request gets 404 rather than an exception.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage demande, CancellationToken ct) =>
        Task.FromResult(routes.TryGetValue(demande.Method + " " + demande.RequestUri!.PathAndQuery, out var r)
            ? r() : new HttpResponseMessage(HttpStatusCode.NotFound));
}

public class MisesAJourTests
{
    /// <summary>
    /// One key pair serves the whole class: its public half is passed as the trusted key, so
    /// announcements signed with any other key must be rejected.
    /// </summary>
    private static readonly ECDsa CleVersions = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly string Publique = CleVersions.ExportSubjectPublicKeyInfoPem();
    /// <summary>
    /// Random bytes mean a truncated or altered download can only be caught through the length and
    /// hash, not by recognisable content.
    /// </summary>
    private static readonly byte[] Paquet = RandomNumberGenerator.GetBytes(200_000);
    private static readonly string Sha = Convert.ToHexStringLower(SHA256.HashData(Paquet));

    /// <summary>L'annonce signée d'une version, telle que le portail la sert.</summary>
    private static Func<HttpResponseMessage> Annonce(string version, string canal, ECDsa? cle = null) => () =>
    {
        // The manifest is serialised first and the signature covers those exact bytes; both travel
        // base64-encoded beside the plain version string.
        var m = new ManifesteVersion(version, canal, DateTimeOffset.UnixEpoch, "notes", "notes", 1, Sha, Paquet.Length, Sha).Ecrire();
        var signature = ManifesteVersion.Signer(m, cle ?? CleVersions);
        return new HttpResponseMessage { Content = JsonContent.Create(new { version, manifeste = Convert.ToBase64String(m), signature = Convert.ToBase64String(signature) }) };
    };

    private static Func<HttpResponseMessage> Octets(byte[] o) => () => new HttpResponseMessage { Content = new ByteArrayContent(o) };

    /// <summary>
    /// Records every reported progress fraction in order, so the test can check that the last one
    /// is exactly 1.0.
    /// </summary>
    private sealed class Fractions : List<double>, IProgress<double>
    {
        public void Report(double f) => Add(f);
    }

    [Fact]
    public async Task L_application_trouve_la_version_la_telecharge_verifiee_et_se_remplace()
    {
        // The trial channel announces 1.3.0 and stable 1.2.0, and only the 1.3.0 package is
        // served, so downloading any other version would hit 404.
        var http = new Serveur(new()
        {
            ["GET /api/v1/versions/derniere?canal=stable"] = Annonce("1.2.0", "stable"),
            ["GET /api/v1/versions/derniere?canal=essai"] = Annonce("1.3.0", "essai"),
            ["POST /api/v1/versions/1.3.0/application"] = Octets(Paquet),
        }).Client();
        // Passing true asks for the trial channel, and the returned manifest keeps the channel
        // written in the signed manifest.
        var offre = await MisesAJour.Derniere(http, Publique, true);
        Assert.Equal(("1.3.0", "essai"), (offre!.Version, offre.Canal));
        Assert.Equal("1.2.0", (await MisesAJour.Derniere(http, Publique, false))!.Version);

        var fractions = new Fractions();
        // The download is a POST to the version's role path, and the returned bytes must equal the
        // random package byte for byte.
        var contenu = await MisesAJour.Telecharger(http, offre, "application", Licences.Cle, Licences.Ici, fractions);
        Assert.Equal(Paquet, contenu);
        Assert.Equal(1.0, fractions[^1]);

        // Replacement writes the new bytes in place and keeps the old content beside it under the
        // suffix .ancien, which NettoyerAncien then deletes.
        var exe = Path.Combine(Essai.Dossier(), "BelvoBex");
        File.WriteAllText(exe, "v1");
        MisesAJour.RemplacerExecutable(exe, contenu);
        Assert.Equal(Paquet, File.ReadAllBytes(exe));
        Assert.Equal("v1", File.ReadAllText(exe + ".ancien"));
        await MisesAJour.NettoyerAncien(exe, 1);
        Assert.False(File.Exists(exe + ".ancien"));
    }

    [Fact]
    public async Task Derniere_ne_croit_que_le_manifeste_signe_et_annonce_sur_son_canal()
    {
        // Neither route offers an acceptable announcement: stable is signed by a fresh key the
        // client does not trust, and the trial route serves a manifest whose channel is stable, so
        // asking with the trial flag yields null.
        var http = new Serveur(new()
        {
            ["GET /api/v1/versions/derniere?canal=stable"] = Annonce("1.2.0", "stable", ECDsa.Create(ECCurve.NamedCurves.nistP256)),
            ["GET /api/v1/versions/derniere?canal=essai"] = Annonce("1.3.0", "stable"),
        }).Client();
        Assert.Null(await MisesAJour.Derniere(http, Publique, true));

        var m = new ManifesteVersion("1.3.0", "stable", DateTimeOffset.UnixEpoch, "", "", 1, Sha, Paquet.Length, Sha);
        // Verifying with a null signature returns null rather than throwing.
        Assert.Null(ManifesteVersion.Verifier(m.Ecrire(), null, Publique));
        // Setting WinSha256 with a with-expression survives a write and read round trip and makes
        // the record unequal to the original, so that field takes part in record equality.
        var avecWindows = ManifesteVersion.Lire((m with { WinSha256 = Sha }).Ecrire());
        Assert.Equal(Sha, avecWindows!.WinSha256);
        Assert.NotEqual(m, avecWindows);
    }

    [Fact]
    public async Task Telecharger_refuse_ce_qui_n_est_pas_le_paquet_annonce()
    {
        // Every case below reuses this one manifest, so only the served body, the status or the
        // requested role changes.
        var offre = new ManifesteVersion("1.3.0", "stable", DateTimeOffset.UnixEpoch, "", "", 1, Sha, Paquet.Length, Sha);
        Task<byte[]> Telecharger(Func<HttpResponseMessage> reponse, string role = "application") =>
            MisesAJour.Telecharger(new Serveur(new() { ["POST /api/v1/versions/1.3.0/" + role] = reponse }).Client(),
                offre, role, Licences.Cle, Licences.Ici);

        // One extra byte breaks the announced length; flipping the low bit of the last byte keeps
        // the length but breaks the SHA-256. Both raise InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => Telecharger(Octets([.. Paquet, 0])));
        var autre = (byte[])Paquet.Clone();
        autre[^1] ^= 1;
        await Assert.ThrowsAsync<InvalidDataException>(() => Telecharger(Octets(autre)));
        // A 403 raises InvalidOperationException instead, so HTTP refusals are told apart from bad
        // content.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Telecharger(() => new HttpResponseMessage(HttpStatusCode.Forbidden)));
        // The route for application-mac is registered and serves the right bytes, yet the call
        // still throws, so the refusal comes from the role itself and not from the server.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Telecharger(Octets(Paquet), "application-mac"));
    }

    [Fact]
    public async Task L_historique_des_versions_va_de_la_plus_recente_a_la_plus_ancienne()
    {
        // Three entries: one on stable with French notes only, one with no channel but English
        // notes, and one on the trial channel with no publication date.
        var http = new Serveur(new()
        {
            ["GET /api/v1/versions/historique?canal=essai"] = () => new HttpResponseMessage
            {
                Content = JsonContent.Create(new object[]
                {
                    new { version = "9.9.0", canal = "stable", publie = DateTimeOffset.UnixEpoch, nouveautesFr = "a" },
                    new { version = "9.10.0", publie = DateTimeOffset.UnixEpoch, nouveautesFr = "b", nouveautesEn = "B" },
                    new { version = "9.11.0", canal = "essai", nouveautesFr = "sans date" },
                }),
            },
        }).Client();
        // Two entries come back, 9.10.0 before 9.9.0, so versions are compared numerically rather
        // than as text. A missing channel reads as stable, English falls back to the French text
        // when none exists, and the undated trial entry does not appear.
        var notes = await Nouveautes.Lire(http, true);
        Assert.Equal([("9.10.0", "stable", "B"), ("9.9.0", "stable", "a")], notes.Select(n => (n.Version, n.Canal, n.Notes(Langue.Anglais))));
    }
}
