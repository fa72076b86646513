using System.ComponentModel;
using System.Diagnostics;

namespace BelvoBex.Licence;

/// <summary>
/// Ce qui touche à la présence de plusieurs X-Plane sur une même machine : processus en marche,
/// licences partagées entre installations, mises à jour.
/// </summary>
public static class PlusieursXPlane
{
	/// <summary>Le nom d'image que Windows donne au lanceur s'il retrouve son nom d'origine.</summary>
	public const string LanceurIllisible = "BelvoBexLauncher";

	/// <summary>Les X-Plane équipés de BelvoBex (un manifeste reconnu).</summary>
	public static List<string> Equipes(IEnumerable<string> xplanes) =>
		xplanes.Where(x => Installation.LireManifeste(x) is not null).ToList();

	/// <summary>Les chemins des X-Plane en marche.</summary>
	public static List<string> XPlanesOuverts() =>
		Releve().Select(CheminDe).ToList();

	/// <summary>
	/// Les processus X-Plane en marche sur cette machine : nom d'image, Pid, heure de lancement (ou
	/// rien si elle ne se lit pas) et chemin. La plateforme dit lesquels compter. `connu` donne un
	/// chemin quand on le sait encore, et `lireChemin` remplace la lecture du chemin.
	/// </summary>
	public static List<ProcessusVu> Releve(
		Func<string, int, DateTime?, string>? connu = null, Func<Process, string?>? lireChemin = null)
	{
		var releve = new List<ProcessusVu>();
		foreach (var nom in Plateforme.ProcessusSurveilles)
		{
			foreach (var p in Process.GetProcessesByName(nom))
			{
				// Each Process from GetProcessesByName holds a handle, which is disposed once its
				// entry is recorded.
				using (p)
				{
					DateTime? demarre;
					// The start time is stored in UTC, so it does not depend on the machine's time
					// zone.
					try { demarre = p.StartTime.ToUniversalTime(); }
					// Un processus qui vient de sortir, ou qu'on n'a pas le droit d'interroger : pas d'heure.
					catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException)
					{ demarre = null; }
					// A path from `connu` wins, and then the module is never read; `lireChemin` or
					// LireChemin runs only when `connu` is absent or returns null.
					releve.Add(new ProcessusVu(nom, p.Id, demarre,
						connu?.Invoke(nom, p.Id, demarre) ?? (lireChemin ?? LireChemin)(p)));
				}
			}
		}
		return releve;
	}

	/// <summary>
	/// Le chemin d'un X-Plane en marche, ou `null` s'il ne se lit pas (un processus qu'on n'a pas le
	/// droit d'interroger, ou qui vient de sortir).
	/// </summary>
	public static string? LireChemin(Process p)
	{
		// MainModule can itself be null, which also gives a null path.
		try { return p.MainModule?.FileName; }
		catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException)
		{ return null; }
	}

	/// <summary>
	/// Le chemin de cette entrée, le nom du lanceur quand seul son nom d'image le reconnaît, ou
	/// `null` sinon.
	/// </summary>
	public static string? CheminDe(ProcessusVu p)
	{
		// An unreadable path stays null unless the image name is the launcher's. In that case the
		// launcher name stands in as the path, and both Illisible and EstLanceur recognise it.
		return p.Chemin ?? (p.Nom == LanceurIllisible ? LanceurIllisible : null);
	}

	/// <summary>Le chemin ne se lit pas, ou n'est que le nom du lanceur.</summary>
	public static bool Illisible(string? chemin) => chemin is null || chemin == LanceurIllisible;

	/// <summary>La comparaison des chemins sur cette plateforme : sensible à la casse sur Linux seulement.</summary>
	private static StringComparison Casse => OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

	/// <summary>La racine d'un dossier X-Plane, avec son séparateur, celui de cette plateforme.</summary>
	private static string Racine(string xplane)
	{
		// Trailing separators are trimmed and exactly one is added back. So "C:\XP12\" and
		// "C:\XP12" give the same root, and "C:\XP12 beta\X-Plane.exe" does not start with
		// "C:\XP12\".
		string dossier = Path.GetFullPath(xplane).TrimEnd('\\', '/');
		return dossier + Path.DirectorySeparatorChar;
	}

	/// <summary>Ce chemin-là est dans ce dossier-là.</summary>
	private static bool Sous(string chemin, string racine) =>
		!Illisible(chemin) && Path.GetFullPath(chemin).StartsWith(racine, Casse);

	/// <summary>Ce chemin-là est le lanceur de BelvoBex, reconnu à son nom d'image.</summary>
	public static bool EstLanceur(string? chemin) =>
		chemin is not null && Path.GetFileNameWithoutExtension(chemin).Equals(LanceurIllisible, Casse);

	/// <summary>
	/// Un X-Plane tourne dans ce dossier, ou un processus au chemin illisible ou le lanceur pourrait
	/// y être : X-Plane est alors tenu pour ouvert. Sans `ouverts`, le relevé se fait maintenant
	/// (<see cref="XPlanesOuverts"/>).
	/// </summary>
	public static bool Tourne(string xplane, IEnumerable<string?>? ouverts = null)
	{
		string racine = Racine(xplane);
		// A null path or the launcher marker could belong to any folder, so either one makes every
		// folder count as running.
		return (ouverts ?? XPlanesOuverts()).Any(c => c is null || c == LanceurIllisible || Sous(c, racine));
	}

	/// <summary>
	/// Le lanceur de BelvoBex seul tient ce dossier : il y est, et aucun autre processus, au
	/// chemin illisible ou dans ce dossier, ne s'y trouve.
	/// </summary>
	public static bool LanceurSeul(string xplane, IEnumerable<string?> ouverts)
	{
		string racine = Racine(xplane);
		// An unreadable entry counts as being in this folder. Sous rejects it before GetFullPath
		// is reached.
		bool Ici(string? c) => Illisible(c) || Sous(c!, racine);
		var liste = ouverts.ToList();
		// A null entry is not a launcher, so one unreadable path rules out "launcher alone". The
		// launcher marker does count as a launcher that is here.
		return liste.Any(c => EstLanceur(c) && Ici(c)) && !liste.Any(c => !EstLanceur(c) && Ici(c));
	}

	/// <summary>
	/// Le lanceur de BelvoBex à lui seul a X-Plane en main, quel que soit le dossier.
	/// </summary>
	public static bool LanceurSeulPartout(IEnumerable<string> ouverts)
	{
		var liste = ouverts.ToList();
		// The count check is needed because All is true on an empty list.
		return liste.Count > 0 && liste.All(EstLanceur);
	}

	/// <summary>
	/// Le message à montrer quand X-Plane est ouvert pour ce dossier — celui du lanceur quand il est
	/// seul, `xplaneOuvert` sinon — ou <c>null</c> quand il ne l'est pas.
	/// </summary>
	public static string? RefusOuvert(string xplane, string xplaneOuvert, IEnumerable<string?>? ouverts = null)
	{
		// The list is built once, so Tourne and LanceurSeul judge the same snapshot.
		var liste = (ouverts ?? XPlanesOuverts()).ToList();
		if (!Tourne(xplane, liste)) return null;
		return LanceurSeul(xplane, liste) ? TexteLanceurOuvert(xplane) : xplaneOuvert;
	}

	/// <summary>
	/// Le texte du refus quand le lanceur de BelvoBex est ouvert sans qu'on puisse dire pour
	/// quel dossier.
	/// </summary>
	public static string TexteLanceurOuvertPartout() =>
		Textes.T(
			"Le lanceur de BelvoBex est ouvert : X-Plane démarre, ou une fenêtre « BelvoBex » attend que tu cliques sur OK. "
			+ "Clique sur OK s'il y en a une, ferme X-Plane s'il a démarré, puis recommence.");

	/// <summary>Le refus quand le lanceur seul est l'état constaté.</summary>
	public static string TexteLanceurOuvert(string xplanes) =>
		Textes.T(
			"Le lanceur de BelvoBex est ouvert pour {0} : X-Plane démarre, ou une fenêtre « BelvoBex » attend que tu cliques sur OK. "
			+ "Clique sur OK s'il y en a une, ferme X-Plane s'il a démarré, puis recommence.", xplanes);

	/// <summary>Le refus quand X-Plane démarre déjà par le lanceur.</summary>
	public static string TexteDejaEnRoute() =>
		Textes.T("X-Plane démarre déjà : le lanceur de BelvoBex est ouvert (une fenêtre « BelvoBex » attend peut-être que tu cliques sur OK).");

	/// <summary>
	/// Les chemins relevés, suivis des chemins illisibles du relevé précédent.
	/// </summary>
	public static List<string> AvecLeRelevePrecedent(IEnumerable<string?> ouverts, IEnumerable<string?>? avant)
	{
		// Earlier readable paths are dropped. Earlier unreadable ones are appended without
		// removing duplicates.
		return [.. ouverts, .. avant?.Where(Illisible) ?? Enumerable.Empty<string?>()];
	}

	/// <summary>
	/// Ce qui retient X-Plane d'après le relevé : un X-Plane ouvert dans ce dossier, un chemin qui ne
	/// se lit pas, le lanceur dans ce dossier, le lanceur sous son nom d'origine, ou rien.
	/// </summary>
	public static CauseOuvert Cause(string xplane, IEnumerable<string?> ouverts)
	{
		string racine = Racine(xplane);
		var l = ouverts.ToList();
		// The order matters. A readable X-Plane in this folder beats everything, and a null entry
		// beats the launcher in this folder. The launcher marker only shows when nothing else
		// matched. A readable process in another folder, on its own, gives Ferme.
		return l.Any(c => Sous(c!, racine) && !EstLanceur(c)) ? CauseOuvert.XPlane
			: l.Any(c => c is null) ? CauseOuvert.XPlaneIllisible
			: l.Any(c => Sous(c!, racine)) ? CauseOuvert.Lanceur
			: !l.Any(c => c == LanceurIllisible) ? CauseOuvert.Ferme
			: CauseOuvert.LanceurIllisible;
	}
	/// <summary>
	/// Copie la licence valable d'une installation équipée vers les autres installations équipées
	/// qui n'en ont pas de valable. Une licence refusée dans l'une des installations n'est ni prise
	/// ni tenue pour valable ; sans `contenuDe`, les refus ne sont pas consultés.
	/// </summary>
	/// <returns>Les installations où la copie vient d'être écrite : à faire relire.</returns>
	public static List<string> PartagerLicence(IEnumerable<string> xplanes, Func<string, string, bool> valide,
		Func<string, StockageLicence>? stockage = null, Func<string, string, ContenuLicence?>? contenuDe = null)
	{
		stockage ??= d => new StockageLicence(d);
		var liste = xplanes.ToList();
		var equipes = Equipes(liste).Select(x => (x, s: stockage(Installation.DossierPlugin(x)))).ToList();
		// Refusals are gathered from every listed installation, equipped or not.
		var refusees = contenuDe == null ? [] : Refusees(liste, contenuDe, stockage);
		bool Retenue(StockageLicence s)
		{
			string? fichier = s.LireFichier(), cle = s.LireCle();
			// A valid licence whose content does not read is kept. A valid licence whose id is
			// refused in any installation is not kept.
			return valide(fichier!, cle!) &&
				(contenuDe?.Invoke(fichier!, cle!)?.Licence is not { } n || !refusees.Contains(n));
		}
		// When nothing matches, FirstOrDefault yields the default tuple, whose `s` is null.
		StockageLicence? par = equipes
			.FirstOrDefault(e => Retenue(e.s))
			.s;
		if (par is null) return [];
		// The source's key and file are read once, before any installation is written.
		string c = par.LireCle()!, f = par.LireFichier()!;
		var partagees = new List<string>();
		// The source installation itself passes Retenue, so it is skipped.
		foreach (var (x, s) in equipes)
		{
			// Une installation qui a déjà une licence valable n'a rien à recevoir.
			if (Retenue(s))
				continue;
			s.Ecrire(c, f);
			partagees.Add(x);
		}
		return partagees;
	}

	/// <summary>
	/// Les stockages des installations données : un dossier donné deux fois compte une fois.
	/// </summary>
	private static List<StockageLicence> Stockages(IEnumerable<string> xplanes, Func<string, StockageLicence> stockage) =>
		xplanes
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.Select(x => stockage(Installation.DossierPlugin(x)))
			.ToList();

	/// <summary>
	/// Les clés connues de ces stockages, sans doublon.
	/// </summary>
	private static List<string> Cles(IEnumerable<StockageLicence> stockages) =>
		stockages.Select(s => s.LireCle()).OfType<string>().Distinct().ToList();

	/// <summary>La première lecture du fichier qui aboutit avec l'une des clés, ou rien — et rien sans fichier.</summary>
	private static ContenuLicence? Lire(string? fichier, IEnumerable<string> cles, Func<string, string, ContenuLicence?> contenuDe) =>
		fichier is null ? null : cles.Select(c => contenuDe(fichier, c)).FirstOrDefault(c => c is not null);

	/// <summary>
	/// Une réédition de la même licence, émise après le refus, rend ce refus caduc.
	/// </summary>
	public static bool RefusPerime(ContenuLicence refusee, ContenuLicence? apres) =>
		apres is not null && apres.Licence == refusee.Licence && apres.Emis > refusee.Emis;

	/// <summary>
	/// Les licences refusées dans l'une des installations, sauf celles qu'une réédition plus récente
	/// a rendues caduques.
	/// </summary>
	public static HashSet<string> Refusees(IEnumerable<string> xplanes, Func<string, string, ContenuLicence?> contenuDe,
		Func<string, StockageLicence>? stockage = null)
	{
		// Every known key is tried on each file, so a file that only another installation's key
		// reads still counts.
		var toutes = Stockages(xplanes, stockage ?? (d => new StockageLicence(d)));
		var cles = Cles(toutes);
		return toutes.Select(s =>
		{
			ContenuLicence? r = Lire(s.LireRefusee(), cles, contenuDe);
			// A refusal is dropped only when this same installation's current file is a later
			// issue of the same licence. Equal Emis values keep the refusal.
			return r is null || RefusPerime(r, Lire(s.LireFichier(), cles, contenuDe)) ? null : r.Licence;
		}).OfType<string>().ToHashSet(StringComparer.Ordinal);
	}

	/// <summary>
	/// Efface les refus de cette licence partout où ils sont, et rend le nombre de refus effacés.
	/// </summary>
	public static int OublierRefus(IEnumerable<string> xplanes, string licence,
		Func<string, string, ContenuLicence?> contenuDe, Func<string, StockageLicence>? stockage = null)
	{
		var toutes = Stockages(xplanes, stockage ?? (d => new StockageLicence(d)));
		var cles = Cles(toutes);
		int oubliees = 0;
		foreach (StockageLicence s in toutes)
		{
			// A refused file that no key reads gives null here and is left in place.
			if (Lire(s.LireRefusee(), cles, contenuDe)?.Licence != licence) continue;
			s.OublierRefus();
			oubliees++;
		}
		return oubliees;
	}

	public static bool AReactiver(VueLicence licence, bool cePc, IReadOnlySet<string> refusees)
	{
		// Le statut prime sur le refus : suspendue ou bannie, rien à réactiver.
		bool a = cePc && refusees.Contains(licence.Id);
		return a && licence.Statut is not ("SUSPENDED" or "BANNED");
	}

	/// <summary>
	/// Une licence qui n'est pas celle de ce PC, mais que le site dit active sur une machine du même
	/// nom que ce PC, est à réactiver — sauf suspendue ou bannie.
	/// </summary>
	public static bool AReactiverSansFichier(VueLicence licence, bool cePc, string nomPc)
	{
		// Le statut prime : suspendue ou bannie, rien à réactiver.
		VueMachine? a = !cePc && licence.MachineActive is { } m && !string.IsNullOrWhiteSpace(nomPc) &&
			string.Equals(m.Nom?.Trim(), nomPc.Trim(), StringComparison.OrdinalIgnoreCase)
				? m : null;
		return a is not null && licence.Statut is not ("SUSPENDED" or "BANNED");
	}

	public static ResultatVerification VerifierIci(string xplane, IEnumerable<string> xplanes,
		Func<string, string, ResultatVerification> verifier, Func<string, StockageLicence>? stockage = null)
	{
		stockage ??= d => new StockageLicence(d);
		var s = stockage(Installation.DossierPlugin(xplane));
		string c = s.LireCle()!;
		ResultatVerification r = verifier(s.LireFichier()!, c);
		ContenuLicence? licence = r.Contenu;
		// A refusal of this licence anywhere among these installations, this one included,
		// overrides whatever state the check returned.
		if (licence is not null && Refusees(xplanes.Append(xplane), (f, c) => verifier(f, c).Contenu, stockage)
				.Contains(licence.Licence))
			return new ResultatVerification(EtatLicence.Refusee, licence);
		// Pas de licence ici, mais un refus : la licence est refusée.
		if (r.Etat == EtatLicence.Absente && s.LireRefusee() is { } f)
			return new ResultatVerification(EtatLicence.Refusee,
				Lire(f, Cles(Stockages(xplanes.Append(xplane), stockage)), (f, c) => verifier(f, c).Contenu));
		return r;
	}

	public static List<ContenuLicence> LicencesIci(IEnumerable<string> xplanes,
		Func<string, string, ResultatVerification> verifier, Func<string, StockageLicence>? stockage = null)
	{
		var toutes = Stockages(xplanes, stockage ?? (d => new StockageLicence(d)));
		var cles = Cles(toutes);
		// Both the current and the refused file of each installation are read. Unreadable ones are
		// dropped, so the same licence can appear twice.
		return toutes.SelectMany(k => new string?[] { k.LireFichier(), k.LireRefusee() })
			.Select(f => Lire(f, cles, (f, c) => verifier(f, c).Contenu))
			.OfType<ContenuLicence>().ToList();
	}

	/// <summary>
	/// Efface la licence de chaque installation où elle est la même que celle visée (`laMeme`), et
	/// rend le nombre d'installations effacées : le fichier d'une autre licence reste.
	/// </summary>
	public static int EffacerLicence(IEnumerable<string> xplanes, Func<string, string, bool> laMeme,
		Func<string, StockageLicence>? stockage = null)
	{
		var stockageDe = stockage ?? (d => new StockageLicence(d));
		int effacees = 0;
		foreach (string xplane in xplanes)
		{
			var s = stockageDe(Installation.DossierPlugin(xplane));
			string? f = s.LireFichier();
			// An installation without a file is skipped before `laMeme` is called.
			if (f is null || !laMeme(f, s.LireCle()!)) continue;
			s.Effacer();
			effacees++;
		}
		return effacees;
	}

	/// <summary>
	/// Met à jour les X-Plane équipés plus anciens que `version` : un X-Plane qui tourne encore n'est
	/// pas touché, et un échec de pose sur un X-Plane est noté sans interrompre les autres. `paquet`
	/// livre le flux du paquet pour chaque pose.
	/// </summary>
	public static ResultatPartout MettreAJourPartout(IEnumerable<string> xplanes, string version,
		Func<Stream> paquet, Func<string, bool> tourne)
	{
		var resultat = new ResultatPartout([], [], []);
		foreach (var x in xplanes)
		{
			// Only exceptions that EchecPose.EstEchecDePose accepts are recorded for that
			// installation; any other stops the whole loop.
			try
			{
				var (etat, m) = Installation.LireFiche(x);
				// An installation without a fiche is neither reported nor updated.
				if (etat == EtatFiche.Absente) continue;
				if (m is null)
				{
					// Fiche illisible : à jour si la dernière préparation porte cette version, sinon à réparer.
					if (SuiviPlugin.PrepareeAJour(x, version) is not null) resultat.AJour.Add(x);
					else resultat.Echecs[x] = new EchecPose(RaisonEchec.Autre,
						Textes.T("installation abîmée, sa fiche d'installation est illisible : « Réparer » d'abord"));
					continue;
				}
				// The version check runs before `tourne`, so a running installation that is
				// already current lands in AJour, not in Ouverts.
				if (!AMettreAJour(x, m, version)) { resultat.AJour.Add(x); continue; }
				if (tourne(x)) { resultat.Ouverts.Add(x); continue; }
				// `paquet` is called again for each installation, and its stream is disposed after
				// the install.
				using var s = paquet();
				Installation.Installer(s, x, version);
				resultat.MisAJour.Add(x);
			}
			catch (Exception e) when (EchecPose.EstEchecDePose(e)) { resultat.Echecs[x] = EchecPose.De(e); }
		}
		return resultat;
	}

	/// <summary>
	/// Les X-Plane équipés (avec manifeste) plus anciens que `version` et sans préparation à jour.
	/// </summary>
	public static List<string> AMettreAJour(IEnumerable<string> xplanes, string version) =>
		xplanes.Where(x => Installation.LireManifeste(x) is { } m && AMettreAJour(x, m, version)).ToList();

	/// <summary>Plus ancien que `version` et sans préparation à jour.</summary>
	private static bool AMettreAJour(string xplane, Manifeste m, string version) =>
		PlusAncienne(m.Version, version) && SuiviPlugin.PrepareeAJour(xplane, version) is null;

	/// <summary>
	/// La version installée est plus ancienne que `version` ; une version illisible l'est toujours.
	/// </summary>
	public static bool PlusAncienne(string installee, string version)
	{
		try
		{
			// For an unreadable version, PlusAncienne gives true and RetourEnArriere gives false.
			// Such an installation is replaced, but it never counts as a downgrade.
			return ManifesteVersion.Comparer(installee, version) < 0;
		}
		catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
		{
			return true; // une version illisible est à remplacer
		}
	}

	/// <summary>
	/// La version installée est plus récente que `version` ; une version illisible ne l'est jamais.
	/// </summary>
	public static bool RetourEnArriere(string installee, string version)
	{
		try
		{
			return ManifesteVersion.Comparer(installee, version) > 0;
		}
		catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
		{
			return false; // une version illisible n'est pas plus récente
		}
	}
}
