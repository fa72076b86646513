namespace BelvoBex.Licence;

/// <summary>
/// Unlike VuePreset, carries Contenu but no download count or dates.
/// </summary>
public sealed record VuePresetComplet(
    string Id, string Pseudo, string Nom, string Description, int Reglages, string Contenu);

public sealed record PresetEnvoye(string Message, string Id, bool Nouveau);
