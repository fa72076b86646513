namespace BelvoBex.Licence;

/// <summary>Contenu d'un avion partagé : contenu et réglages bruts.</summary>
public sealed record PartageAvion(
    string Contenu,
    string Reglages,
    int Feux,
    int NbReglages,
    int Ecartes);

/// <summary>
/// Résumé de l'installation depuis un partage : feux et réglages installés.
/// </summary>
public sealed record ResultatInstallationPartage(
    ResultatInstallationFeux Feux,
    ResultatInstallationReglagesAvion Reglages,
    int ReglagesIgnores,
    string CopieAvant);

/// <summary>
/// Un avion de la bibliothèque : ses placements de feux et ses réglages propres.
/// </summary>
public sealed record AvionPlace(string Avion, string Chemin, string? Relatif, int Feux, int Reglages, bool ReglagesAllumes);

/// <summary>
/// Des placements vérifiés, prêts à écrire : le contenu, le nombre de feux et le dossier du chemin commun.
/// </summary>
public sealed record PlacementsVerifies(string Contenu, int Feux, string Dossier);

/// <summary>
/// Le résultat de la pose de placements : le chemin écrit, les feux posés, les lignes retirées et la copie
/// faite avant.
/// </summary>
public sealed record ResultatInstallationFeux(string Chemin, int Feux, int Retirees, string? CopieAvant);
