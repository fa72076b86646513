/*
 * Checks the French-to-English text table. It scans the app and licence sources for every literal
 * passed to Textes.T and every {h:T ...} XAML label, and requires each to have an English line. It
 * also switches the process-wide language to English to check two library texts, so these tests
 * run in a collection without parallel execution.
 */
using System.Net;
using System.Text.RegularExpressions;
using BelvoBex.Licence;

namespace BelvoBex.Tests;

/// <summary>Textes.Langue vaut pour tout le processus : ces essais passent seuls.</summary>
[CollectionDefinition("Langue", DisableParallelization = true)]
public class CollectionLangue;

[Collection("Langue")]
public class TextesTests
{
    /// <summary>
    /// Skips files under obj and bin folders so build output is not scanned.
    /// </summary>
    private static IEnumerable<string> Fichiers(string dossier, string motif)
        => Directory.EnumerateFiles(Path.Combine(Essai.Racine(), dossier), motif, SearchOption.AllDirectories)
            .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
                        && !f.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"));

    /// <summary>
    /// Chaque texte littéral passé à Textes.T (les littéraux mis bout à bout par + compris), et
    /// chaque étiquette {h:T ...} des fenêtres.
    /// </summary>
    private static IEnumerable<string> Cles()
    {
        const string litteral = @"""(?:[^""\\]|\\.)*""";
        // The lookbehind rejects a T call preceded by a word character or dot, except the optional
        // Licence. prefix. The group captures a whole + chain of literals, so Textes.T("a" + "b")
        // yields "ab".
        var appel = new Regex(@"(?<![\w.])(?:Licence\.)?Textes?\.T\(\s*(" + litteral + @"(?:\s*\+\s*" + litteral + ")*)");
        foreach (var f in Fichiers("001_BelvoBexApp", "*.cs").Concat(Fichiers("002_BelvoBexLicence", "*.cs")))
            foreach (Match m in appel.Matches(File.ReadAllText(f)))
                yield return string.Concat(Regex.Matches(m.Groups[1].Value, litteral)
                    .Select(l => Regex.Unescape(l.Value[1..^1])));
        // A label is either single-quoted with backslash escapes, or bare text up to the closing
        // brace.
        var etiquette = new Regex(@"\{h:T\s+(?:'((?:[^'\\]|\\.)*)'|([^}]*))\}");
        foreach (var f in Fichiers("001_BelvoBexApp", "*.xaml"))
            foreach (Match m in etiquette.Matches(File.ReadAllText(f)))
                yield return WebUtility.HtmlDecode(m.Groups[1].Success
                    ? Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1") : m.Groups[2].Value.Trim());
    }

    [Fact]
    public void Chaque_texte_affiche_a_sa_ligne_anglaise()
    {
        var cles = Cles().Distinct().ToList();
        // The floor of 400 makes a scan that finds nothing fail instead of passing on an empty
        // list.
        Assert.True(cles.Count > 400, $"{cles.Count} textes trouvés seulement");
        var manquent = cles.Where(c => Textes.Traduction(c, Langue.Anglais) == null).ToList();
        Assert.Empty(manquent);
    }

    [Fact]
    public void La_langue_anglaise_traduit_les_textes_de_la_bibliotheque()
    {
        var avant = Textes.Langue;
        try
        {
            // Falls back to French if the code is not recognised.
            Textes.Langue = Textes.DepuisCode("en") ?? Langue.Francais;
            Assert.Equal("This folder is not an X-Plane 12 installation.",
                Textes.T("Ce dossier n'est pas une installation de X-Plane 12."));
            Assert.Equal("The operation didn't succeed: access denied to a file or folder (locked).",
                Erreurs.Message(new UnauthorizedAccessException("locked.")));
        }
        finally { Textes.Langue = avant; }
    }
}
