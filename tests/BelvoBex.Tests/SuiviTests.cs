/*
 * Tests how the plugin is kept current across several X-Plane folders: bulk update, repair,
 * skipped versions, state reporting, retry timing after refusals, licence sharing and detection of
 * a running X-Plane. Each test builds throwaway X-Plane folders with the Essai helpers and
 * installs a package through Installation.Installer. It then calls PlusieursXPlane, SuiviPlugin or
 * RelancesPose and checks which folder lands in which result list. A running X-Plane is simulated
 * by a predicate argument such as x => x == ouvert, so no real process is needed.
 */
using BelvoBex.Licence;

namespace BelvoBex.Tests;

/// <summary>L'entretien du plugin dans plusieurs X-Plane : mise à jour partout, réparation, écarts, suivi.</summary>
public class SuiviTests
{
    /// <summary>
    /// Builds a package whose single Linux binary holds the given text. The update calls take it as
    /// a factory, () =&gt; Paquet(), so each install reads its own new stream.
    /// </summary>
    private static MemoryStream Paquet(string binaire = "v2") => Essai.Paquet(("64/lin.xpl", binaire));

    /// <summary>Un X-Plane où le plugin est posé à cette version.</summary>
    private static string Equipe(string version, string binaire = "v1")
    {
        var xplane = Essai.XPlane();
        // The default binary "v1" differs from Paquet's default "v2", so an update visibly changes
        // the installed file.
        Installation.Installer(Paquet(binaire), xplane, version);
        return xplane;
    }

