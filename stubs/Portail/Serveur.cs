// Remplaçant (stand-in) du portail du fabricant, qu'on ne peut pas avoir ici. Comptes et sessions
// simples ; serveur de licences qui refuse toujours ; vente qui ne prend aucun paiement ; feux
// partagés, presets et journaux tenus en mémoire (journaux écrits dans un dossier) ; versions lues
// d'un fichier et signées avec la clé des versions du remplaçant (cle_versions_privee.pem).
// Lancement : dotnet run --project stubs/Portail -- --urls http://127.0.0.1:5080
//   [--versions FICHIER] [--testeur EMAIL[,EMAIL]] [--vente "1999 EUR"] [--journaux DOSSIER]
using System.Security.Cryptography;
using System.Text.Json;
using BelvoBex.Licence;

namespace BelvoBex.Portail;

public static class Serveur
{
    public static Task Main(string[] args) => Creer(args).RunAsync();

    /// <summary>Le portail prêt à démarrer (<c>StartAsync</c>) sur l'adresse de <c>--urls</c>.</summary>
    public static WebApplication Creer(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var options = app.Configuration;
        var testeurs = new HashSet<string>((options["testeur"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase);
        var vente = options["vente"]?.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var montant, var devise] ? new VenteEnCours(true, long.Parse(montant), devise) : null;
        var journaux = options["journaux"] ?? Path.Combine(Path.GetTempPath(), "belvobex-portail-journaux");
        // Chaque version est écrite et signée dès le départ : un fichier faux arrête le lancement.
        using var cle = ECDsa.Create();
        cle.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cle_versions_privee.pem")));
        var versions = (options["versions"] is { } fichier ? JsonSerializer.Deserialize<List<ManifesteVersion>>(File.ReadAllText(fichier), JsonSerializerOptions.Web)! : [])
            .Select(m => (m, annonce: Annoncer(m, cle))).ToList();

        var comptes = new Dictionary<string, Compte>(StringComparer.OrdinalIgnoreCase);
        var sessions = new Dictionary<string, Session>();   // jeton de renouvellement → session
        var acces = new Dictionary<string, Compte>();       // jeton d'accès → compte
        var partages = new Dictionary<string, PartageFeux>();
        var presets = new Dictionary<string, Preset>();
        var verrou = new object();
        var api = app.MapGroup("api/v1");

        // Sous la session : 401 sans jeton d'accès valable ; tout l'état se lit sous le verrou.
        Compte? Qui(HttpContext ctx)
        {
            var entete = ctx.Request.Headers.Authorization.ToString();
            lock (verrou) return entete.StartsWith("Bearer ") && acces.TryGetValue(entete[7..], out var c) ? c : null;
        }
        IResult Sous(HttpContext ctx, Func<Compte, IResult> f)
        {
            if (Qui(ctx) is not { } moi) return Refus(401, "NonConnecte", "Session expirée : reconnecte-toi.");
            lock (verrou) return f(moi);
        }
        IResult Public(Func<IResult> f) { lock (verrou) return f(); }
        object Jetons(Session s)
        {
            acces.Remove(s.Acces);
            s.Acces = RandomNumberGenerator.GetHexString(64, true);
            acces[s.Acces] = s.Compte;
            return new { accessToken = s.Acces, refreshToken = s.Renouvellement };
        }

        // Comptes : pas de confirmation par mail, le code de connexion est ignoré.
        api.MapPost("compte/inscription", (Identifiants i) => Public(() =>
        {
            var email = i.Email?.Trim() ?? "";
            if (!email.Contains('@')) return Refus(400, "EmailInvalide", "Cet email n'est pas valable.");
            if ((i.Password ?? "").Length < 10) return Refus(400, "MotDePasseCourt", "Le mot de passe doit faire 10 caractères ou plus.");
            if (!comptes.TryAdd(email, new Compte(email, i.Password!))) return Refus(409, "EmailPris", "Un compte existe déjà pour cet email.");
            return Message("Compte créé : tu peux te connecter.");
        }));
        api.MapPost("compte/connexion", (Identifiants i) => Public(() =>
        {
            if (!comptes.TryGetValue(i.Email?.Trim() ?? "", out var c) || c.MotDePasse != i.Password)
                return Refus(401, "Identifiants", "Email ou mot de passe incorrect.");
            var s = new Session(c, RandomNumberGenerator.GetHexString(64, true));
            sessions[s.Renouvellement] = s;
            return Results.Ok(Jetons(s));
        }));
        // Le renouvellement remplace le jeton d'accès : l'ancien reçoit ensuite 401.
        api.MapPost("compte/session", (Renouvellement r) => Public(() => r.RefreshToken is { } j && sessions.TryGetValue(j, out var s)
            ? Results.Ok(Jetons(s)) : Refus(401, "SessionInconnue", "Session expirée : reconnecte-toi.")));
        foreach (var (route, objet) in new[] { ("compte/renvoyer-confirmation", "confirme ton adresse"), ("compte/mot-de-passe-oublie", "réinitialise ton mot de passe") })
            api.MapPost(route, (Adresse a) =>
            {
                Console.WriteLine($"[mail] à {a.Email} : BelvoBex — {objet}.");
                return Message("Si un compte existe pour cet email, un mail vient de partir.");
            });
        api.MapGet("compte/profil", (HttpContext ctx) => Sous(ctx, moi => Results.Ok(new ProfilCompte(moi.Email, testeurs.Contains(moi.Email), moi.Pseudo!))));

        // Vente : seulement celle donnée au lancement ; la page d'achat ne prend rien.
        api.MapGet("vente", () => vente is null ? Results.NoContent() : Results.Ok(vente));
        app.MapGet("acheter", () => Results.Content("<!doctype html><meta charset=\"utf-8\"><title>BelvoBex</title><p>Portail d'essai : aucun paiement n'est pris ici, aucune licence n'est vendue.</p>", "text/html; charset=utf-8"));

        // Licences : ce serveur-ci n'en connaît aucune et refuse tout.
        api.MapGet("licences", (HttpContext ctx) => Sous(ctx, _ => Results.Ok(Array.Empty<VueLicence>())));
        api.MapPost("licences", (HttpContext ctx) => Sous(ctx, _ => Refus(404, "CleInconnue", "Cette clé n'existe pas : aucune licence n'a été ajoutée.")));
        IResult LicenceInconnue(HttpContext ctx) => Sous(ctx, _ => Refus(404, "LicenceInconnue", "Cette licence n'est pas rattachée à ton compte."));
        api.MapPost("licences/{id}/activations", LicenceInconnue);
        api.MapDelete("licences/{id}/activations/{machine}", LicenceInconnue);
        api.MapPost("licences/{id}/reinitialisation", LicenceInconnue);

        api.MapPost("journaux", async (HttpContext ctx) =>
        {
            if (Qui(ctx) is not { } moi) return Refus(401, "NonConnecte", "Session expirée : reconnecte-toi.");
            var form = await ctx.Request.ReadFormAsync();
            if (form.Files["journal"] is not { Length: > 0 } zip) return Refus(400, "JournalManquant", "Le journal manque.");
            var reference = "J-" + RandomNumberGenerator.GetHexString(8);
            Directory.CreateDirectory(journaux);
            await using (var f = File.Create(Path.Combine(journaux, reference + ".zip"))) await zip.CopyToAsync(f);
            await File.WriteAllLinesAsync(Path.Combine(journaux, reference + ".txt"),
                new[] { "message", "application", "xplane", "pc" }.Select(k => k + ": " + form[k]).Prepend("compte: " + moi.Email));
            return Results.Ok(new { message = $"Journal reçu, merci. Référence : {reference}.", reference });
        });

        // Feux partagés : un partage par compte et par avion.
        api.MapPut("feux/pseudo", (HttpContext ctx, ChoixPseudo p) => Sous(ctx, moi =>
        {
            if (BibliothequeFeux.Pseudo(p.Pseudo) is not { } pseudo)
                return Refus(400, "PseudoInvalide", "Ce pseudo n'est pas valable : 3 à 24 lettres ou chiffres (espace, _ . - permis au milieu).");
            if (comptes.Values.Any(c => c != moi && string.Equals(c.Pseudo, pseudo, StringComparison.OrdinalIgnoreCase)))
                return Refus(409, "PseudoPris", "Ce pseudo est déjà pris : choisis-en un autre.");
            moi.Pseudo = pseudo;
            return Results.Ok(new { message = $"Tu partages sous le pseudo « {pseudo} ».", pseudo });
        }));
        api.MapGet("feux/avions", (HttpContext ctx) => Sous(ctx, _ => Results.Ok(partages.Values
            .GroupBy(p => p.Avion, StringComparer.OrdinalIgnoreCase).Select(g => new VueAvionFeux(g.Key, g.Count())).OrderBy(a => a.Avion).ToList())));
        api.MapGet("feux", (HttpContext ctx, string? avion) => Sous(ctx, moi => Results.Ok(partages.Values
            .Where(p => p.Avion.Equals(avion, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.Modifie).Select(p => p.Vue(moi)).ToList())));
        api.MapGet("feux/mes", (HttpContext ctx) => Sous(ctx, moi => Results.Ok(partages.Values.Where(p => p.Auteur == moi).Select(p => p.Vue(moi)).ToList())));
        api.MapPost("feux", (HttpContext ctx, EnvoiFeux e) => Sous(ctx, moi =>
        {
            if (moi.Pseudo is null) return PseudoManquant();
            if (!BibliothequeFeux.EstNomAvion(e.Avion)) return Refus(400, "AvionInvalide", "Le nom du fichier de l'avion n'est pas valable.");
            if (string.IsNullOrEmpty(e.Contenu) && string.IsNullOrEmpty(e.Reglages))
                return Refus(400, "PartageVide", "Rien à partager : ni placements de feux, ni réglages.");
            PlacementsVerifies? feux = null;
            if (!string.IsNullOrEmpty(e.Contenu) && (feux = BibliothequeFeux.Verifier(e.Contenu, e.Avion!, out var raison)) is null)
                return Refus(400, "PlacementsInvalides", $"Ces placements ne sont pas valables ({BibliothequeFeux.Raison(raison)}).");
            ReglagesAvionVerifies? reglages = null;
            if (!string.IsNullOrEmpty(e.Reglages) && (reglages = ProfilsAvions.Verifier(e.Reglages, out var motif, out var ligne)) is null)
                return Refus(400, "ReglagesInvalides", $"Les réglages de cet avion ne sont pas valables ({ProfilsAvions.Raison(motif!, ligne)}).");
            // Un nouvel envoi remplace le précédent ; des réglages non renvoyés disparaissent.
            var p = partages.Values.FirstOrDefault(x => x.Auteur == moi && x.Avion.Equals(e.Avion, StringComparison.OrdinalIgnoreCase)) ?? new PartageFeux { Auteur = moi };
            (p.Avion, p.Contenu, p.Feux, p.Dossier) = (e.Avion!, feux?.Contenu ?? "", feux?.Feux ?? 0, feux?.Dossier ?? "");
            (p.Reglages, p.NbReglages) = (reglages is null ? null : e.Reglages, reglages?.Reglages.Count ?? 0);
            p.Publier(e.Description, BibliothequeFeux.DescriptionMax, e.Application);
            partages[p.Id] = p;
            return Results.Ok(new { message = $"Partagé : {p.Feux} feu(x), {p.NbReglages} réglage(s) pour {p.Avion}.", id = p.Id });
        }));
        api.MapGet("feux/{id}", (HttpContext ctx, string id) => Sous(ctx, _ => Telecharger(partages, id, "partage", p =>
            new VuePartageFeuxComplet(p.Id, p.Auteur.Pseudo!, p.Avion, p.Dossier, p.Description, p.Feux, p.Contenu, p.Reglages!))));
        api.MapDelete("feux/{id}", (HttpContext ctx, string id) => Sous(ctx, moi => Retirer(partages, id, moi, "partage")));
        api.MapPost("feux/{id}/signalement", (HttpContext ctx, string id, Signalement m) => Sous(ctx, moi => Signaler(partages, id, moi, m.Motif, "partage", "ProprePartage")));

        // Presets : un par compte et par nom (casse ignorée), PresetsMax au plus.
        api.MapGet("presets", (HttpContext ctx, string? tri) => Sous(ctx, moi => Results.Ok((tri == ClientPortail.TriRecents
            ? presets.Values.OrderByDescending(p => p.Modifie) : presets.Values.OrderByDescending(p => p.Telechargements).ThenByDescending(p => p.Modifie))
            .Select(p => p.Vue(moi)).ToList())));
        api.MapGet("presets/mes", (HttpContext ctx) => Sous(ctx, moi => Results.Ok(presets.Values.Where(p => p.Auteur == moi).Select(p => p.Vue(moi)).ToList())));
        api.MapPost("presets", (HttpContext ctx, EnvoiPreset e) => Sous(ctx, moi =>
        {
            if (moi.Pseudo is null) return PseudoManquant();
            if (PresetsReglages.Nom(e.Nom) is not { } nom) return Refus(400, "NomInvalide", "Ce nom n'est pas valable.");
            if (PresetsReglages.Verifier(e.Contenu, out var raison, out var ligne) is not { } verifie)
                return Refus(400, "PresetInvalide", $"Ce preset n'est pas valable ({PresetsReglages.Raison(raison, ligne)}).");
            var p = presets.Values.FirstOrDefault(x => x.Auteur == moi && x.Nom.Equals(nom, StringComparison.OrdinalIgnoreCase));
            var nouveau = p is null;
            if (nouveau && presets.Values.Count(x => x.Auteur == moi) >= PresetsReglages.PresetsMax)
                return Refus(409, "TropDePresets", $"Tu as déjà {PresetsReglages.PresetsMax} presets.");
            p ??= new Preset { Auteur = moi };
            (p.Nom, p.Contenu, p.Reglages) = (nom, e.Contenu!, verifie.Reglages.Count);
            p.Publier(e.Description, PresetsReglages.DescriptionMax, e.Application);
            presets[p.Id] = p;
            return Results.Ok(new { message = nouveau ? $"Preset « {nom} » partagé." : $"Preset « {nom} » mis à jour.", id = p.Id, nouveau });
        }));
        api.MapGet("presets/{id}", (HttpContext ctx, string id) => Sous(ctx, _ => Telecharger(presets, id, "preset", p =>
            new VuePresetComplet(p.Id, p.Auteur.Pseudo!, p.Nom, p.Description, p.Reglages, p.Contenu))));
        api.MapDelete("presets/{id}", (HttpContext ctx, string id) => Sous(ctx, moi => Retirer(presets, id, moi, "preset")));
        api.MapPost("presets/{id}/signalement", (HttpContext ctx, string id, Signalement m) => Sous(ctx, moi => Signaler(presets, id, moi, m.Motif, "preset", "ProprePreset")));

        // Versions : la plus récente d'un canal, l'historique ; les paquets et la carte exigent une
        // licence, donc sont toujours refusés.
        api.MapGet("versions/derniere", (string? canal) => versions.Where(v => v.m.Canal == (canal ?? CanalMisesAJour.Stable))
            .OrderByDescending(v => Version.Parse(v.m.Version)).Select(v => v.annonce).FirstOrDefault() is { } a ? Results.Ok(a) : Results.NoContent());
        api.MapGet("versions/historique", (string? canal) => Results.Ok(versions.Select(v => v.m)
            .Where(m => m.Canal != CanalMisesAJour.Essai || canal == CanalMisesAJour.Essai)
            .Select(m => new { m.Version, m.Canal, m.Publie, m.NouveautesFr, m.NouveautesEn }).ToList()));
        var licenceRequise = () => Refus(403, "LicenceRequise", "Il faut une licence active sur ce PC : ce portail d'essai n'en active aucune.");
        api.MapPost("versions/{version}/{role}", licenceRequise);
        api.MapPost("cartes/{nom}", licenceRequise);
        return app;
    }

    static object Annoncer(ManifesteVersion m, ECDsa cle)
    {
        var octets = m.Ecrire();
        return new { version = m.Version, manifeste = Convert.ToBase64String(octets), signature = Convert.ToBase64String(ManifesteVersion.Signer(octets, cle)) };
    }

    static IResult Refus(int statut, string code, string message) =>
        Results.Json(new { code, message, autreMachine = (string?)null }, statusCode: statut);

    static IResult Message(string message) => Results.Ok(new { message });

    static IResult PseudoManquant() => Refus(403, "PseudoManquant", "Choisis d'abord un pseudo.");

    static IResult Introuvable(string quoi) => Refus(404, "Introuvable", $"Ce {quoi} n'existe plus.");

    static IResult Telecharger<T>(Dictionary<string, T> d, string id, string quoi, Func<T, object> vue) where T : Publication
    {
        if (!d.TryGetValue(id, out var p)) return Introuvable(quoi);
        p.Telechargements++;
        return Results.Ok(vue(p));
    }

    static IResult Retirer<T>(Dictionary<string, T> d, string id, Compte moi, string quoi) where T : Publication
    {
        if (!d.TryGetValue(id, out var p)) return Introuvable(quoi);
        if (p.Auteur != moi) return Refus(403, "PasLeTien", $"Ce {quoi} n'est pas le tien.");
        d.Remove(id);
        return Message($"Ton {quoi} est retiré.");
    }

    static IResult Signaler<T>(Dictionary<string, T> d, string id, Compte moi, string? motif, string quoi, string codePropre) where T : Publication
    {
        if (!d.TryGetValue(id, out var p)) return Introuvable(quoi);
        if (p.Auteur == moi) return Refus(400, codePropre, $"C'est ton {quoi} : tu ne peux pas le signaler.");
        if (PresetsReglages.UneLigne(motif, PresetsReglages.MotifMax).Length == 0) return Refus(400, "MotifManquant", "Dis ce qui ne va pas.");
        if (!p.Signalements.Add(moi.Email)) return Refus(409, "DejaSignale", $"Tu as déjà signalé ce {quoi}.");
        Console.WriteLine($"[signalement] {quoi} {id} par {moi.Email} : {PresetsReglages.UneLigne(motif, PresetsReglages.MotifMax)}");
        return Message("Signalement reçu, merci : la modération va regarder.");
    }
}

sealed class Compte(string email, string motDePasse)
{
    public string Email { get; } = email;
    public string MotDePasse { get; } = motDePasse;
    public string? Pseudo { get; set; }
}

sealed class Session(Compte compte, string renouvellement)
{
    public Compte Compte { get; } = compte;
    public string Renouvellement { get; } = renouvellement;
    public string Acces { get; set; } = "";
}

/// <summary>Ce que partages et presets ont en commun : auteur, texte, compteurs et signalements.</summary>
abstract class Publication
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public required Compte Auteur { get; init; }
    public string Description { get; private set; } = "";
    public string Application { get; private set; } = "";
    public DateTime Modifie { get; private set; }
    public int Telechargements { get; set; }
    public HashSet<string> Signalements { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Une description nulle (un preset remplacé sans texte) garde celle déjà publiée.</summary>
    public void Publier(string? description, int max, string? application) =>
        (Description, Application, Modifie) = (description == null ? Description : PresetsReglages.UneLigne(description, max),
            application ?? "", DateTime.UtcNow);
}

sealed class PartageFeux : Publication
{
    public string Avion { get; set; } = "";
    public string Dossier { get; set; } = "";
    public string Contenu { get; set; } = "";
    public int Feux { get; set; }
    public string? Reglages { get; set; }
    public int NbReglages { get; set; }

    public VuePartageFeux Vue(Compte moi) => new(Id, Auteur.Pseudo!, Avion, Dossier, Description, Feux, Telechargements,
        Modifie, Auteur == moi, Signalements.Contains(moi.Email), "publie", NbReglages);
}

sealed class Preset : Publication
{
    public string Nom { get; set; } = "";
    public string Contenu { get; set; } = "";
    public int Reglages { get; set; }

    public VuePreset Vue(Compte moi) => new(Id, Auteur.Pseudo!, Nom, Description, Reglages, Telechargements, Application,
        Modifie, Auteur == moi, Signalements.Contains(moi.Email));
}

// Les corps reçus (JSON camelCase).
record Identifiants(string? Email, string? Password, string? Code);
record Renouvellement(string? RefreshToken);
record Adresse(string? Email);
record ChoixPseudo(string? Pseudo);
record Signalement(string? Motif);
record EnvoiFeux(string? Avion, string? Contenu, string? Description, string? Application, string? Reglages);
record EnvoiPreset(string? Nom, string? Contenu, string? Description, string? Application);
