namespace BelvoBex.Licence;

/// Raison d'un refus de pose.
public enum RaisonEchec
{
    /// Ni droits, ni disque plein, ni fichier pris.
    Autre,
    /// Le dossier ou le fichier refuse l'écriture.
    Droits,
    /// Plus de place pendant la pose.
    DisquePlein,
    /// Le fichier est maintenu ouvert par un autre programme.
    FichierPris
}

/// Un refus de pose, tel qu'on le note : sa raison et son détail. Le détail vient de
/// <see cref="Erreurs.Court"/> ; la raison de <see cref="Classer"/>.
public sealed record EchecPose(RaisonEchec Raison, string Detail)
{
    /// La pose avait-elle déjà changé des fichiers avant d'échouer ? Un tel refus n'est
    /// jamais tu après une fermeture.
    public bool AMoitie { get; init; }

    /// Un refus de pose, par opposition à un bug : IOException, UnauthorizedAccessException,
    /// InvalidDataException, InvalidOperationException ou JsonException.
    public static bool EstEchecDePose(Exception e) =>
        e is System.IO.IOException or UnauthorizedAccessException or System.IO.InvalidDataException or InvalidOperationException
            or System.Text.Json.JsonException;

    /// Les codes du disque plein et du fichier pris : HResult de Windows, puis codes
    /// d'erreur des autres plateformes.
    private static readonly int[] DisquePlein =
        [unchecked((int)0x8007_0070), unchecked((int)0x8007_0027), 0x1C, 0x7A, 0x45];
    private static readonly int[] FichierPris =
        [unchecked((int)0x8007_0020), unchecked((int)0x8007_0021), unchecked((int)0x8007_04C8), 0x0B, 0x23];

    /// <summary>
    /// UnauthorizedAccessException is not an IOException, so rights are matched first. Any
    /// IOException whose HResult is in neither list falls to Autre.
    /// </summary>
    public static RaisonEchec Classer(Exception e) => e switch
    {
        UnauthorizedAccessException => RaisonEchec.Droits,
        System.IO.IOException io when DisquePlein.Contains(io.HResult) => RaisonEchec.DisquePlein,
        System.IO.IOException io when FichierPris.Contains(io.HResult) => RaisonEchec.FichierPris,
        _ => RaisonEchec.Autre
    };

    public static EchecPose De(Exception e) => new EchecPose(Classer(e), Erreurs.Court(e))
        { AMoitie = Installation.FichiersChanges(e) > 0 };
}

/// La cadence des tentatives de pose : recul des fichiers refusés, refus tus juste après
/// une fermeture, et rythme des tours.
public sealed class RelancesPose
{
    /// Dernier état connu de chaque fichier en attente : ouvert ou non.
    private readonly Dictionary<string, bool> ouvert = new(StringComparer.OrdinalIgnoreCase);

    /// Essais et heure du prochain essai de chaque fichier en refus.
    private readonly Dictionary<string, (int essais, DateTime prochain)> relances = new(StringComparer.OrdinalIgnoreCase);

    /// Fichiers déjà annoncés, avec le motif : une fois au premier refus, et de nouveau
    /// seulement quand le motif change.
    private readonly HashSet<(string nom, RaisonEchec raison)> dits =
        new(new ComparateurDit());

    /// Durée après une fermeture pendant laquelle un refus de droits ou de fichier pris est tu.
    public static readonly TimeSpan FenetreFermeture = TimeSpan.FromSeconds(60);

    /// Fichiers en refus, hors refus tus.
    public IReadOnlyCollection<string> Refuses => relances
        .Where(x => !discrets.Contains(x.Key)).Select(x => x.Key).ToList();

    /// Les refus tus juste après une fermeture.
    private readonly HashSet<string> discrets = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyCollection<string> Discrets => discrets;

