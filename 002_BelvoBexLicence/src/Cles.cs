using System.Security.Cryptography;
using System.Text;

namespace BelvoBex.Licence;

// Forme des clés d'activation : VE-ABCDE-FGHIJ-KLMNO-PQRST-UVWXY. Leur caractère
// aléatoire tient à 100 bits, ce qui écarte toute deuxième affectation par
// chance.
public static class Cles
{
    /// <summary>
    /// 32 symbols give 5 bits each. I, L, O and U are absent.
    /// </summary>
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    const int Longueur = 20;

    // Corrige la saisie (casse, espaces, tirets venus d'un mail) vers la forme
    // canonique. Renvoie null sur une clé manifestement fausse.
    public static string? Normaliser(string? saisie)
    {
        if (string.IsNullOrWhiteSpace(saisie)) return null;
        // Other characters are kept so that the alphabet check rejects them.
        string brut = new(saisie.Trim().ToUpperInvariant().Where(c => c is not ('-' or ' ' or '\t' or '_')).ToArray());
        // The prefix is stripped only at length 22, so a 20-character body that starts with VE
        // stays whole.
        if (brut.StartsWith("VE", StringComparison.Ordinal) && brut.Length == Longueur + 2)
            brut = brut[2..];
        if (brut.Length != Longueur) return null;

        // Crockford : I et L valent 1, O vaut 0.
        StringBuilder sb = new("VE");
        for (int i = 0; i < brut.Length; i++)
        {
            char c = brut[i] switch { 'I' or 'L' => '1', 'O' => '0', char x => x };
            if (Alphabet.IndexOf(c) < 0) return null;
            // Hyphens go before indices 0, 5, 10 and 15, giving "VE-" and four groups of five, 26
            // characters.
            if (i % 5 == 0) sb.Append('-');
            sb.Append(c);
        }
        return sb.ToString();
    }
}

public sealed record VueMachine(string Id, string Nom, string Systeme, DateTime ActiveeLe);

public sealed record VueLicence(
    string Id,
    string CleMasquee,
    string Statut,
    int ActivationsUtilisees,
    int ActivationsMax,
    VueMachine? MachineActive,
    bool DemandeEnCours);
