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
