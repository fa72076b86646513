namespace BelvoBex.Licence;

/// Un fichier du jeu sauvegardé, par son nom, sa taille et l'empreinte de son contenu.
public sealed record FichierSauvegarde(string Nom, long Taille, string Sha256);

/// La fiche d'une sauvegarde : format, date, versions, machine et fichiers.
public sealed record FicheSauvegarde(
    int Format, DateTime Date, string XPlane, string VersionPlugin, string Machine,
    List<FichierSauvegarde> Fichiers);

/// Le contenu d'une sauvegarde : sa fiche, et le nombre d'avions et de placements.
public sealed record ContenuSauvegarde(FicheSauvegarde Fiche, int Avions, int Placements);
