/*
 * Builds the library page of the main window: release notes, the user's own aircraft with their
 * share state, and other pilots' shares for aircraft installed in the chosen X-Plane folder.
 * ChargerBibliotheque fills fields from the disk and the portal, then AfficherBibliotheque
 * rebuilds every list from those fields. Each button changes that state (the expanded aircraft,
 * the open report form, refreshed lists) and calls AfficherBibliotheque again instead of editing
 * controls in place. Portal refusals during sharing or preset work are rethrown with a message
 * from BibliothequeFeux or PresetsReglages, keeping status, code and AutreMachine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using BelvoBex.Licence;
namespace BelvoBex.App;

public partial class MainWindow : Window
{
	/// <summary>
	/// Rebuilds one card per note in the order of nouveautes. installee is null when no folder is
	/// chosen or no manifest is read, so the "installed" tag is then never added.
	/// </summary>
	private void AfficherNouveautes() {
		ListeNouveautes.Children.Clear();
		string installee = XPlane is string xp ? Installation.LireManifeste(xp)?.Version : null;
		EtatNouveautes.Text = nouveautes.Count == 0 ? Textes.T("Aucune version publiée pour l'instant.") : Textes.T("Les versions de BelvoBex, la plus récente d'abord.");
		foreach (NoteVersion n in nouveautes) {
			StackPanel carte = new StackPanel();
			carte.Children.Add(new TextBlock {
				Text = Textes.T("BelvoBex {0}", n.Version),
				FontWeight = System.Windows.FontWeights.SemiBold,
				FontSize = 15
			});
			// Tags are joined with " — ", so a trial build that is also installed reads "publiée
			// le …, version d'essai — installée dans ce X-Plane".
			List<string> details = new List<string> { Textes.T("publiée le {0}", Date(n.Publie.UtcDateTime)) };
			if (n.Essai)
				details.Add(Textes.T("version d'essai"));
			if (n.Version == installee)
				details.Add(Textes.T("installée dans ce X-Plane"));
			if (n.Version == Configuration.Version)
				details.Add(Textes.T("cette application"));
			carte.Children.Add(Doux(String.Join(" — ", details.ToArray()), 2));
			// An empty notes text for the current language shows the fallback sentence instead of
			// a blank block.
			string texte = n.Notes(Textes.Langue);
			carte.Children.Add(new TextBlock {
				Text = texte.Length > 0 ? texte : Textes.T("Pas de notes pour cette version."), TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 10, 0, 0)
			});
			ListeNouveautes.Children.Add(new Border {
				Style = (System.Windows.Style)FindResource("Carte"), Child = carte
			});
		}
	}
	// La bibliothèque n'existe que pour un compte — sauf l'aperçu, sans compte.
	private bool CompteOuvert => this.portail.Jeton != null || this.apercuBibliotheque;
	/// <summary>
	/// Resets the expanded aircraft, the open report form and the open share list first, so no
	/// selection from an earlier load points at data that is about to be replaced. Portal data is
	/// fetched only with both a folder and a token. In preview mode without a token, the earlier
	/// portal fields are kept as they were. Rendering runs only if every await succeeds.
	/// </summary>
	private async Task ChargerBibliotheque() {
		this.avionOuvert = (this.signalementOuvert = null);
		this.partagesOuverts = new List<VuePartageFeux>();
		string? xplane = this.XPlane;
		// Aircraft without a Relatif path are dropped. With no folder the list is empty.
		mesAvions = ((xplane != null) ? BibliothequeFeux.MesAvions(xplane).Where((AvionPlace a) => a.Relatif != null).ToList() : new List<AvionPlace>());
		if (this.XPlane is string dossier && this.portail.Jeton != null) {
			// These calls run one after another. If one throws, the later ones and the final
			// render are skipped.
			pseudo = (await this.portail.Profil()).Pseudo;
			mesPartages = await this.portail.MesPartages();
			avionsPartages = await this.portail.AvionsPartages();
			// The scan of installed aircraft runs on a pool thread so the window stays responsive.
			avionsInstalles = await Task.Run(() => BibliothequeFeux.AvionsInstalles(dossier));
			await ChargerPresets();
		}
		AfficherBibliotheque();
	}
	/// <summary>
	/// Muted, wrapping text with a top margin of haut, 4 by default.
	/// </summary>
	private TextBlock Doux(string texte, double haut = 4)
	{
		return new TextBlock
		{
			Text = texte,
			Style = (Style)FindResource("Doux"),
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0.0, haut, 0.0, 0.0)
		};
	}
	/// <summary>
	/// The format string goes through Textes.T, so a translation can reorder day and month. The
	/// invariant culture keeps the digits and separators fixed.
	/// </summary>
	private static string Date(DateTime utc)
	{
		return utc.ToLocalTime().ToString(Textes.T("dd/MM/yyyy"), CultureInfo.InvariantCulture);
	}
	/// <summary>
	/// Clears all five panels before anything else, so an early return without a folder leaves them
	/// empty. The preset share zone also requires presetsFermes to be false.
	/// </summary>
	private void AfficherBibliotheque()
	{
		this.ListeMesAvions.Children.Clear();
		this.ListeTrouver.Children.Clear();
		this.ListeMesPresets.Children.Clear();
		this.ListePresets.Children.Clear();
		this.ZoneTriPresets.Children.Clear();
		this.ZonePseudo.Visibility = (this.CompteOuvert && this.XPlane != null) ? Visibility.Visible : Visibility.Collapsed;
		this.ZonePartagePreset.Visibility = (this.CompteOuvert && this.XPlane != null && !this.presetsFermes) ? Visibility.Visible : Visibility.Collapsed;
		if (this.XPlane == null)
		{
			this.EtatBibliotheque.Text = Textes.T("Choisis le dossier de X-Plane (page Installation).");
			return;
		}
		string connecte = Textes.T("Connecte-toi d'abord (page Licence) : la bibliothèque passe par ton compte.");
		// Priority: not connected, then no pseudo yet, then the current pseudo.
		this.EtatBibliotheque.Text = (!this.CompteOuvert) ? connecte : ((pseudo == null) ? Textes.T("Choisis d'abord un pseudo : c'est le nom que les autres pilotes verront.") : Textes.T("Tu partages sous le pseudo « {0} ».", pseudo));
		this.ChampPseudo.Text = pseudo ?? "";
		// Presets are drawn with the same "connect first" text used by the lists below.
		this.AfficherPresets(connecte);
		// Les avions avec des placements de ce X-Plane, chacun avec son état de partage
		if (this.mesAvions.Count == 0)
			this.ListeMesAvions.Children.Add(Doux(Textes.T("Aucun avion avec des placements de feux ou des réglages propres dans ce X-Plane pour l'instant : place les feux d'un avion ou allume ses réglages propres avec le plugin, puis reviens ici."), haut: 10));
		foreach (AvionPlace avion in this.mesAvions)
			this.ListeMesAvions.Children.Add(this.LigneMonAvion(avion));
		// Ceux des autres pilotes qui correspondent à ce qu'il y a dans ce X-Plane
		if (!this.CompteOuvert)
		{
			this.ListeTrouver.Children.Add(Doux(connecte, haut: 10));
		}
		else
		{
			// Installed entries are paths, and only the part after the last '/' is kept. For
			// "A/B/C", LastIndexOf gives 3 and Substring(4) gives "C". A name with no '/' gives -1
			// + 1 = 0 and is kept whole. Matching ignores case.
			HashSet<string> installes = new HashSet<string>(this.avionsInstalles.Select(i => i.Substring(i.LastIndexOf('/') + 1)), StringComparer.OrdinalIgnoreCase);
			List<VueAvionFeux> trouves = this.avionsPartages.Where(v => installes.Contains(v.Avion)).ToList();
			if (trouves.Count == 0)
				this.ListeTrouver.Children.Add(Doux(Textes.T("Aucun partage pour les avions installés dans ce X-Plane pour l'instant."), haut: 10));
			foreach (VueAvionFeux a in trouves)
				this.ListeTrouver.Children.Add(this.LigneTrouvee(a));
		}
	}
	/// <summary>
	/// Finds the first own share whose aircraft name matches, ignoring case. The row stays
	/// read-only without an account or when moderation has withdrawn the share.
	/// </summary>
	private UIElement LigneMonAvion(AvionPlace a)
	{
		VuePartageFeux partage = this.mesPartages.FirstOrDefault((VuePartageFeux p) => string.Equals(p.Avion, a.Avion, StringComparison.OrdinalIgnoreCase));
		StackPanel ligne = new StackPanel();
		ligne.Margin = new Thickness(0.0, 14.0, 0.0, 0.0);
		ligne.Children.Add(new TextBlock
		{
			Text = a.Avion,
			FontWeight = FontWeights.SemiBold
		});
		string detail = (partage == null) ? Textes.T("pas partagé") : ((!(partage.Etat == "retire")) ? Textes.T("partagé le {0}, téléchargé {1} fois", Date(partage.MisAJourLe), partage.Telechargements) : Textes.T("retiré par la modération"));
		string manettes = a.ReglagesAllumes ? Textes.T("allumés") : Textes.T("coupés");
		// Three wordings: lights only when Reglages is 0 (even if Feux is also 0), settings only
		// when Feux is 0, both otherwise.
		ligne.Children.Add(Doux((a.Reglages == 0) ? Textes.T("{0} feu(x) placé(s) — {1}", a.Feux, detail) : ((a.Feux == 0) ? Textes.T("{0} réglage(s) propre(s) ({1}) — {2}", a.Reglages, manettes, detail) : Textes.T("{0} feu(x) placé(s), {1} réglage(s) propre(s) ({2}) — {3}", a.Feux, a.Reglages, manettes, detail)), haut: 2));
		if (!this.CompteOuvert || partage?.Etat == "retire")
			return ligne;
		// Stays null when the aircraft has no own settings. The share button then evaluates null
		// != false as true, and the same holds for an indeterminate box.
		CheckBox avecReglages = null;
		if (a.Reglages > 0)
		{
			avecReglages = new CheckBox
			{
				Content = Textes.T("Avec mes réglages pour cet avion"),
				IsChecked = true,
				Margin = new Thickness(0.0, 8.0, 0.0, 0.0),
				Foreground = (Brush)FindResource("Texte")
			};
			ligne.Children.Add(avecReglages);
			if (partage != null)
			{
				// Les réglages déjà partagés se retirent aussi : ce qu'on voit décoché est ce
				// qui restera partagé.
				TextBlock avis = Doux(Textes.T("Décochée, la mise à jour envoie les placements seuls : les réglages partagés avant sont retirés du partage."), haut: 2);
				// Hidden at first because the box starts checked. The two handlers keep it visible
				// exactly while the box is unchecked.
				avis.Visibility = Visibility.Collapsed;
				avecReglages.Checked += delegate
				{
					avis.Visibility = Visibility.Collapsed;
				};
				avecReglages.Unchecked += delegate
				{
					avis.Visibility = Visibility.Visible;
				};
				ligne.Children.Add(avis);
			}
		}
		else if (partage != null && partage.Reglages > 0)
		{
			// The earlier share carried settings that no longer exist locally, so an update will
			// send none.
			ligne.Children.Add(Doux(Textes.T("Cet avion n'a plus de réglages propres dans ce X-Plane : la mise à jour retire du partage les {0} réglage(s) envoyés avant.", partage.Reglages), haut: 6));
		}
		ligne.Children.Add(Doux(Textes.T("Un mot pour les autres pilotes (facultatif)"), haut: 8));
		TextBox description = new TextBox
		{
			Text = partage?.Description ?? "",
			MaxLength = 300
		};
		ligne.Children.Add(description);
		WrapPanel wrapPanel = new WrapPanel();
		// The description and checkbox are read when the button is clicked, not when the row is
		// built.
		wrapPanel.Children.Add(this.Bouton((partage == null) ? Textes.T("Partager") : Textes.T("Mettre à jour le partage"), null, async () => {
			await this.PartagerAvion(a, description.Text, avecReglages?.IsChecked != false);
		}));
		if (partage != null)
			wrapPanel.Children.Add(this.Bouton(Textes.T("Retirer le partage"), "Secondaire", async () => {
				await this.RetirerMonPartage(partage);
			}));
		ligne.Children.Add(wrapPanel);
		return ligne;
	}
	/// <summary>
	/// ouvert is fixed when the row is built and captured by the button. Because avionOuvert holds
	/// a single name, at most one aircraft shows its shares, taken from partagesOuverts.
	/// </summary>
	private UIElement LigneTrouvee(VueAvionFeux v)
	{
		bool ouvert = string.Equals(avionOuvert, v.Avion, StringComparison.OrdinalIgnoreCase);
		StackPanel ligne = new StackPanel();
		ligne.Margin = new Thickness(0.0, 14.0, 0.0, 0.0);
		DockPanel dockPanel = new DockPanel();
		Button button = this.Bouton(ouvert ? Textes.T("Replier") : Textes.T("Voir"), "Secondaire", async () => {
			if (ouvert)
			{
				this.avionOuvert = null;
				// Collapsing only clears the field and redraws, with no portal call.
				this.AfficherBibliotheque();
			}
			else
			{
				await this.VoirPartages(v.Avion);
			}
		});
		DockPanel.SetDock(button, Dock.Right);
		dockPanel.Children.Add(button);
		StackPanel titre = new StackPanel();
		titre.Children.Add(new TextBlock
		{
			Text = v.Avion,
			FontWeight = FontWeights.SemiBold
		});
		titre.Children.Add(Doux(Textes.T("{0} partage(s)", v.Partages), haut: 2));
		dockPanel.Children.Add(titre);
		ligne.Children.Add(dockPanel);
		if (ouvert)
			foreach (VuePartageFeux p in this.partagesOuverts)
				ligne.Children.Add(this.LignePartage(p));
		return ligne;
	}
	/// <summary>
	/// Shares marked Mien get no actions. signalementOuvert holds the Id of the one share whose
	/// report form is open, so opening another form closes the previous one.
	/// </summary>
	private UIElement LignePartage(VuePartageFeux p)
	{
		StackPanel ligne = new StackPanel();
		ligne.Children.Add(new TextBlock
		{
			Text = (p.Mien ? Textes.T("{0} (toi)", p.Pseudo) : p.Pseudo),
			FontWeight = FontWeights.SemiBold
		});
		if (p.Description.Length > 0)
		{
			ligne.Children.Add(new TextBlock
			{
				Text = p.Description,
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0.0, 2.0, 0.0, 0.0)
			});
		}
		// Same three-way wording as the own-aircraft row, with a moderation suffix when the share
		// is withdrawn.
		ligne.Children.Add(Doux(((p.Reglages == 0) ? Textes.T("{0} feu(x) — téléchargé {1} fois — mis à jour le {2}", p.Feux, p.Telechargements, Date(p.MisAJourLe)) : ((p.Feux == 0) ? Textes.T("{0} réglage(s) — téléchargé {1} fois — mis à jour le {2}", p.Reglages, p.Telechargements, Date(p.MisAJourLe)) : Textes.T("{0} feu(x), {1} réglage(s) — téléchargé {2} fois — mis à jour le {3}", p.Feux, p.Reglages, p.Telechargements, Date(p.MisAJourLe)))) + ((p.Etat == "retire") ? Textes.T(" — retiré par la modération") : ""), haut: 2));
		if (!p.Mien)
		{
			WrapPanel actions = new WrapPanel
			{
				Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
			};
			actions.Children.Add(this.Bouton(Textes.T("Installer"), null, () => this.InstallerPartage(p)));
			if (p.Signale)
				actions.Children.Add(Doux(Textes.T("Signalé : merci, la modération va regarder."), haut: 6));
			else if (this.signalementOuvert != p.Id)
				actions.Children.Add(this.Bouton(Textes.T("Signaler"), "Secondaire", () =>
				{
					this.signalementOuvert = p.Id;
					this.AfficherBibliotheque();
					return Task.CompletedTask;
				}));
			ligne.Children.Add(actions);
			if (!p.Signale && this.signalementOuvert == p.Id)
			{
				ligne.Children.Add(Doux(Textes.T("Ce qui ne va pas (des feux qui pointent ailleurs, une description déplacée…)"), haut: 10));
				TextBox motif = new TextBox
				{
					MaxLength = 500,
					AcceptsReturn = true,
					Height = 60.0,
					TextWrapping = TextWrapping.Wrap
				};
				ligne.Children.Add(motif);
				WrapPanel envoi = new WrapPanel();
				envoi.Children.Add(this.Bouton(Textes.T("Envoyer le signalement"), null, async () =>
				{
					// The reason is trimmed before sending. Reloading the aircraft afterwards
					// brings back Signale, which swaps the button for the thank-you line.
					string resultat = await this.portail.Signaler(p.Id, motif.Text.Trim());
					this.Afficher(resultat, false);
					this.signalementOuvert = null;
					await this.VoirPartages(p.Avion);
				}));
				envoi.Children.Add(this.Bouton(Textes.T("Annuler"), "Secondaire", () =>
				{
					this.signalementOuvert = null;
					this.AfficherBibliotheque();
					return Task.CompletedTask;
				}));
				ligne.Children.Add(envoi);
			}
		}
		// Un fil fin à gauche pour chaque partage.
		Border border = new Border
		{
			BorderBrush = (Brush)FindResource("BordPanneau"),
			BorderThickness = new Thickness(2.0, 0.0, 0.0, 0.0),
			Padding = new Thickness(12.0, 4.0, 0.0, 4.0)
		};
		border.Margin = new Thickness(0.0, 10.0, 0.0, 0.0);
		border.Child = ligne;
		return border;
	}
	/// <summary>
	/// Checks the token rather than CompteOuvert, so preview mode cannot save a pseudo.
	/// BibliothequeFeux.Pseudo returns null for an invalid name. The stored pseudo is the value
	/// returned by the portal.
	/// </summary>
	private async void EnregistrerPseudo(object sender, RoutedEventArgs e)
	{
		await this.Agir(async () =>
		{
			if (this.portail.Jeton == null)
				this.Afficher(Textes.T("Connecte-toi d'abord (page Licence) : la bibliothèque passe par ton compte."), true);
			else
			{
				string valable = BibliothequeFeux.Pseudo(this.ChampPseudo.Text);
				if (valable == null)
					this.Afficher(Textes.T("Ce pseudo n'est pas valable : 3 à 24 lettres ou chiffres (espaces, « _ », « . » et « - » permis au milieu)."), true);
				else
				{
					this.pseudo = await this.portail.ChoisirPseudo(valable);
					this.Afficher(Textes.T("Pseudo enregistré : {0}.", this.pseudo), false);
					this.AfficherBibliotheque();
				}
			}
		});
	}
	/// <summary>
	/// Only RefusPortail is caught; any other exception passes through unchanged. The new exception
	/// keeps Statut, Code and AutreMachine and replaces only the message.
	/// </summary>
	private static async Task SurPartage(Func<Task> action)
	{
		try
		{
			await action();
		}
		catch (RefusPortail refus)
		{
			throw new RefusPortail(refus.Statut, refus.Code, BibliothequeFeux.MessageRefus(refus.Code, refus.Message))
			{
				AutreMachine = refus.AutreMachine
			};
		}
	}
	/// <summary>
	/// Returns silently without a folder. Without a pseudo it shows an error and focuses the field.
	/// Ecartes counts unreadable settings left out of the upload, and the message mentions them
	/// only when the count is above zero.
	/// </summary>
	private Task PartagerAvion(AvionPlace a, string description, bool avecReglages)
	{
		return SurPartage(async () =>
		{
			if (this.XPlane is not string dossier)
				return;
			if (this.pseudo == null)
			{
				this.Afficher(Textes.T("Choisis d'abord un pseudo : c'est le nom que les autres pilotes verront."), true);
				this.ChampPseudo.Focus();
			}
			else
			{
				PartageAvion envoi = BibliothequeFeux.PreparerPartage(dossier, a.Chemin, avecReglages);
				string message = await this.portail.Partager(
				                                             a.Avion,
				                                             envoi.Contenu,
				                                             description.Trim(),
				                                             Configuration.Version,
				                                             envoi.Reglages);
				this.Afficher(envoi.Ecartes == 0 ? message : message + " " + Textes.T("{0} réglage(s) illisible(s) dans ton fichier de réglages laissé(s) de côté.", envoi.Ecartes), false);
				// Both lists are reloaded so the row shows its new date and the found list its
				// counts.
				this.mesPartages = await this.portail.MesPartages();
				this.avionsPartages = await this.portail.AvionsPartages();
				this.AfficherBibliotheque();
			}
		});
	}
	/// <summary>
	/// Proceeds only on an explicit Yes. If an aircraft is expanded, its share list is reloaded too
	/// so the withdrawn share leaves it.
	/// </summary>
	private async Task RetirerMonPartage(VuePartageFeux p)
	{
		if (MessageBox.Show(this, Textes.T("Retirer ton partage pour {0} ? Les autres pilotes ne le verront plus ; tes placements restent dans ce X-Plane.", p.Avion), "BelvoBex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
			return;
		string message = await this.portail.RetirerPartage(p.Id);
		this.Afficher(message, false);
		this.mesPartages = await this.portail.MesPartages();
		this.avionsPartages = await this.portail.AvionsPartages();
		if (this.avionOuvert != null)
			this.partagesOuverts = await this.portail.Partages(this.avionOuvert);
		this.AfficherBibliotheque();
	}
	/// <summary>
	/// The list is fetched before avionOuvert is set, so a failed call leaves the previous
	/// expansion in place.
	/// </summary>
	private async Task VoirPartages(string avion)
	{
		this.partagesOuverts = await this.portail.Partages(avion);
		this.avionOuvert = avion;
		this.AfficherBibliotheque();
	}
	/// <summary>
	/// Refuses while X-Plane is open for this folder. Choisir picks the local install matching the
	/// share's aircraft and folder, and no match throws with a readable message. After installing,
	/// mesAvions is rescanned because the install adds placements, and the share list is reloaded
	/// for fresh download counts.
	/// </summary>
	private async Task InstallerPartage(VuePartageFeux p)
	{
		if (this.XPlane is not string dossier)
			return;
		string refus = PlusieursXPlane.RefusOuvert(dossier, BibliothequeFeux.TexteFermerXPlane());
		if (refus != null)
		{
			this.Afficher(refus, true);
		}
		else
		{
			string local = BibliothequeFeux.Choisir(this.avionsInstalles, p.Avion, p.Dossier) ?? throw new InvalidOperationException(Textes.T("{0} n'est pas installé dans ce X-Plane.", p.Avion));
			if (MessageBox.Show(this, BibliothequeFeux.QuestionInstaller(p, local), "BelvoBex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
				return;
			VuePartageFeuxComplet complet = await this.portail.Telecharger(p.Id);
			// The install runs on a pool thread and is stamped with the current UTC time.
			ResultatInstallationPartage resultat = await Task.Run(() => BibliothequeFeux.InstallerPartage(dossier, local, complet.Contenu, complet.ContenuReglages, DateTime.UtcNow));
			this.Afficher(BibliothequeFeux.MessageInstalle(resultat, local), false);
			this.mesAvions = BibliothequeFeux.MesAvions(dossier).Where((AvionPlace a) => a.Relatif != null).ToList();
			this.partagesOuverts = await this.portail.Partages(p.Avion);
			this.AfficherBibliotheque();
		}
	}
	/// <summary>
	/// Resets the preset report form and the closed flag on each load. A 404 from the portal means
	/// presets are unavailable: both lists become empty and presetsFermes hides the preset share
	/// zone. Other refusals propagate.
	/// </summary>
	private async Task ChargerPresets()
	{
		this.signalementPresetOuvert = null;
		this.presetsFermes = false;
		if (this.portail.Jeton == null)
			return;
		try
		{
			this.mesPresets = await this.portail.MesPresets();
			this.presets = await this.portail.Presets(this.triPresets);
		}
		catch (RefusPortail refus) when (refus.Statut == HttpStatusCode.NotFound)
		{
			// Pas encore de presets sur le portail : la bibliothèque des feux reste là
			this.mesPresets = new List<VuePreset>();
			this.presets = new List<VuePreset>();
			this.presetsFermes = true;
		}
	}
	/// <summary>
	/// Same wrapping as SurPartage, but the message comes from the preset refusal texts.
	/// </summary>
	private static async Task SurPreset(Func<Task> action)
	{
		try
		{
			await action();
		}
		catch (RefusPortail refus)
		{
			throw new RefusPortail(refus.Statut, refus.Code, PresetsReglages.MessageRefus(refus.Code, refus.Message))
			{
				AutreMachine = refus.AutreMachine
			};
		}
	}
}
