using System;
using System.Collections.Generic;
using System.Linq;

namespace BelvoBex.Licence;

/// <summary>
/// Le souvenir liant un processus lu une fois à son chemin, sous quelques
/// garde-fous :
///  1. un processus se reconnaît au couple (nom, id), jamais à l'id seul ;
///  2. pas de relevé, pas d'apprentissage — ce qui ne figure plus dans un
///     relevé est oublié ;
///  3. un pid connu avec un depart différent est un autre processus, jamais la
///     mémoire d'un autre ;
///  4. le chemin fourni par le système prime sur la mémoire ;
///  5. un chemin vu reste dans le relevé unifié une Confirmation de plus — le
///     flottement du système ne fait pas disparaître un avion.
/// Le temps est donné par l'appelant : mémoire sans horloge, lisible à volonté.
/// </summary>
public sealed class MemoireReleves
{
    /// <summary>
    /// Keyed by (name, id) so a reused pid under another name never inherits a path. Depart stays
    /// null when the system never gave one.
    /// </summary>
    private readonly Dictionary<(string Nom, int Id), (string? Chemin, DateTime? Depart)> lus = [];
    /// <summary>
    /// Uses the path comparer, so two casings of one path share a single timestamp outside Linux.
    /// </summary>
    private readonly Dictionary<string, TimeSpan> vusLe = new(Chemins);
    private List<string?> precedent = [];
    /// <summary>
    /// Last instant an entry arrived without a known path: one for X-Plane (CheminDe null), one for
    /// the launcher.
    /// </summary>
    private TimeSpan? xplaneIllisibleLe, lanceurIllisibleLe;

    /// <summary>
    /// Combien de temps un chemin vu reste dans le relevé unifié après sa
    /// dernière lecture, pour qu'un raté d'un seul relevé ne le fasse pas
    /// disparaître.
    /// </summary>
    public static readonly TimeSpan Confirmation = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Combien de temps un avion illisible est supposé encore ouvert quand il
    /// ne figure plus dans aucun relevé : un bref instant où il manque ne doit
    /// pas corrompre la détection d'une session qui dure.
    /// </summary>
    public static readonly TimeSpan DureeIllisible = TimeSpan.FromSeconds(15);

    /// <summary>
    /// La liste du dernier relevé, avant son union avec les relevés précédents.
    /// </summary>
    public IReadOnlyList<string?> Courant { get; private set; } = [];

    /// <summary>Sans la casse, sauf sous Linux.</summary>
    private static StringComparer Chemins => OperatingSystem.IsLinux()
        ? StringComparer.Ordinal
        : StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// L'instant du système, monotone : sans sauts quand l'horloge change.
    /// </summary>
    public static TimeSpan Instant() => TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>
    /// Le chemin retenu d'un processus, s'il est bien le même (départ égal ou
    /// inconnu) : ce que PlusieursXPlane.Releve reçoit pour compléter un relevé.
    /// </summary>
    public string? Connu(string nom, int id, DateTime? depart) =>
        lus.TryGetValue((nom, id), out var memoire) &&
        (depart is not { } departLu || memoire.Depart is not { } departRetenu || departLu == departRetenu)
            ? memoire.Chemin
            : null;

    /// <summary>
    /// Lit le système, retient ce qui se lit, et livre le relevé unifié : un
    /// chemin déjà connu ne disparaît pas du bandeau quand le système ne le
    /// donne plus.
    /// </summary>
    public List<string?> Relever()
    {
        var instant = Instant();
        return Ouverts(PlusieursXPlane.Releve(Connu), instant);
    }

    /// <summary>
    /// Le relevé brut, tel que le système l'a donné, mémoire apprise au
    /// passage.
    /// </summary>
    public List<string?> ReleveBrut()
    {
        var releve = PlusieursXPlane.Releve(Connu);
        Apprendre(releve);
        return releve.Select(PlusieursXPlane.CheminDe).ToList();
    }

    /// <summary>Apprend d'un relevé, et oublie ce qui n'y figure plus.</summary>
    public void Apprendre(IEnumerable<ProcessusVu> releve)
    {
        var presents = new HashSet<(string, int)>();
        foreach (var processus in releve)
        {
            presents.Add((processus.Nom, processus.Id));
            Retenir(processus);
        }
        // Runs after every Retenir. An empty relevé therefore forgets all memory.
        Oublier(presents);
    }

    private string? Retenir(ProcessusVu p)
    {
        var cle = (p.Nom, p.Id);
        // The path given by the system wins; memory only fills a missing one.
        var chemin = p.Chemin ?? Connu(p.Nom, p.Id, p.Depart);
        if (chemin is null)
            return null;                                // rien à retenir
        // A reading without a start keeps the start already known, so a later reading with a
        // different start is still recognised as another process.
        lus[cle] = (chemin, p.Depart ?? (lus.TryGetValue(cle, out var m) ? m.Depart : null));
        return chemin;
    }

    public List<string?> Ouverts(IEnumerable<ProcessusVu> releve, TimeSpan instant)
    {
        var ouverts = new List<string?>();
        var presents = new HashSet<(string, int)>();
        foreach (var processus in releve)
        {
            presents.Add((processus.Nom, processus.Id));
            if (Retenir(processus) is { } chemin)
            {
                vusLe[chemin] = instant;
                ouverts.Add(chemin);
            }
            else
            {
                var cheminDe = PlusieursXPlane.CheminDe(processus);
                if (cheminDe is null) xplaneIllisibleLe = instant;
                else lanceurIllisibleLe = instant;
                ouverts.Add(cheminDe);
            }
        }
        Oublier(presents);
        Courant = ouverts;

        // Un chemin vu depuis moins d'une Confirmation reste dans le relevé,
        // même absent de celui-ci : le flottement du système ne fait pas
        // disparaître un avion.
        var precedentUnifie = PlusieursXPlane.AvecLeRelevePrecedent(ouverts, precedent);
        // Replaced only after AvecLeRelevePrecedent has used the previous list.
        precedent = ouverts;
        // Copied first because entries are removed while iterating. Example: seen at 10 s, still
        // added at 12.9 s, dropped at 13 s (>= Confirmation).
        foreach (var (chemin, vuLe) in vusLe.ToList())
        {
            if (instant - vuLe >= Confirmation) vusLe.Remove(chemin);
            else if (!precedentUnifie.Contains(chemin, Chemins)) precedentUnifie.Add(chemin);
        }
        // At most one null and one launcher entry are added. The bound is inclusive: unreadable at
        // 100 s, still added at 115 s, not after.
        if (xplaneIllisibleLe is { } xi && instant - xi <= DureeIllisible
            && !precedentUnifie.Contains(null)) precedentUnifie.Add(null);
        if (lanceurIllisibleLe is { } li && instant - li <= DureeIllisible
            && !precedentUnifie.Contains("BelvoBexLauncher")) precedentUnifie.Add("BelvoBexLauncher");
        return precedentUnifie;
    }

    /// <summary>Oublie ce qui a disparu du relevé : une fiche meurt avec son processus.</summary>
    private void Oublier(HashSet<(string, int)> presents)
    {
        foreach (var cle in lus.Keys.Where(k => !presents.Contains(k)).ToList())
            lus.Remove(cle);
    }
}
