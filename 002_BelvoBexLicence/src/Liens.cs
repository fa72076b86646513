using BelvoBex.Licence;

namespace BelvoBex.Licence;

/// <summary>
/// Les adresses du site et des documents, dites en un seul endroit.
/// </summary>
public static class Liens
{
    /// <summary>La page officielle de BelvoBex.</summary>
    public const string Site = "https://belvobex.velvezo.com";

    /// <summary>Le PDF du manuel d'utilisation, dans la langue voulue.</summary>
    public static string Manuel(Langue langue) => langue == Langue.Anglais ? "https://belvobex.velvezo.com/manuel/BelvoBex-User-Manual.pdf" : "https://belvobex.velvezo.com/manuel/BelvoBex-Manuel-utilisation.pdf";

    /// <summary>La page de la FAQ, dans la langue voulue.</summary>
    public static string Faq(Langue langue) => langue == Langue.Anglais ? "https://belvobex.velvezo.com/en/faq.html" : "https://belvobex.velvezo.com/faq.html";
}
