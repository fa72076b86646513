/*
 * Tests licence handling against files built here. Licences encrypts the JSON content with AES-GCM
 * under a key derived from the licence key and a fingerprint, signs the result with a test ECDSA
 * key, and checks it with a fixed clock. The tests cover storing and rereading a licence per
 * X-Plane, each state a check reports, and matching an account's machine view to this PC. They
 * also cover refused licences, sharing and erasing across several X-Planes, the local session, key
 * normalisation, the update channel and the sale offer.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelvoBex.Licence;

namespace BelvoBex.Tests;

/// <summary>
/// Des licences faites et signées ici, avec une paire de clés de l'essai : la clé publique passe en
/// argument, aucune ne vaut pour la clé embarquée de l'application.
/// </summary>
internal static class Licences
{
    /// <summary>
    /// A fresh P-256 pair for each test run. Only its public half, as a SubjectPublicKeyInfo PEM,
    /// goes to Verifier.
    /// </summary>
    private static readonly ECDsa Privee = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public static readonly string Publique = Privee.ExportSubjectPublicKeyInfoPem();
    /// <summary>
    /// The ! relies on Normaliser accepting these four groups and returning their canonical form.
    /// </summary>
    public static readonly string Cle = Cles.Normaliser("abcde fghjk mnpqr stvwx")!;
    /// <summary>
    /// The real fingerprint of the machine running the tests, so files made for it pass the machine
    /// check.
    /// </summary>
    public static readonly string Ici = Empreinte.DeCePc().Empreinte;
    /// <summary>
    /// A fixed clock. The emis and expire values in the tests are offsets from its Unix seconds T.
    /// </summary>
    public static readonly DateTimeOffset Maintenant = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);
    public static long T => Maintenant.ToUnixTimeSeconds();

    /// <summary>Un fichier de licence chiffré pour la clé et l'empreinte données, signé ; altéré après signature si demandé.</summary>
    public static string Fichier(string id, long emis, long expire, string? pour = null, bool alteree = false)
    {
        var empreinte = pour ?? Ici;
        // The clear payload: format version, product, licence id, target fingerprint, a machine
        // name, and issue and expiry in Unix seconds.
        var clair = JsonSerializer.SerializeToUtf8Bytes(new { v = 1, produit = "belvobex", licence = id, empreinte, machine = "PC", emis, expire });
        var (nonce, chiffre, etiquette) = (RandomNumberGenerator.GetBytes(12), new byte[clair.Length], new byte[16]);
        // The 256-bit key is SHA-256 of the licence key, a bar and the fingerprint, so the content
        // opens only with both. The nonce is 12 random bytes, the tag is 16 bytes, and a fixed
        // label is the associated data.
        using (var aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(Cle + "|" + empreinte)), 16))
            aes.Encrypt(nonce, clair, chiffre, etiquette, "ve-licence/v1"u8);
        // Enc reads chiffre each time it is called. The body below therefore carries whatever
        // chiffre holds by then, which is not what was signed if the file is altered.
        string Enc() => string.Join('.', Convert.ToBase64String(nonce), Convert.ToBase64String(chiffre), Convert.ToBase64String(etiquette));
        // ECDSA over SHA-256 in fixed-length r||s form, on the ASCII text ve-licence/ followed by
        // the three dot-joined base64 parts.
        var sig = Privee.SignData(Encoding.ASCII.GetBytes("ve-licence/" + Enc()), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // Altering after signing leaves the signature matching the original bytes only.
        if (alteree) chiffre[0] ^= 1;
        // The outer JSON is base64 with line breaks, framed by BEGIN and END lines.
        var corps = JsonSerializer.SerializeToUtf8Bytes(new { alg = VerificationLicence.Algorithme, v = 1, enc = Enc(), sig = Convert.ToBase64String(sig) });
        return "-----BEGIN BELVOBEX LICENCE-----\n" + Convert.ToBase64String(corps, Base64FormattingOptions.InsertLineBreaks)
             + "\n-----END BELVOBEX LICENCE-----\n";
    }

    /// <summary>La vérification que l'application fait d'un fichier (MainWindow.VerifierFichier), avec la clé de l'essai.</summary>
    public static ResultatVerification Verifier(string fichier, string? cle) =>
        VerificationLicence.Verifier(fichier, cle ?? "", Ici, Publique, Maintenant);

    /// <summary>Un X-Plane avec cette licence déposée, comme après une activation.</summary>
    public static (string XPlane, StockageLicence Stockage) Depose(string? fichier)
    {
        var xplane = Essai.XPlane();
        var s = new StockageLicence(Installation.DossierPlugin(xplane));
        // A null file writes nothing, giving an X-Plane with an empty store.
        if (fichier is not null) s.Ecrire(Cle, fichier);
        return (xplane, s);
    }
}

public class LicenceTests
{
    private static readonly long T = Licences.T;

    [Fact]
    public void Activer_ecrit_la_licence_puis_la_relit_valide()
    {
        // Issued a minute before T and valid for a day after it.
        var (xplane, s) = Licences.Depose(Licences.Fichier("L1", T - 60, T + 86_400));
        var r = Licences.Verifier(s.LireFichier()!, s.LireCle());
        Assert.Equal(EtatLicence.Valide, r.Etat);
        Assert.Equal(("L1", T + 86_400), (r.Contenu!.Licence, r.Contenu.Expire));
        // La clé scellée ne se lit pas avec l'empreinte d'un autre PC.
        Assert.Null(new StockageLicence(Installation.DossierPlugin(xplane), () => "autre PC").LireCle());
    }

    [Fact]
    public void Verifier_dit_pourquoi_une_licence_ne_vaut_pas()
    {
        // Every case uses the right key, so only the file differs.
        EtatLicence Etat(string f) => Licences.Verifier(f, Licences.Cle).Etat;
        Assert.Equal(EtatLicence.AutreMachine, Etat(Licences.Fichier("L1", T, T + 60, pour: "autre PC")));
        // Expiring exactly at T already counts as expired.
        Assert.Equal(EtatLicence.Expire, Etat(Licences.Fichier("L1", T - 60, T)));
        // An issue time up to 300 s ahead of the clock is accepted; 301 s is not.
        Assert.Equal(EtatLicence.EmisDansLeFutur, Etat(Licences.Fichier("L1", T + 301, T + 900)));
        Assert.Equal(EtatLicence.Valide, Etat(Licences.Fichier("L1", T + 300, T + 900)));
        Assert.Equal(EtatLicence.SignatureInvalide, Etat(Licences.Fichier("L1", T, T + 60, alteree: true)));
        // An empty text is Absente, while the frame around content that is not base64 is
        // FormatInvalide.
        Assert.Equal(EtatLicence.Absente, Etat(""));
        Assert.Equal(EtatLicence.FormatInvalide, Etat("-----BEGIN BELVOBEX LICENCE-----\n@@\n-----END BELVOBEX LICENCE-----"));
    }

    [Fact]
    public void EstCePc_ne_retient_que_la_licence_emise_depuis_l_activation_de_ce_PC()
    {
        // Une heure sans fuseau se lit en UTC.
        var activee = DateTime.SpecifyKind(Licences.Maintenant.UtcDateTime, DateTimeKind.Unspecified);
        // The account's view: L1 active on a machine activated at T, given as a time without kind.
        var vue = new VueLicence("L1", "WXYZ", "ACTIVE", 1, 3, new VueMachine("m1", "PC", "windows", activee), false);
        // Les licences lues dans les X-Plane de ce PC, comme les cartes les prennent.
        List<ContenuLicence> Ici(long emis) =>
            PlusieursXPlane.LicencesIci([Licences.Depose(Licences.Fichier("L1", emis, T + 86_400)).XPlane], Licences.Verifier);
        // Issued 600 s before activation still counts as this PC's; 601 s does not. A different
        // fingerprint or no active machine also gives false.
        Assert.True(VerificationLicence.EstCePc(vue, Ici(T - 600), Licences.Ici));
        Assert.False(VerificationLicence.EstCePc(vue, Ici(T - 601), Licences.Ici));
        Assert.False(VerificationLicence.EstCePc(vue, Ici(T), "autre PC"));
        Assert.False(VerificationLicence.EstCePc(vue with { MachineActive = null }, Ici(T), Licences.Ici));
    }

    [Fact]
    public void VerifierIci_tient_pour_refusee_la_licence_posee_en_refus_jusqu_a_sa_reedition()
    {
        var fichier = Licences.Fichier("L1", T - 60, T + 86_400);
        var (xplane, s) = Licences.Depose(fichier);
        // A copy of the active file at CheminRefusee marks that licence refused, so VerifierIci
        // reports Refusee with content L1.
        File.WriteAllText(s.CheminRefusee, fichier);
        var r = PlusieursXPlane.VerifierIci(xplane, [xplane], Licences.Verifier);
        Assert.Equal((EtatLicence.Refusee, "L1"), (r.Etat, r.Contenu?.Licence));

        // Plus de licence active, le refus seul : toujours refusée, et lue.
        s.Effacer();
        // Another X-Plane holds L2. With this one's file erased, the refusal file alone still
        // yields Refusee for L1.
        var autre = Licences.Depose(Licences.Fichier("L2", T - 60, T + 86_400)).XPlane;
        r = PlusieursXPlane.VerifierIci(xplane, [autre], Licences.Verifier);
        Assert.Equal((EtatLicence.Refusee, "L1"), (r.Etat, r.Contenu?.Licence));

        // Une réédition émise après le refus le rend caduc.
        s.Ecrire(Licences.Cle, Licences.Fichier("L1", T, T + 86_400));
        // Issued at T, after the refused copy's T − 60, the reissued L1 overrides the refusal.
        Assert.Equal(EtatLicence.Valide, PlusieursXPlane.VerifierIci(xplane, [xplane], Licences.Verifier).Etat);
    }

    [Fact]
    public void Desactiver_efface_ici_et_les_copies_de_cette_licence_seulement()
    {
        var (a, sa) = Licences.Depose(Licences.Fichier("L1", T, T + 60));
        var (b, sb) = Licences.Depose(Licences.Fichier("L1", T, T + 60));
        var (c, sc) = Licences.Depose(Licences.Fichier("L2", T, T + 60));
        File.WriteAllText(sa.CheminRefusee, "refus");
        sa.Effacer();
        // Effacer clears the file and key but keeps the refusal.
        Assert.Equal((null, null, "refus"), (sa.LireFichier(), sa.LireCle(), sa.LireRefusee()));
        // The predicate matches only b, which holds L1, so one erase is counted. a is already
        // empty and c holds L2.
        Assert.Equal(1, PlusieursXPlane.EffacerLicence([a, b, c], (f, k) => Licences.Verifier(f, k).Contenu?.Licence == "L1"));
        Assert.Null(sb.LireFichier());
        Assert.NotNull(sc.LireFichier());
    }

    [Fact]
    public void PartagerLicence_copie_la_licence_valable_aux_autres_X_Plane_equipes_sauf_refusee()
    {
        using var journal = JournalPoses.PourUnEssai(Path.Combine(Essai.Dossier(), "poses.log"));
        var fichier = Licences.Fichier("L1", T, T + 86_400);
        var (a, sa) = Licences.Depose(fichier);
        var (b, sb) = Licences.Depose(null);
        var nu = Licences.Depose(null).XPlane;
        foreach (var x in new[] { a, b }) Installation.Installer(Essai.Paquet(("a.txt", "a")), x, "1.0.0");
        bool Valide(string f, string k) => Licences.Verifier(f, k).Etat == EtatLicence.Valide;
        ContenuLicence? ContenuDe(string f, string k) => Licences.Verifier(f, k).Contenu;

        File.WriteAllText(sa.CheminRefusee, fichier);
        // While a's licence is marked refused, nothing is shared.
        Assert.Empty(PlusieursXPlane.PartagerLicence([a, b, nu], Valide, null, ContenuDe));
        sa.OublierRefus();
        // After OublierRefus the licence goes only to b, which has the plugin installed. nu,
        // without it, gets nothing.
        Assert.Equal([b], PlusieursXPlane.PartagerLicence([a, b, nu], Valide, null, ContenuDe));
        // b's copy checks as valid, so both file and key came across.
        Assert.Equal(EtatLicence.Valide, Licences.Verifier(sb.LireFichier()!, sb.LireCle()).Etat);
        Assert.Null(new StockageLicence(Installation.DossierPlugin(nu)).LireFichier());
    }

    [Fact]
    public void La_session_se_garde_se_relit_et_s_oublie_sur_ce_PC_seulement()
    {
        var fichier = Path.Combine(Essai.Dossier(), "session.dat");
        var session = new SessionLocale(fichier);
        // A token with a line break must come back intact.
        session.Enregistrer("pilote@exemple.fr", "jeton\nsur deux lignes");
        Assert.Equal(("pilote@exemple.fr", "jeton\nsur deux lignes"), session.Lire());
        // The session file is left readable and writable by its owner alone.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(fichier));
        // A store built with a different fingerprint cannot read it.
        Assert.Null(new SessionLocale(fichier, () => "autre PC").Lire());
        session.Oublier();
        Assert.Null(session.Lire());
        // Forgetting an already forgotten session does not throw.
        session.Oublier();
    }

    [Fact]
    public void Une_cle_tapee_a_la_main_prend_sa_forme_canonique_ou_rien()
    {
        Assert.Equal("VE-ABCDE-FGH1K-MN0PQ-RST1V", Cles.Normaliser("  ve_abcde-fghik mnopq\tRSTLV "));
        // Sans préfixe, un corps de 20 caractères qui commence par VE reste entier.
        Assert.Equal("VE-VEABC-DEFGH-JKMNP-QRSTV", Cles.Normaliser("VEABC-DEFGH-JKMNP-QRSTV"));
        // A body ending in U is refused, as are a 19-character body and blank input.
        Assert.Null(Cles.Normaliser("ABCDE-FGHJK-MNPQR-STVWU"));
        Assert.Null(Cles.Normaliser("ABCDE-FGHJK-MNPQR-STVW"));
        Assert.Null(Cles.Normaliser(" "));
    }

    [Fact]
    public void Le_canal_d_essai_se_choisit_et_se_quitte()
    {
        var plugin = Path.Combine(Essai.Dossier(), "plugin");
        Assert.False(CanalMisesAJour.EssaiChoisi(plugin));
        CanalMisesAJour.Choisir(plugin, !CanalMisesAJour.EssaiChoisi(plugin));
        Assert.True(CanalMisesAJour.EssaiChoisi(plugin));
        // A hand-written file with spaces, capitals and CRLF still reads as the test channel.
        File.WriteAllText(Path.Combine(plugin, CanalMisesAJour.Fichier), " ESSAI\r\n");
        Assert.True(CanalMisesAJour.EssaiChoisi(plugin));
        CanalMisesAJour.Choisir(plugin, !CanalMisesAJour.EssaiChoisi(plugin));
        // Choosing false deletes the channel file.
        Assert.False(File.Exists(Path.Combine(plugin, CanalMisesAJour.Fichier)));
    }

    [Fact]
    public void La_vente_ne_se_propose_qu_a_un_PC_sans_licence_et_montre_son_prix()
    {
        // The amount is in cents, here 19.99 in euros.
        var vente = new VenteEnCours(true, 1999, "EUR");
        // Offered only when the sale is open, the PC has no licence and the third argument is
        // zero. A null sale is never offered.
        Assert.True(VenteEnCours.AProposer(vente, false, 0));
        Assert.False(VenteEnCours.AProposer(vente, true, 0));
        Assert.False(VenteEnCours.AProposer(vente, false, 1));
        Assert.False(VenteEnCours.AProposer(vente with { Ouvert = false }, false, 0));
        Assert.False(VenteEnCours.AProposer(null, false, 0));
        // Prices show two decimals with a comma, then the currency. EUR shows as € and a lowercase
        // chf shows as CHF.
        Assert.Equal("19,99 €", vente.Prix());
        Assert.Equal("5,00 CHF", new VenteEnCours(true, 500, "chf").Prix());
    }
}
