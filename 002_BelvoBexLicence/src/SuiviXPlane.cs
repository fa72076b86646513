namespace BelvoBex.Licence;

/// <summary>
/// L'état du suivi pour un X-Plane : son dossier, sa version et son état.
/// </summary>
/// <param name="VersionPreparee">La version du plugin préparée pour cet X-Plane, ou null.</param>
public sealed record SuiviXPlane(
    string XPlane,
    string Version,
    EtatSuivi Etat,
    string? VersionPreparee = null);

/// <summary>
/// Le résultat d'un tour de suivi : ce qui a été mis à jour, l'état de chaque X-Plane connu, et
/// ce qui a empêché une pose.
/// </summary>
public sealed record ResultatSuivi(
    List<string> MisAJour,
    List<SuiviXPlane> Etats,
    Dictionary<string, EchecPose> Echecs)
{
    /// <summary>
    /// Les X-Plane dont la pose est attendue.
    /// </summary>
    public IEnumerable<SuiviXPlane> EnAttente =>
        Etats.Where(e => SuiviPlugin.PoseAttendue(e.Etat));
}

/// <summary>
/// Les boutons que montre le bandeau.
/// </summary>
public sealed record BoutonsBandeau(bool Reparer, bool InstallerQuandMeme, bool Fermer);