    /// Attente avant chaque nouvel essai : 15 s, 1 min, puis 5 min.
    public static readonly TimeSpan[] Delais = [TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5)];

    /// Fichiers passés en refus à la dernière passe de <see cref="Noter(IEnumerable{string}, IReadOnlyDictionary{string, EchecPose}, DateTime)"/>.
    public IReadOnlyCollection<string> NouveauxRefus { get; private set; } = Array.Empty<string>();

    /// Oublie les fichiers mis à jour, puis note les échecs : tait ceux qui suivent de près
    /// une fermeture, recule les autres. Renvoie les refus à annoncer.
    public Dictionary<string, EchecPose> Noter(
        IEnumerable<string> misAJour, IReadOnlyDictionary<string, EchecPose> echecs, DateTime maintenant)
    {
        // Updated files lose their retry, close time, quiet flag and announcements before failures
        // are noted. A failure in the same pass then starts afresh.
        foreach (var nom in misAJour) Oublier(nom);

        var dit = new Dictionary<string, EchecPose>(StringComparer.OrdinalIgnoreCase);
        var refus = new List<string>();
        foreach (var (nom, echec) in echecs)
        {
            if (ATaire(nom, echec, maintenant))
            {
                discrets.Add(nom);
                // A quiet refusal still starts a retry at one attempt. Because of that entry, a
                // second refusal after the same close is never quiet, since ATaire requires no
                // pending retry.
                relances[nom] = (1, maintenant + Delais[0]);
                JournalPoses.RefusTu(nom, echec, Delais[0]);
                continue;
            }

            var etaitDiscret = discrets.Remove(nom);
            // A refusal counts as new on a first refusal, or when the file was quiet until now.
            // The first refusal shown after a quiet one is therefore listed here.
            if (!relances.ContainsKey(nom) || etaitDiscret) refus.Add(nom);

            var essais = relances.TryGetValue(nom, out var e) ? e.essais + 1 : 1;
            // The delay grows with the attempt count and stays at the last step. Attempt 1 waits
            // 15 s, attempt 2 waits 1 min, and attempt 3 or later waits 5 min (index capped at
            // Delais.Length - 1).
            relances[nom] = (essais, maintenant + Delais[Math.Min(essais, Delais.Length) - 1]);
            // Announced once per (file, reason) pair. The same reason again stays silent, and a
            // different reason is announced.
            if (dits.Add((nom, echec.Raison))) dit[nom] = echec;
        }

        // Replaced on every pass, never accumulated.
        NouveauxRefus = refus;
        return dit;
    }

    public Dictionary<string, EchecPose> Noter(ResultatSuivi r, DateTime maintenant) =>
        Noter(r.MisAJour, r.Echecs, maintenant);

    /// Les fichiers à essayer à cette passe. Oublie ceux qui ne sont plus en attente, note
    /// au journal les ouvertures et fermetures, et ne rend que les fichiers fermés dont
    /// l'heure d'essai est venue.
    public List<string> AEssayer(IEnumerable<SuiviXPlane> etats, Func<string, bool> tourne, DateTime maintenant,
        Func<string, CauseOuvert> cause = null)
    {
        var aEssayer = new List<string>();
        var attente = SuiviPlugin.PosesEnAttente(etats).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The list is copied because Oublier removes entries from relances, fermeLe and ouvert
        // while the loop runs.
        foreach (var nom in relances.Keys.Concat(fermeLe.Keys).Concat(ouvert.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
                     .Where(k => !attente.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList())
            Oublier(nom);

        foreach (var nom in attente)
        {
            var enCours = tourne(nom);
            // A file never seen before counts as closed. An open file is logged as opening the
            // first time it is met.
            var etaitOuvert = ouvert.TryGetValue(nom, out var o) && o;
            var vientDeFermer = !enCours && etaitOuvert;
            ouvert[nom] = enCours;

            if (enCours && !etaitOuvert)
                JournalPoses.Attente(nom, true, cause?.Invoke(nom));
            if (vientDeFermer)
                JournalPoses.Attente(nom, false, null);

            // Open files are never attempted, whatever their retry time.
            if (enCours) continue;
            if (vientDeFermer)
            {
                // Closing wipes the backoff and the quiet flag and records the close time. The
                // file is then tried on this pass, because it has no retry entry, and a rights or
                // locked-file refusal within FenetreFermeture can be quiet.
                relances.Remove(nom);
                discrets.Remove(nom);
                fermeLe[nom] = maintenant;
            }
            // Marge lets a pass that comes up to 500 ms early still make the attempt, so a retry
            // is not pushed back a full round.
            if (!relances.TryGetValue(nom, out var r) || maintenant >= r.prochain - Marge)
                aEssayer.Add(nom);
        }
        return aEssayer;
    }

    /// Avance tolérée sur l'heure du prochain essai.
    public static readonly TimeSpan Marge = TimeSpan.FromMilliseconds(500);

    /// Un refus de droits ou de fichier pris est tu quand le fichier, sans relance en cours,
    /// a été fermé depuis moins de <see cref="FenetreFermeture"/> et que la pose n'a rien changé.
    private bool ATaire(string nom, EchecPose e, DateTime maintenant) =>
        !relances.ContainsKey(nom)
        && fermeLe.TryGetValue(nom, out var quand) && maintenant - quand <= FenetreFermeture
        && e.Raison is RaisonEchec.Droits or RaisonEchec.FichierPris
        && !e.AMoitie;

    /// Instant de la fermeture de chaque fichier.
    private readonly Dictionary<string, DateTime> fermeLe = new(StringComparer.OrdinalIgnoreCase);
    public static readonly TimeSpan RythmeOrdinaire = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan RythmeRapproche = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan SeuilTourLent = TimeSpan.FromMilliseconds(200);

    /// Oublie le rythme et le tour lent déjà notés.
    public void MinuterieArretee()
    { rythmeNote = null; tourLentNote = TimeSpan.Zero; }

    /// Oublie tout ce qui concerne ce fichier.
    private void Oublier(string x)
    { relances.Remove(x); fermeLe.Remove(x); discrets.Remove(x); ouvert.Remove(x);
        // Every reason announced for this file is removed, whatever its case.
        dits.RemoveWhere(d => string.Equals(d.nom, x, StringComparison.OrdinalIgnoreCase)); }

    public RelancesPose() { }

    /// Le rythme voulu pour ces avions, noté au journal quand il change, avec les fichiers
    /// qui l'expliquent.
    public TimeSpan ChoisirRythme(IEnumerable<SuiviXPlane> suivi)
    {
        var liste = suivi.ToList();

        var courant = Rythme(liste);
        // With no pace noted yet, ordinary is assumed, so starting at the ordinary pace logs
        // nothing.
        if (courant != (rythmeNote ?? RythmeOrdinaire))
        {
            var raison = courant == RythmeRapproche
                ? liste.Where(e => e.Etat == EtatSuivi.EnRetardOuvert
                        || (SuiviPlugin.PoseAttendue(e.Etat) && ouvert.TryGetValue(e.XPlane, out var ou) && ou))
                    .Select(e => e.XPlane)
                : SuiviPlugin.PosesEnAttente(liste);
            JournalPoses.Rythme(courant, raison.Distinct(StringComparer.OrdinalIgnoreCase), false);
        }
        rythmeNote = courant;
        return courant;
    }

    private TimeSpan? rythmeNote;
    private TimeSpan tourLentNote = TimeSpan.Zero;

    /// Rythme rapproché tant qu'un avion est en retard ouvert ou qu'une pose en attente est
    /// ouverte ; sinon rythme ordinaire.
    public TimeSpan Rythme(IEnumerable<SuiviXPlane> suivi)
    {
        var liste = suivi.ToList();
        bool estOuvert(string x) => ouvert.TryGetValue(x, out var o) && o;
        if (!liste.Any(e => e.Etat == EtatSuivi.EnRetardOuvert)
            && !SuiviPlugin.PosesEnAttente(liste).Any(estOuvert))
            return RythmeOrdinaire;
        return RythmeRapproche;
    }

    /// Revient au rythme ordinaire après une erreur, en le notant au journal s'il change.
    public TimeSpan RythmeApresErreur(IEnumerable<SuiviXPlane> suivi)
    {
        // Logged only when a pace other than ordinary had been noted.
        if (rythmeNote is { } n && n != RythmeOrdinaire)
            JournalPoses.Rythme(RythmeOrdinaire, SuiviPlugin.PosesEnAttente(suivi).Distinct(StringComparer.OrdinalIgnoreCase), true);
        rythmeNote = RythmeOrdinaire;
        return RythmeOrdinaire;
    }

    /// Note un tour lent : au-delà du seuil et au moins deux fois plus long que le dernier
    /// tour lent noté.
    public bool NoterTour(TimeSpan duree, IEnumerable<SuiviXPlane> suivi)
    {
        // tourLentNote starts at zero, so the first round of 200 ms or more is logged. After a
        // logged 300 ms round, the next one is logged only from 600 ms. MinuterieArretee resets
        // this.
        if (duree < SeuilTourLent || duree < tourLentNote * 2) return false;
        tourLentNote = duree;
        JournalPoses.TourLent(duree, rythmeNote ?? RythmeOrdinaire,
            SuiviPlugin.PosesEnAttente(suivi).Distinct(StringComparer.OrdinalIgnoreCase)); return true;
    }

    /// Compare nom (sans casse) et raison.
    private sealed class ComparateurDit : IEqualityComparer<(string nom, RaisonEchec raison)>
    {
        public bool Equals((string nom, RaisonEchec raison) a, (string nom, RaisonEchec raison) b) =>
            a.raison == b.raison && string.Equals(a.nom, b.nom, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The hash uses the same case-insensitive comparison as Equals. Names differing only in
        /// case must land in the same bucket.
        /// </summary>
        public int GetHashCode((string nom, RaisonEchec raison) d) =>
            HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(d.nom), d.raison);
    }
}
