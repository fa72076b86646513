using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelvoBex.Licence;

public sealed record VenteEnCours(bool Ouvert, long Montant, string Devise)
{
    /// <summary>The price as displayed, the currency in its language's symbol.</summary>
    public string Prix()
    {
        // Matching ignores case, so "EUR" and "eur" both give €.
        static string Symbole(string? devise) => (devise ?? "").ToLowerInvariant() switch
        {
            "eur" => "€",
            "usd" => "$",
            // Any currency kept may be billed: show its code rather than no price.
            _ => (devise ?? "").ToUpperInvariant(),
        };

        // Every language but French falls back to the invariant culture's dot separator.
        var culture = Textes.Langue == Langue.Francais
            ? System.Globalization.CultureInfo.GetCultureInfo("fr-FR")
            : System.Globalization.CultureInfo.InvariantCulture;
        // Montant counts hundredths: 1999 shows as "19,99 €" in French, "19.99 €" otherwise, the
        // symbol always after.
        return (Montant / 100m).ToString("0.00", culture) + " " + Symbole(Devise);
    }

    /// <summary>
    /// Whether the sale is worth showing on this poste: it is on, this machine is not
    /// activated, and the account holds no licence.
    /// </summary>
    public static bool AProposer(VenteEnCours? vente, bool pcActive, int licencesDuCompte) =>
        vente is { Ouvert: true } && !pcActive && licencesDuCompte == 0;
}