    /// <summary>Un drapeau de <c>mise_a_jour/</c> : version écartée ou préparée.</summary>
    private static void Drapeau(string xplane, string nom, string version) =>
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Installation.DossierPlugin(xplane), Installation.DossierMiseAJour)).FullName, nom), version);

    /// <summary>
    /// A lone brace leaves the manifest unparseable, which the update and repair paths must treat
    /// as a damaged install.
    /// </summary>
    private static void Abimer(string xplane) =>
        File.WriteAllText(Path.Combine(Installation.DossierPlugin(xplane), Installation.NomManifeste), "{");

    [Fact]
    public void MettreAJourPartout_pose_les_anciens_fermes_et_rend_compte_des_autres()
    {
        // The five folders are an old closed install, an old open one, a current one, one with a
        // broken manifest and a bare X-Plane with no plugin.
        string ancien = Equipe("1.0.0"), ouvert = Equipe("1.0.0"), aJour = Equipe("1.1.0"), abime = Equipe("1.0.0"), nu = Essai.XPlane();
        Abimer(abime);

        // Only the closed old install is rewritten. The open one is reported but left at 1.0.0,
        // the damaged one lands in Echecs, and the bare X-Plane appears in no list.
        var r = PlusieursXPlane.MettreAJourPartout([ancien, ouvert, aJour, abime, nu], "1.1.0", () => Paquet(), x => x == ouvert);

        Assert.Equal([ancien], r.MisAJour);
        Assert.Equal([ouvert], r.Ouverts);
        Assert.Equal([aJour], r.AJour);
        Assert.Equal([abime], r.Echecs.Keys);
        Assert.Equal("1.1.0", Installation.LireManifeste(ancien)!.Version);
        Assert.Equal("1.0.0", Installation.LireManifeste(ouvert)!.Version);
    }

    [Fact]
    public void Reparer_repose_le_plugin_remplace_a_la_main_ou_a_la_fiche_illisible()
    {
        // All four start at 1.1.0 with binary "v2", identical to the package; two are then
        // overwritten by hand.
        string remplace = Equipe("1.1.0", "v2"), abime = Equipe("1.1.0", "v2"), bon = Equipe("1.1.0", "v2"), ouvert = Equipe("1.1.0", "v2");
        File.WriteAllText(SuiviPlugin.BinairePose(remplace), "autre");
        File.WriteAllText(SuiviPlugin.BinairePose(ouvert), "autre");
        Abimer(abime);

        // The package fingerprint is the reference. The hand-replaced binary and the unreadable
        // manifest are both reinstalled, while the open folder is only listed in Ouverts even
        // though its binary differs.
        var r = SuiviPlugin.Reparer([remplace, abime, bon, ouvert], "1.1.0", () => Paquet(), x => x == ouvert, SuiviPlugin.EmpreinteDuPaquet(Paquet()));

        Assert.Equal([remplace, abime], r.MisAJour);
        Assert.Equal([bon], r.AJour);
        Assert.Equal([ouvert], r.Ouverts);
        Assert.Equal("v2", File.ReadAllText(SuiviPlugin.BinairePose(remplace)));
        Assert.Equal("1.1.0", Installation.LireManifeste(abime)!.Version);
    }

    [Fact]
    public void InstallerQuandMeme_leve_l_ecart_ou_le_contourne_s_il_vise_une_version_plus_recente()
    {
        // Revenu de la 1.1.0 : elle est écartée.
        var revenu = Equipe("1.0.0");
        Installation.Installer(Paquet(), revenu, "1.1.0");
        Installation.RevenirALaVersionPrecedente(revenu);
        // Écartée la 1.2.0 : l'écart tient pour la suite.
        var plusLoin = Equipe("1.0.0");
        Drapeau(plusLoin, SuiviPlugin.FichierIgnoree, "1.2.0");
        var quandMeme = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Both folders report Ecartee for 1.1.0: the reverted one because 1.1.0 itself is skipped,
        // the other because its skip targets the newer 1.2.0.
        Assert.All(SuiviPlugin.Etats([revenu, plusLoin], "1.1.0", null, _ => false, quandMeme), e => Assert.Equal(EtatSuivi.Ecartee, e.Etat));

        // Both are updated. The flag for 1.1.0 is removed, but the 1.2.0 flag is kept and recorded
        // in quandMeme, which Etats then uses to report AJour.
        var r = SuiviPlugin.InstallerQuandMeme([revenu, plusLoin], "1.1.0", () => Paquet(), _ => false, null, quandMeme);

        Assert.Equal([revenu, plusLoin], r.MisAJour);
        Assert.Empty(r.Echecs);
        Assert.Null(SuiviPlugin.VersionEcartee(revenu));
        Assert.Equal("1.2.0", SuiviPlugin.VersionEcartee(plusLoin));
        Assert.Equal("1.2.0", quandMeme[plusLoin]);
        Assert.All(SuiviPlugin.Etats([revenu, plusLoin], "1.1.0", null, _ => false, quandMeme), e => Assert.Equal(EtatSuivi.AJour, e.Etat));
    }

    [Fact]
    public void Suivre_pose_le_plugin_en_retard_ferme_et_laisse_attendre_l_ouvert()
    {
        string ferme = Equipe("1.0.0"), ouvert = Equipe("1.0.0");

        // The closed path appears a second time in upper case, yet results hold it once, so paths
        // are matched without regard to case.
        var r = SuiviPlugin.Suivre([ferme, ouvert, ferme.ToUpperInvariant()], "1.1.0", () => Paquet(), x => x == ouvert, null);

        Assert.Equal([ferme], r.MisAJour);
        Assert.Equal([EtatSuivi.AJour, EtatSuivi.EnRetardOuvert], r.Etats.Select(e => e.Etat));
        Assert.Equal([ouvert], r.EnAttente.Select(e => e.XPlane));
        Assert.Equal("1.0.0", Installation.LireManifeste(ouvert)!.Version);
    }

    [Fact]
    public void Etats_une_mise_a_jour_preparee_passe_avant_la_fiche_sauf_plus_ancienne()
    {
        string prete = Equipe("1.0.0"), enCours = Equipe("1.0.0"), perimee = Equipe("1.0.0"), recent = Equipe("1.2.0");
        Drapeau(prete, SuiviPlugin.FichierPrete, "1.1.0");
        Drapeau(perimee, SuiviPlugin.FichierPrete, "1.0.5");
        File.Copy(SuiviPlugin.BinairePose(enCours), SuiviPlugin.BinairePose(enCours) + SuiviPlugin.SuffixeAncien);

        // A prepared 1.1.0 gives MiseAJourAuLancement, a binary with its old copy in an open
        // X-Plane gives MiseAJourEnCours, and a prepared 1.0.5 is older, so the folder is
        // EnRetard. The bare X-Plane yields no state, giving four states for five folders.
        var etats = SuiviPlugin.Etats([prete, enCours, perimee, recent, Essai.XPlane()], "1.1.0", null, x => x == enCours);

        Assert.Equal([EtatSuivi.MiseAJourAuLancement, EtatSuivi.MiseAJourEnCours, EtatSuivi.EnRetard, EtatSuivi.PlusRecente], etats.Select(e => e.Etat));
        Assert.Equal("1.1.0", etats[0].VersionPreparee);
        // Une préparation à jour n'appelle pas de mise à jour partout.
        Assert.Equal([perimee], PlusieursXPlane.AMettreAJour([prete, perimee], "1.1.0"));
    }

    [Fact]
    public void Le_bandeau_du_plugin_ne_se_ferme_que_si_tout_ce_qu_il_dit_est_masquable()
    {
        // Builds a state on a dummy path; only the state matters to Boutons.
        SuiviXPlane E(EtatSuivi e) => new("/xp", "1.0.0", e);
        // Skipped, prepared and up-to-date states give one button set; a replaced file or
        // unreadable manifest gives the opposite; late or newer states give none.
        Assert.Equal(new BoutonsBandeau(false, true, true), SuiviPlugin.Boutons([E(EtatSuivi.Ecartee), E(EtatSuivi.MiseAJourAuLancement), E(EtatSuivi.AJour)]));
        Assert.Equal(new BoutonsBandeau(true, false, false), SuiviPlugin.Boutons([E(EtatSuivi.FichierDifferent), E(EtatSuivi.FicheIllisible)]));
        Assert.Equal(new BoutonsBandeau(false, false, false), SuiviPlugin.Boutons([E(EtatSuivi.EnRetard), E(EtatSuivi.PlusRecente)]));
    }

    [Fact]
    public void RelancesPose_attend_la_fermeture_tait_le_premier_refus_puis_recule()
    {
        // Sends the install log to a test file until the end of the test.
        using var _ = JournalPoses.PourUnEssai(Path.Combine(Essai.Dossier(), "poses.log"));
        var x = Essai.XPlane();
        var etats = new List<SuiviXPlane> { new(x, "1.0.0", EtatSuivi.EnRetard) };
        var refus = new Dictionary<string, EchecPose> { [x] = new(RaisonEchec.Droits, "accès refusé") };
        var relances = new RelancesPose();
        var t = new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc);

        // While X-Plane counts as open, nothing is tried.
        Assert.Empty(relances.AEssayer(etats, _ => true, t));
        Assert.Equal(RelancesPose.RythmeRapproche, relances.ChoisirRythme(etats));
        // Once closed, the folder is tried at once, at 2 s.
        Assert.Equal([x], relances.AEssayer(etats, _ => false, t.AddSeconds(2)));
        // Un refus de droits juste après la fermeture est tu, et réessayé 15 s plus tard.
        Assert.Empty(relances.Noter([], refus, t.AddSeconds(2)));
        Assert.Equal([x], relances.Discrets);
        // The silent refusal at 2 s is retried only at 17 s, not at 10 s.
        Assert.Empty(relances.AEssayer(etats, _ => false, t.AddSeconds(10)));
        Assert.Equal([x], relances.AEssayer(etats, _ => false, t.AddSeconds(17)));
        // Le second est dit, une fois, puis l'essai suivant attend une minute.
        Assert.Equal([x], relances.Noter([], refus, t.AddSeconds(17)).Keys);
        Assert.Equal([x], relances.NouveauxRefus);
        Assert.Equal([x], relances.Refuses);
        // After the reported refusal at 17 s, the next try comes a minute later: not at 70 s but
        // at 77 s.
        Assert.Empty(relances.AEssayer(etats, _ => false, t.AddSeconds(70)));
        Assert.Equal([x], relances.AEssayer(etats, _ => false, t.AddSeconds(77)));
        // A third refusal is not reported again.
        Assert.Empty(relances.Noter([], refus, t.AddSeconds(77)));
        Assert.Equal(RelancesPose.RythmeOrdinaire, relances.ChoisirRythme(etats));
        // Posé : tout est oublié.
        relances.Noter([x], new Dictionary<string, EchecPose>(), t.AddSeconds(400));
        Assert.Empty(relances.Refuses);
    }

    [Fact]
    public void PartagerLicence_copie_la_licence_valable_vers_les_autres_XPlane_equipes()
    {
        string avec = Equipe("1.0.0"), sans = Equipe("1.0.0"), nu = Essai.XPlane();
        // Only the first folder holds a licence; the validator accepts exactly that file and key
        // pair.
        new StockageLicence(Installation.DossierPlugin(avec)).Ecrire("CLE-A", "licence A");

        var partagees = PlusieursXPlane.PartagerLicence([sans, avec, nu], (f, c) => f == "licence A" && c == "CLE-A");

        // The bare X-Plane gets no copy and no plugin folder is created for it.
        Assert.Equal([sans], partagees);
        var copie = new StockageLicence(Installation.DossierPlugin(sans));
        Assert.Equal(("licence A", "CLE-A"), (copie.LireFichier(), copie.LireCle()));
        Assert.False(Directory.Exists(Installation.DossierPlugin(nu)));
        // Both equipped folders now hold licence A, so nothing is copied.
        Assert.Empty(PlusieursXPlane.PartagerLicence([sans, avec], (f, c) => f == "licence A"));
    }

    [Fact]
    public void PartagerLicence_ne_prend_pas_une_licence_refusee_dans_un_autre_XPlane()
    {
        string avec = Equipe("1.0.0"), refuse = Equipe("1.0.0"), sans = Equipe("1.0.0");
        new StockageLicence(Installation.DossierPlugin(avec)).Ecrire("CLE-A", "licence A");
        var stockage = new StockageLicence(Installation.DossierPlugin(refuse));
        stockage.Ecrire("CLE-A", "licence B");
        File.WriteAllText(stockage.CheminRefusee, "licence A");
        ContenuLicence? Contenu(string f, string c) => new(f, "empreinte", "pc", 1, 2);

        // The refused folder's record of licence A blocks sharing it to every folder, including
        // the one without a licence.
        Assert.Empty(PlusieursXPlane.PartagerLicence([avec, refuse, sans], (f, c) => f == "licence A", null, Contenu));
        // Le refus levé, la licence repart.
        Assert.Equal(1, PlusieursXPlane.OublierRefus([avec, refuse, sans], "licence A", Contenu));
        // With the refusal cleared, licence A goes to both others and replaces licence B.
        Assert.Equal([refuse, sans], PlusieursXPlane.PartagerLicence([avec, refuse, sans], (f, c) => f == "licence A", null, Contenu));
    }

    [Fact]
    public void Un_XPlane_est_tenu_ouvert_par_son_processus_un_chemin_illisible_ou_son_lanceur()
    {
        var xplane = Essai.XPlane(nom: "XP12");
        var dedans = Path.Combine(xplane, "X-Plane-x86_64");
        var lanceur = EntreesMenuLinux.Lanceur(xplane);
        var voisin = Path.Combine(Path.GetDirectoryName(xplane)!, "XP12 beta", "X-Plane-x86_64");

        // "XP12 beta" starts with the same name but is a sibling folder, so it must not count as
        // inside XP12.
        Assert.False(PlusieursXPlane.Tourne(xplane, [voisin]));
        Assert.Equal(CauseOuvert.Ferme, PlusieursXPlane.Cause(xplane, [voisin]));
        // A null process path is unreadable, and the X-Plane is then assumed to be running.
        Assert.True(PlusieursXPlane.Tourne(xplane, [null]));
        Assert.Equal(CauseOuvert.XPlaneIllisible, PlusieursXPlane.Cause(xplane, [lanceur, null]));
        // A readable path inside the folder outranks an unreadable one.
        Assert.Equal(CauseOuvert.XPlane, PlusieursXPlane.Cause(xplane, [null, dedans]));
        Assert.Equal(CauseOuvert.LanceurIllisible, PlusieursXPlane.Cause(xplane, [PlusieursXPlane.LanceurIllisible]));
        // Le lanceur seul a son propre message ; avec X-Plane, c'est celui de l'appelant.
        Assert.Equal(PlusieursXPlane.TexteLanceurOuvert(xplane), PlusieursXPlane.RefusOuvert(xplane, "ferme", [lanceur, voisin]));
        Assert.Equal("ferme", PlusieursXPlane.RefusOuvert(xplane, "ferme", [lanceur, dedans]));
        // With no process at all there is no refusal text.
        Assert.Null(PlusieursXPlane.RefusOuvert(xplane, "ferme", []));
    }

    [Fact]
    public void MemoireReleves_garde_un_chemin_lu_le_temps_d_une_confirmation_et_un_illisible_plus_longtemps()
    {
        var memoire = new MemoireReleves();
        var xplane = Path.Combine(Essai.XPlane(), "X-Plane-x86_64");
        var depart = new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc);
        ProcessusVu Vu(string? chemin, DateTime? le = null) => new(Plateforme.ProcessusXPlane, 42, le ?? depart, chemin);
        TimeSpan S(double s) => TimeSpan.FromSeconds(s);

        // Starts with a process (id 42) whose path is readable at 0 s.
        Assert.Equal([xplane], memoire.Ouverts([Vu(xplane)], S(0)));
        // Même processus, chemin illisible : la mémoire le donne ; un autre départ, non.
        Assert.Equal([xplane], memoire.Ouverts([Vu(null)], S(1)));
        // A different start time makes it another process, so its unreadable path shows as null
        // beside the remembered path.
        Assert.Equal([null, xplane], memoire.Ouverts([Vu(null, depart.AddHours(1))], S(2)));
        // The readable path, last confirmed at 1 s, is forgotten by 4 s.
        Assert.Equal([null], memoire.Ouverts([], S(4)));
        Assert.Equal([null], memoire.Ouverts([], S(17)));
        // The unreadable entry, last seen at 2 s, still counts at 17 s and is gone at 17.5 s.
        Assert.Empty(memoire.Ouverts([], S(17.5)));
    }
}
