namespace BelvoBex.Licence;

/// <summary>
/// Un préréglage vérifié : ses réglages, clé et valeur.
/// </summary>
public sealed record PresetVerifie(IReadOnlyList<KeyValuePair<string, string>> Reglages);

/// <summary>
/// Le résultat de l'installation d'un préréglage : les réglages posés, ceux ignorés, et la copie
/// faite avant.
/// </summary>
public sealed record ResultatInstallationPreset(int Poses, int Ignores, string CopieAvant);
