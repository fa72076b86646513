namespace BelvoBex.Licence;

/// <summary>
/// Le format propre de Steam – celui de <c>libraryfolders.vdf</c>, <c>localconfig.vdf</c>,
/// <c>config.vdf</c>, <c>appmanifest_*.acf</c> et <c>shortcuts.vdf</c> – n'est pas du JSON :
/// des paires « clé valeur » sans virgules ni deux-points, des blocs entre accolades et des
/// guillemets pour isoler les mots.
///
/// Lecture : les guillemets et les antislash se traînent avec un antislash, un mot sans
/// guillemets s'arrête au blanc, aux guillemets ou aux accolades, les accolades collées comptent,
/// les commentaires « // » vont jusqu'à la fin de la ligne, un BOM se passe comme un blanc.
/// </summary>
public sealed class NoeudVdf
{
    /// <summary>
    /// Keys and values are kept exactly as written between the quotes, escapes included, so that
    /// writing a file back out keeps its escaping unchanged. Lookups unescape them before
    /// comparing.
    /// </summary>
    public sealed class Entree
    {
        public Entree(string cleBrute, string? valeurBrute, NoeudVdf? bloc)
        {
            CleBrute = cleBrute;
            ValeurBrute = valeurBrute;
            Bloc = bloc;
        }

        public string CleBrute { get; }

        /// <summary>
        /// Null only for block entries. It is settable so that Poser can replace a value in place,
        /// keeping the entry's position in the file.
        /// </summary>
        public string? ValeurBrute { get; set; }

        public NoeudVdf? Bloc { get; }
    }

    public List<Entree> Entrees { get; } = [];

    /// <summary>Le bloc correspondant, s'il y en a un.</summary>
    public NoeudVdf? BlocExistant(string cle) =>
        Entrees.FirstOrDefault(x => x.Bloc != null && Meme(x, cle))?.Bloc;

    /// <summary>Le bloc, créé s'il n'existe pas.</summary>
    public NoeudVdf Bloc(string cle)
    {
        // Only a block entry matches. A plain value under the same key is left alone, and the new
        // block is added beside it.
        var b = BlocExistant(cle);
        if (b != null) return b;
        b = new NoeudVdf();
        Entrees.Add(new Entree(Echapper(cle), null, b));
        return b;
    }

    /// <summary>Une valeur.</summary>
    public string? Valeur(string cle)
    {
        // The key is matched without regard to case, and the first match wins. Later duplicates
        // are never returned. Entries without a block are given a value by Lire and Poser.
        var e = Entrees.FirstOrDefault(x => x.Bloc == null && Meme(x, cle));
        if (e == null) return null;
        return Desechapper(e.ValeurBrute!);
    }

    /// <summary>Pose une valeur : remplace celle qui y est sous la même clé, sinon l'ajoute.</summary>
    public void Poser(string cle, string valeur)
    {
        // Only the first matching entry is replaced. Retirer, by contrast, removes every
        // duplicate.
        var e = Entrees.FirstOrDefault(x => x.Bloc == null && Meme(x, cle));
        if (e != null) { e.ValeurBrute = Echapper(valeur); return; }
        Entrees.Add(new Entree(Echapper(cle), Echapper(valeur), null));
    }

    /// <summary>
    /// Block entries with the same key are kept.
    /// </summary>
    public void Retirer(string cle) => Entrees.RemoveAll(x => x.Bloc == null && Meme(x, cle));

    /// <summary>Ce qui se trouve entre les guillemets d'une entrée peut contenir des guillemets
    /// et des antislash traînés : comparer tels quels ferait croire que l'entrée n'y est pas.</summary>
    static bool Meme(Entree e, string cle) => string.Equals(Desechapper(e.CleBrute), cle, StringComparison.OrdinalIgnoreCase);

    /// <summary>Comment Steam consigne un mot entre guillemets : le guillemet est traîné par un antislash. C'est le même traînage qu'on lit plus bas.</summary>
    public static string Echapper(string v) => v.Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>Comment Steam se lit : <c>\n</c> est un saut de ligne, <c>\t</c> une tabulation, <c>\"</c> et <c>\\</c> le caractère traîné ; tout autre antislash reste tel quel.</summary>
    public static string Desechapper(string brut)
    {
        // Nothing to unescape, so the same string is returned.
        if (!brut.Contains('\\')) return brut;
        var s = new System.Text.StringBuilder();
        for (var i = 0; i < brut.Length; i++)
        {
            // A lone backslash at the very end has no character after it, so it is copied as is.
            // Examples: the raw text C:\\Games gives C:\Games, and a\b stays a\b.
            if (brut[i] == '\\' && i + 1 < brut.Length)
            {
                var c = brut[++i];
                switch (c)
                {
                    case 'n': s.Append('\n'); break;
                    case 't': s.Append('\t'); break;
                    case '"': case '\\': s.Append(c); break;
                    default: s.Append('\\').Append(c); break;
                }
            }
            else s.Append(brut[i]);
        }
        return s.ToString();
    }

