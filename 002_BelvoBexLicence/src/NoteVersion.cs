using System;

namespace BelvoBex.Licence;

/// <summary>
/// Une version officielle avec ses notes, en français et en anglais.
/// </summary>
public sealed record NoteVersion(
    string Version,
    string Canal,
    DateTimeOffset Publie,
    string NouveautesFr,
    string NouveautesEn)
{
    /// <summary>Dans la langue affichée, une version sans ses notes anglaises retombe en français.</summary>
    public string Notes(Langue langue) =>
        langue == Langue.Anglais && NouveautesEn.Length > 0 ? NouveautesEn : NouveautesFr;

    /// <summary>
    /// Only the exact string "essai" marks a trial; any other channel counts as official.
    /// </summary>
    public bool Essai => Canal == "essai";
}
