using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelvoBex.Licence;

/// <summary>
/// Les textes de l'interface et leurs traductions.
/// </summary>
/// <remarks>
/// Le texte français est l'identifiant : <c>T</c> le traduit, et une ligne
/// absente du tableau rend le français, jamais le vide.
/// </remarks>
public static class Textes
{
    /// <summary>
    /// La langue du programme.
    /// </summary>
    public static Langue Langue
    {
        // Volatile has no overload for an enum, so the language is stored as its int value. A
        // change made on one thread is then seen by the others.
        get => (Langue)Volatile.Read(in courante);
        set => Volatile.Write(ref courante, (int)value);
    }

    /// <summary>Le code de la langue : « fr » ou « en ».</summary>
    public static string Code(Langue l) => l == Langue.Anglais ? "en" : "fr";

    /// <summary>La langue d'un code, ou <c>null</c> s'il n'est pas connu.</summary>
    public static Langue? DepuisCode(string? code) => code?.Trim() switch
    {
        "fr" => Langue.Francais,
        "en" => Langue.Anglais,
        _ => null,
    };

    /// <summary>
    /// Le français pour un Windows en français, l'anglais pour tout autre.
    /// </summary>
    public static Langue LangueDeWindows(CultureInfo? culture = null)
        => (culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName == "fr"
            ? Langue.Francais : Langue.Anglais;

    /// <summary>
    /// Le texte de l'interface dans la langue du programme.
    /// </summary>
    public static string T(string francais)
    {
        // The French text is the key. An English lookup with no row or an empty cell falls back to
        // the French.
        var dit = Langue switch
        {
            Langue.Anglais => Traduction(francais, Langue.Anglais) ?? francais,
            _ => francais,
        };
        // The Mac wording is swapped after translation, so it applies in both languages. Values
        // passed to the formatting overload are inserted later and are not changed.
        return SurMac ? PourLeMac(dit) : dit;
    }

    /// <summary>
    /// Sur le Mac, « ce PC » devient « ce Mac » (et de même en anglais).
    /// </summary>
    public static string PourLeMac(string s)
        => s.Replace("ce PC", "ce Mac", StringComparison.Ordinal).Replace("Ce PC", "Ce Mac", StringComparison.Ordinal)
            .Replace("this PC", "this Mac", StringComparison.Ordinal).Replace("This PC", "This Mac", StringComparison.Ordinal);

    /// <summary>
    /// Comme <see cref="T(string)"/>, mis au format. Les valeurs se formatent
    /// dans la culture invariante.
    /// </summary>
    public static string T(string francais, params object[] valeurs)
        => string.Format(CultureInfo.InvariantCulture, T(francais), valeurs);

    /// <summary>
    /// La traduction dans l'une des deux langues, ou <c>null</c> si le tableau ne l'a pas.
    /// </summary>
    public static string? Traduction(string francais, Langue l)
    {
        if (!Tableau.Value.TryGetValue(francais, out var t)) return null;
        // Rows hold French at index 0 and English at index 1, so this indexing relies on the
        // Langue values matching those positions.
        var dit = t[(int)l];
        // An empty cell counts as untranslated.
        return string.IsNullOrEmpty(dit) ? null : dit;
    }

    /// <summary>Le nombre de textes que sait rendre le fichier <c>textes.tsv</c>.</summary>
    public static int NombreDeTextes => Tableau.Value.Count;

    /// <summary>
    /// Les traductions que porte la ressource <c>textes.tsv</c>.
    /// </summary>
    private static Dictionary<string, string[]> Charger()
    {
        var table = new Dictionary<string, string[]>(StringComparer.Ordinal);
        // Without the embedded resource, the table is empty and every text stays French.
        using var flux = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("textes.tsv");
        if (flux == null) return table;
        using var lecteur = new StreamReader(flux);
        string? ligne;
        while ((ligne = lecteur.ReadLine()) != null)
        {
            // Blank lines and lines starting with # are skipped.
            if (ligne.Length == 0 || ligne[0] == '#') continue;
            var cases = ligne.Split('\t');
            var fr = Cellule(cases[0]);
            if (fr.Length == 0) continue;
            // Columns after the second are ignored. A later row with the same French text replaces
            // the earlier one. The key is unescaped, so it matches strings that hold real
            // newlines.
            table[fr] = [fr, cases.Length > 1 ? Cellule(cases[1]) : ""];
        }
        return table;
    }

    /// <summary>Une case du tableau : <c>\n</c> et <c>\t</c> s'y écrivent échappés.</summary>
    private static string Cellule(string s) => s.Replace("\\n", "\n", StringComparison.Ordinal)
        .Replace("\\t", "\t", StringComparison.Ordinal);

    /// <summary>
    /// Loaded once, on first use, and thread-safe by default.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string[]>> Tableau = new(Charger);

    private static int courante;

    /// <summary>Vrai sur macOS.</summary>
    public static bool SurMac
    {
        get;
        // Defaults to the running OS, but can be set.
        set;
    } = OperatingSystem.IsMacOS();
}
