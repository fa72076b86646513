namespace BelvoBex.Licence;

/// <summary>
/// Le manifeste d'une installation : sa version, sa date et la liste de ses fichiers.
/// </summary>
public sealed record Manifeste(string Version, DateTime InstalleLe, List<string> Fichiers);