    // ----------------------------------------------------------------- lecture

    readonly record struct Element(string Brut, char Accolade); // Accolade vaut '{', '}' ou '\0'

    /// <summary>
    /// The root is read as outside any block. So the end of the text ends the file normally, and a
    /// stray "}" is an error.
    /// </summary>
    public static NoeudVdf Lire(string texte)
    {
        var i = 0;
        var racine = new NoeudVdf();
        LireBloc(texte, ref i, racine, dansUnBloc: false);
        return racine;
    }

    static void LireBloc(string t, ref int i, NoeudVdf n, bool dansUnBloc)
    {
        for (;;)
        {
            var cle = Jeton(t, ref i);
            if (cle == null)
            {
                if (dansUnBloc) throw new System.IO.InvalidDataException("fichier Steam tronqué : « } » manquant");
                return;
            }
            if (cle.Value.Accolade == '}')
            {
                if (!dansUnBloc) throw new System.IO.InvalidDataException("fichier Steam : « } » en trop");
                return;
            }
            // A "{" where a key is expected.
            if (cle.Value.Accolade == '{') throw new System.IO.InvalidDataException("fichier Steam : « { » sans clé");

            // A key followed by the end of the file.
            var val = Jeton(t, ref i) ?? throw new System.IO.InvalidDataException("fichier Steam : une clé sans valeur");
            if (val.Accolade == '{')
            {
                var fils = new NoeudVdf();
                LireBloc(t, ref i, fils, dansUnBloc: true);
                n.Entrees.Add(new Entree(cle.Value.Brut, null, fils));
            }
            else if (val.Accolade == '}') throw new System.IO.InvalidDataException("fichier Steam : une clé sans valeur");
            else n.Entrees.Add(new Entree(cle.Value.Brut, val.Brut, null));
        }
    }

    /// <summary>L'élément suivant, le texte tel qu'il est écrit (aucun traînage retiré). Null s'il n'y a plus rien.</summary>
    static Element? Jeton(string t, ref int i)
    {
        while (i < t.Length)
        {
            var c = t[i];
            if (char.IsWhiteSpace(c) || c == '\uFEFF') { i++; continue; }                          // \uFEFF : un BOM, passé comme un blanc
            if (c == '/' && i + 1 < t.Length && t[i + 1] == '/')
            {
                while (i < t.Length && t[i] != '\n') i++;                                          // commentaire jusqu'à la fin de la ligne
                continue;
            }
            break;
        }
        if (i >= t.Length) return null;

        // Les accolades se lisent au vol, sans qu'il faille des espaces autour.
        if (t[i] == '{' || t[i] == '}') return new Element("", t[i++]);

        int debut = i;
        if (t[i] == '"')
        {
            i = debut = i + 1;                                                                     // on ne garde pas les guillemets
            while (i < t.Length && t[i] != '"') i += t[i] == '\\' && i + 1 < t.Length ? 2 : 1;
            if (i >= t.Length) throw new System.IO.InvalidDataException("fichier Steam : guillemet non fermé");
            var brut = t[debut..i];
            i++;                                                                                   // le guillemet fermant
            return new Element(brut, '\0');
        }
        while (i < t.Length && !char.IsWhiteSpace(t[i]) && t[i] is not ('"' or '{' or '}')) i++;
        // The first character is never a blank, a quote or a brace, so the word has at least one
        // character. A "//" inside a word is not a comment.
        return new Element(t[debut..i], '\0');
    }

    // ----------------------------------------------------------------- écriture

    /// <summary>Ce que Steam écrit lui-même : une tabulation par niveau devant les clés, deux entre la clé et la valeur.</summary>
    public string Ecrire(string finDeLigne = "\n")
    {
        // Entries come out in the order they were read. Unquoted words are written quoted, and
        // comments are not kept.
        var s = new System.Text.StringBuilder();
        EcrireBloc(s, this, 0, finDeLigne);
        return s.ToString();
    }

    static void EcrireBloc(System.Text.StringBuilder s, NoeudVdf n, int profondeur, string fl)
    {
        // The root is written at depth 0, with no braces of its own.
        var pad = new string('\t', profondeur);
        foreach (var e in n.Entrees)
        {
            if (e.Bloc == null)
                s.Append(pad).Append('"').Append(e.CleBrute).Append("\"\t\t\"").Append(e.ValeurBrute).Append('"').Append(fl);
            else
            {
                // The block's key sits on its own line, with the braces below it at the same
                // indentation.
                s.Append(pad).Append('"').Append(e.CleBrute).Append('"').Append(fl);
                s.Append(pad).Append('{').Append(fl);
                EcrireBloc(s, e.Bloc, profondeur + 1, fl);
                s.Append(pad).Append('}').Append(fl);
            }
        }
    }
}
