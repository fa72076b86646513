/*
 * Runs the real portal server in-process on a free local port and drives it through ClientPortail:
 * accounts and sessions, the launch sale, licence refusals, shared aircraft light placements,
 * shared settings presets, log uploads and signed update announcements. PortailEssai is a class
 * fixture. InitializeAsync writes a versions file with two stable releases and one trial release,
 * then starts the server with a tester address, a sale price and a log folder, and DisposeAsync
 * stops it after the class's last test. Because every test shares that server, each makes its own
 * accounts, aircraft names and pseudonyms from GUIDs so that they cannot collide.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using BelvoBex.Licence;
using Microsoft.AspNetCore.Builder;

namespace BelvoBex.Tests;

/// <summary>
/// Le remplaçant du portail (stubs/Portail), lancé une fois dans le processus d'essai sur
/// 127.0.0.1, avec deux versions stables, une d'essai, un testeur et une vente.
/// </summary>
public sealed class PortailEssai : IAsyncLifetime
{
    public const string Testeur = "testeur@essai.test";
    public const string MotDePasse = "mot-de-passe-essai";
    /// <summary>
    /// Set by InitializeAsync and unusable until the fixture has started.
    /// </summary>
    public WebApplication Serveur = null!;
    public Uri Adresse = null!;
    public readonly string Journaux = Essai.Dossier();

    /// <summary>
    /// Port 0 lets the OS choose a free port, so the real address is only known from Urls after
    /// StartAsync; Single also requires exactly one bound address. Extra options follow the URL
    /// option.
    /// </summary>
    public static async Task<(WebApplication, Uri)> Lancer(params string[] options)
    {
        var serveur = BelvoBex.Portail.Serveur.Creer(["--urls", "http://127.0.0.1:0", .. options]);
        await serveur.StartAsync();
        return (serveur, new Uri(serveur.Urls.Single() + "/"));
    }

    public async Task InitializeAsync()
    {
        var versions = Path.Combine(Essai.Dossier(), "versions.json");
        // The file is a JSON array built by joining one object text per Version call with commas.
        File.WriteAllText(versions, "[" + string.Join(",", Version("9.0.0", "stable"), Version("9.1.0", "stable"), Version("9.2.0", "essai")) + "]");
        (Serveur, Adresse) = await Lancer("--versions", versions, "--testeur", Testeur, "--vente", "1999 EUR", "--journaux", Journaux);
    }

    /// <summary>
    /// The raw string uses two dollar signs, so single braces stay literal JSON and only {{v}},
    /// {{canal}} and {{Sha}} are interpolated; each entry claims size 3 and the SHA-256 of "abc"
    /// for both plugin and application.
    /// </summary>
    static string Version(string v, string canal) =>
        $$"""{"version":"{{v}}","canal":"{{canal}}","publie":"2025-05-01T10:00:00Z","nouveautesFr":"Version {{v}}","nouveautesEn":"Release {{v}}","taillePlugin":3,"sha256Plugin":"{{Sha}}","tailleApplication":3,"sha256Application":"{{Sha}}"}""";

    /// <summary>
    /// Static initialisers run before InitializeAsync, so Version can read this field even though
    /// it is declared below it.
    /// </summary>
    public static readonly string Sha = Convert.ToHexStringLower(SHA256.HashData("abc"u8));

    public Task DisposeAsync() => Serveur.DisposeAsync().AsTask();

    /// <summary>
    /// A bare client with no session, for the anonymous update endpoints.
    /// </summary>
    public HttpClient Http() => new() { BaseAddress = Adresse };

    /// <summary>Un compte neuf, connecté, avec un pseudo s'il en faut un.</summary>
    public async Task<ClientPortail> Compte(bool pseudo = false, string? email = null)
    {
        var client = new ClientPortail(Adresse);
        // Sign-up must leave the client connected, otherwise the calling test fails right here;
        // without an address a GUID one is made.
        Assert.True((await client.CreerEtConnecter(email ?? Guid.NewGuid().ToString("N") + "@essai.test", MotDePasse)).Connecte);
        // Pseudonyms are "P" plus twelve hex digits from a GUID, so they stay unique across tests.
        if (pseudo) await client.ChoisirPseudo("P" + Guid.NewGuid().ToString("N")[..12]);
        return client;
    }
}

public class PortailTests(PortailEssai portail) : IClassFixture<PortailEssai>
{
    // --- Compte ---

    [Fact]
    public async Task Creer_un_compte_et_se_connecter()
    {
        // Only this test in the class uses the tester address, whose profile reports the tester
        // flag true. A second sign-up with it gets 409 Conflict, and a wrong password is refused
        // before the right one succeeds.
        var client = await portail.Compte(email: PortailEssai.Testeur);
        Assert.Equal(new ProfilCompte(PortailEssai.Testeur, true), await client.Profil());
        var autre = new ClientPortail(portail.Adresse);
        Assert.Equal(HttpStatusCode.Conflict, (await Assert.ThrowsAsync<RefusPortail>(() => autre.Inscrire(PortailEssai.Testeur, PortailEssai.MotDePasse))).Statut);
        await Assert.ThrowsAsync<RefusPortail>(() => autre.Connecter(PortailEssai.Testeur, "pas le bon mot"));
        await autre.Connecter(PortailEssai.Testeur, PortailEssai.MotDePasse);
        Assert.Equal(PortailEssai.Testeur, (await autre.Profil()).Email);
    }

    [Fact]
    public async Task Reprendre_la_session_enregistree_puis_la_renouveler_apres_un_401()
    {
        // The first client's refresh token is saved to a session file bound to the machine name
        // "ce-pc", and a second client resumes from what is read back.
        var premier = await portail.Compte();
        var email = (await premier.Profil()).Email;
        var session = new SessionLocale(Path.Combine(Essai.Dossier(), "session.dat"), () => "ce-pc");
        session.Enregistrer(email, premier.JetonRenouvellement!);

        var repris = new ClientPortail(portail.Adresse);
        await repris.ReprendreSession(session.Lire()!.Value.JetonRenouvellement!);
        Assert.Equal(email, (await repris.Profil()).Email);

        // La reprise a renouvelé la session : le jeton d'accès du premier client reçoit 401, et
        // il se renouvelle seul avant de refaire la demande.
        var renouvelee = false;
        // The event records that the 401 led to a renewal; the access token must then differ from
        // the one held before the call.
        premier.SessionRenouvelee += () => renouvelee = true;
        var ancien = premier.Jeton;
        Assert.Equal(email, (await premier.Profil()).Email);
        Assert.True(renouvelee);
        Assert.NotEqual(ancien, premier.Jeton);
    }

    [Fact]
    public async Task Se_deconnecter()
    {
        // After disconnecting and forgetting the file nothing can be read back, and the same
        // client's next profile request fails with 401 instead of renewing.
        var client = await portail.Compte();
        var session = new SessionLocale(Path.Combine(Essai.Dossier(), "session.dat"), () => "ce-pc");
        session.Enregistrer("moi@essai.test", client.JetonRenouvellement!);
        client.Deconnecter();
        session.Oublier();
        Assert.Null(session.Lire());
        Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<RefusPortail>(() => client.Profil())).Statut);
    }

    [Fact]
    public async Task Mot_de_passe_oublie_et_renvoi_de_la_confirmation()
    {
        var client = new ClientPortail(portail.Adresse);
        // An unknown address still gets a non-empty reply to both requests rather than a refusal.
        Assert.NotEmpty(await client.MotDePasseOublie("inconnu@essai.test"));
        Assert.NotEmpty(await client.RenvoyerConfirmation("inconnu@essai.test"));
    }

    [Fact]
    public async Task La_vente_est_celle_du_lancement()
    {
        // The sale matches the "1999 EUR" option given at launch, and AProposer returns true for
        // it with the arguments false and 0.
        var vente = await new ClientPortail(portail.Adresse).Vente();
        Assert.Equal(new VenteEnCours(true, 1999, "EUR"), vente);
        Assert.True(VenteEnCours.AProposer(vente, false, 0));
    }

    // --- Licence : le serveur de licences refuse tout, son message arrive tel quel ---

    [Fact]
    public async Task Une_cle_est_refusee()
    {
        var client = await portail.Compte();
        // The typed key is normalised first and must not come back null; the licence server's code
        // and French message reach the caller unchanged, and no licence is added.
        var refus = await Assert.ThrowsAsync<RefusPortail>(() => client.AjouterCle(Cles.Normaliser("abcde fghjk mnpqr stvwx")!));
        Assert.Equal(("CleInconnue", "Cette clé n'existe pas : aucune licence n'a été ajoutée."), (refus.Code, refus.Message));
        Assert.Empty(await client.Licences());
    }

    [Fact]
    public async Task Activer_desactiver_et_reinitialiser_sont_refuses()
    {
        var client = await portail.Compte();
        // All three licence operations are refused for a licence not on the account; only the
        // first checks code and message.
        var refus = await Assert.ThrowsAsync<RefusPortail>(() => client.Activer("lic", "empreinte", [], "PC", "Linux"));
        Assert.Equal(("LicenceInconnue", "Cette licence n'est pas rattachée à ton compte."), (refus.Code, refus.Message));
        await Assert.ThrowsAsync<RefusPortail>(() => client.Desactiver("lic", "empreinte"));
        await Assert.ThrowsAsync<RefusPortail>(() => client.DemanderReinitialisation("lic", "nouveau PC"));
    }

    // --- Feux partagés ---

    [Fact]
    public async Task Choisir_un_pseudo()
    {
        var client = await portail.Compte();
        var pseudo = "Pilote " + Guid.NewGuid().ToString("N")[..8];
        // Leading spaces are trimmed and inner runs of spaces collapse to one: "  Pilote
        // abcd1234" comes back as "Pilote abcd1234".
        Assert.Equal(pseudo, await client.ChoisirPseudo("  " + pseudo.Replace(" ", "   ")));
        Assert.False((await client.Profil()).Testeur);
        Assert.Equal(pseudo, (await client.Profil()).Pseudo);
        var autre = await portail.Compte();
        // Uniqueness ignores case, so the upper-cased pseudonym is already taken; sharing by an
        // account with no pseudonym is refused with PseudoManquant.
        Assert.Equal("PseudoPris", (await Assert.ThrowsAsync<RefusPortail>(() => autre.ChoisirPseudo(pseudo.ToUpperInvariant()))).Code);
        Assert.Equal("PseudoManquant", (await Assert.ThrowsAsync<RefusPortail>(() => autre.Partager("A.acf", "x", "", "1.0.0"))).Code);
    }

    /// <summary>Un X-Plane avec l'avion <paramref name="avion"/> et, s'il y en a, ses placements.</summary>
    static (string XPlane, string Chemin) AvecAvion(string avion, params string[] placements)
    {
        // Creates an empty aircraft file at Aircraft/<name without extension>/<name>, then writes
        // the placement file: the library header, then one line per placement prefixed with the
        // quoted aircraft path built from SauvegardeReglages.Racine.
        var xplane = Essai.XPlane();
        var relatif = $"Aircraft/{Path.GetFileNameWithoutExtension(avion)}/{avion}";
        Directory.CreateDirectory(Path.Combine(xplane, Path.GetDirectoryName(relatif)!));
        File.WriteAllText(Path.Combine(xplane, relatif), "");
        var chemin = SauvegardeReglages.Racine(xplane) + "/" + relatif;
        Directory.CreateDirectory(Installation.DossierPlugin(xplane));
        File.WriteAllText(Path.Combine(Installation.DossierPlugin(xplane), BibliothequeFeux.Fichier),
            BibliothequeFeux.EnTete + "\n" + string.Concat(placements.Select(p => $"\"{chemin}\" {p}\n")));
        return (xplane, chemin);
    }

    /// <summary>Un avion au nom neuf, partagé par un compte neuf.</summary>
    async Task<(ClientPortail Auteur, string Avion, string Id)> Partager()
    {
        // A random name keeps each share apart on the shared server; its two placements, landing
        // and strobe, are what later show up as two lights.
        var avion = "A" + Guid.NewGuid().ToString("N")[..8] + ".acf";
        var (xplane, chemin) = AvecAvion(avion, "landing 0 100 -200 300 1.5 0.2 -3 10 5 1", "strobe 1 0 0 0 0 0 0 0 0 0.5");
        var auteur = await portail.Compte(pseudo: true);
        var envoi = BibliothequeFeux.PreparerPartage(xplane, chemin, false);
        Assert.NotEmpty(await auteur.Partager(avion, envoi.Contenu, "Mes feux", "1.0.0", envoi.Reglages));
        // A new author has exactly one share, whose id is returned.
        return (auteur, avion, Assert.Single(await auteur.MesPartages()).Id);
    }

    [Fact]
    public async Task Partager_un_avion_le_voir_d_un_autre_compte_et_l_installer()
    {
        var (_, avion, id) = await Partager();
        var autre = await portail.Compte();
        // Another account sees the aircraft with one share, of two lights, not its own, in folder
        // Aircraft/ plus the name minus ".acf" (avion[..^4] drops those four characters).
        Assert.Contains(new VueAvionFeux(avion, 1), await autre.AvionsPartages());
        var vu = Assert.Single(await autre.Partages(avion));
        Assert.Equal((id, 2, false, "Aircraft/" + avion[..^4]), (vu.Id, vu.Feux, vu.Mien, vu.Dossier));

        // A second install with the same aircraft but no placements; Choisir matches the shared
        // entry to it by aircraft and folder.
        var (ici, _) = AvecAvion(avion);
        var local = BibliothequeFeux.Choisir(BibliothequeFeux.AvionsInstalles(ici), vu.Avion, vu.Dossier)!;
        var complet = await autre.Telecharger(vu.Id);
        // Installing writes both lights for that aircraft, and the download count seen by others
        // becomes 1.
        var installe = BibliothequeFeux.InstallerPartage(ici, local, complet.Contenu, complet.ContenuReglages, DateTime.UtcNow, []);
        Assert.Equal(2, installe.Feux.Feux);
        Assert.Equal(2, Assert.Single(BibliothequeFeux.MesAvions(ici)).Feux);
        Assert.Equal(1, Assert.Single(await autre.Partages(avion)).Telechargements);
    }

    [Fact]
    public async Task Signaler_puis_retirer_un_partage()
    {
        var (auteur, avion, id) = await Partager();
        var autre = await portail.Compte();
        // An author cannot report their own share, the same account cannot report twice
        // (DejaSignale), and the reported flag then shows in listings.
        await Assert.ThrowsAsync<RefusPortail>(() => auteur.Signaler(id, "le mien"));
        Assert.NotEmpty(await autre.Signaler(id, "Feux au mauvais endroit"));
        Assert.Equal("DejaSignale", (await Assert.ThrowsAsync<RefusPortail>(() => autre.Signaler(id, "encore"))).Code);
        Assert.True(Assert.Single(await autre.Partages(avion)).Signale);

        // Only the author may withdraw a share; afterwards neither the author nor others see it.
        Assert.Equal("PasLeTien", (await Assert.ThrowsAsync<RefusPortail>(() => autre.RetirerPartage(id))).Code);
        Assert.NotEmpty(await auteur.RetirerPartage(id));
        Assert.Empty(await auteur.MesPartages());
        Assert.Empty(await autre.Partages(avion));
    }

    // --- Presets ---

    /// <summary>Un X-Plane dont le plugin a ces réglages.</summary>
    static string AvecReglages(string reglages)
    {
        var xplane = Essai.XPlane();
        Directory.CreateDirectory(Installation.DossierPlugin(xplane));
        // Writes the plugin's settings file, which Fabriquer reads to build a preset.
        File.WriteAllText(PresetsReglages.CheminReglages(xplane), reglages);
        return xplane;
    }

    [Fact]
    public async Task Partager_un_preset_et_lister_par_les_deux_tris()
    {
        var auteur = await portail.Compte(pseudo: true);
        var ancien = await auteur.PartagerPreset("Nuit claire", PresetsReglages.Fabriquer(AvecReglages("halo_actif=1\n")).Contenu, "Pour la nuit", "1.0.0");
        var neuf = await auteur.PartagerPreset("Pluie", PresetsReglages.Fabriquer(AvecReglages("faisceau_portee_m=1200\n")).Contenu, "", "1.0.0");
        // Both first shares are new; sharing again as "nuit CLAIRE" replaces the first preset
        // instead of adding one, so MesPresets still holds two.
        Assert.True(ancien.Nouveau && neuf.Nouveau);
        // Le même nom, casse ignorée, remplace le preset.
        Assert.False((await auteur.PartagerPreset("nuit CLAIRE", PresetsReglages.Fabriquer(AvecReglages("halo_actif=0\n")).Contenu, "", "1.0.0")).Nouveau);
        // One download makes the newer preset the most popular, while the replacement kept the
        // older id and put it first in the recent sort.
        await auteur.TelechargerPreset(neuf.Id);

        // Filters each listing to these two ids, since other tests' presets live on the same
        // server.
        List<string> Ordre(List<VuePreset> l) => l.Select(p => p.Id).Where(i => i == ancien.Id || i == neuf.Id).ToList();
        Assert.Equal([ancien.Id, neuf.Id], Ordre(await auteur.Presets(ClientPortail.TriRecents)));
        Assert.Equal([neuf.Id, ancien.Id], Ordre(await auteur.Presets(ClientPortail.TriPopulaires)));
        Assert.Equal(2, (await auteur.MesPresets()).Count);
    }

    [Fact]
    public async Task Installer_un_preset_telecharge()
    {
        var auteur = await portail.Compte(pseudo: true);
        var envoye = await auteur.PartagerPreset("Brume", PresetsReglages.Fabriquer(AvecReglages("halo_actif=1\nfaisceau_portee_m=800\n")).Contenu, "", "1.0.0");
        var autre = await portail.Compte();
        var vu = Assert.Single(await autre.Presets(), p => p.Id == envoye.Id);
        // The preset carries two settings and is not the viewing account's own.
        Assert.Equal((2, false), (vu.Reglages, vu.Mien));

        var ici = AvecReglages("halo_actif=0\n");
        // Installing over a file with halo_actif=0 sets both settings, and halo_actif then reads
        // "1".
        var resultat = PresetsReglages.Installer(ici, (await autre.TelechargerPreset(vu.Id)).Contenu, DateTime.UtcNow, []);
        Assert.Equal(2, resultat.Poses);
        Assert.Equal("1", PresetsReglages.LireReglages(File.ReadAllText(PresetsReglages.CheminReglages(ici)))["halo_actif"]);
    }

    [Fact]
    public async Task Signaler_puis_retirer_un_preset()
    {
        var auteur = await portail.Compte(pseudo: true);
        var id = (await auteur.PartagerPreset("Aube", PresetsReglages.Fabriquer(AvecReglages("halo_actif=1\n")).Contenu, "", "1.0.0")).Id;
        var autre = await portail.Compte();
        // The author cannot report their own preset, and a blank reason is refused with
        // MotifManquant before a real report succeeds.
        Assert.Equal("ProprePreset", (await Assert.ThrowsAsync<RefusPortail>(() => auteur.SignalerPreset(id, "le mien"))).Code);
        Assert.Equal("MotifManquant", (await Assert.ThrowsAsync<RefusPortail>(() => autre.SignalerPreset(id, "  "))).Code);
        Assert.NotEmpty(await autre.SignalerPreset(id, "Valeurs absurdes"));
        Assert.True(Assert.Single(await autre.Presets(), p => p.Id == id).Signale);

        Assert.Equal("PasLeTien", (await Assert.ThrowsAsync<RefusPortail>(() => autre.RetirerPreset(id))).Code);
        Assert.NotEmpty(await auteur.RetirerPreset(id));
        // Only the author can withdraw; after that a download gets Introuvable and the author's
        // list is empty.
        Assert.Equal("Introuvable", (await Assert.ThrowsAsync<RefusPortail>(() => autre.TelechargerPreset(id))).Code);
        Assert.Empty(await auteur.MesPresets());
    }

    // --- Journaux ---

    [Fact]
    public async Task Envoyer_les_journaux()
    {
        // One log piece is zipped with a summary and uploaded; the portal stores the exact bytes
        // as <reference>.zip in the fixture's log folder.
        var log = Path.Combine(Essai.Dossier(), "Log.txt");
        File.WriteAllText(log, "X-Plane 12.1.0\n");
        var zip = JournalPc.Zip([new PieceJournal("Log.txt", log, 15)], "résumé");
        var (texte, reference) = await (await portail.Compte()).EnvoyerJournal(zip, "Ça plante", "1.0.0", "12.1.0", "PC d'essai");
        Assert.NotEmpty(texte);
        Assert.Equal(zip, File.ReadAllBytes(Path.Combine(portail.Journaux, reference + ".zip")));
    }

    // --- Mises à jour ---

    static readonly string CleVersions = File.ReadAllText(Path.Combine(Essai.Racine(), "001_BelvoBexApp", "cle_versions.pem"));

    [Fact]
    public async Task La_derniere_version_est_annoncee_signee_et_aucune_sans_version()
    {
        // The versions file makes 9.1.0 the newest stable and 9.2.0 the trial release; a non-null
        // result means the portal's signature verified against the key read from cle_versions.pem.
        using var http = portail.Http();
        var stable = await MisesAJour.Derniere(http, CleVersions);
        Assert.Equal("9.1.0", stable?.Version);
        Assert.True(stable!.PlusRecenteQue("1.0.0"));
        Assert.Equal("9.2.0", (await MisesAJour.Derniere(http, CleVersions, essai: true))?.Version);

        // A second server started without a versions file announces nothing, and the client gets
        // null rather than an error.
        var (vide, adresse) = await PortailEssai.Lancer();
        await using var _ = vide;
        using var httpVide = new HttpClient { BaseAddress = adresse };
        Assert.Null(await MisesAJour.Derniere(httpVide, CleVersions, essai: true));
    }

    [Fact]
    public async Task L_historique_liste_les_versions()
    {
        using var http = portail.Http();
        // Without the trial flag the history holds only stable releases, newest first; with it,
        // the trial release comes first and carries the trial flag.
        Assert.Equal(["9.1.0", "9.0.0"], (await Nouveautes.Lire(http, false)).Select(n => n.Version));
        var essai = await Nouveautes.Lire(http, true);
        Assert.Equal(("9.2.0", "Release 9.2.0", true), (essai[0].Version, essai[0].Notes(Langue.Anglais), essai[0].Essai));
    }

    [Fact]
    public async Task Les_telechargements_du_paquet_et_de_la_carte_sont_refuses()
    {
        using var http = portail.Http();
        var m = (await MisesAJour.Derniere(http, CleVersions))!;
        // This portal refuses both the application package and the city glow map download, and
        // each surfaces as InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => MisesAJour.Telecharger(http, m, MisesAJour.RoleApplication, "VE-CLE", "empreinte"));
        var carte = new CarteLueurVilles.Descripteur("europe", 3, PortailEssai.Sha, ["lueur_villes/europe.dds"]);
        await Assert.ThrowsAsync<InvalidOperationException>(() => CarteLueurVilles.Telecharger(http, carte, "VE-CLE", "empreinte"));
    }
}
