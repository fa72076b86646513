namespace BelvoBex.Licence;

using System;
using System.Collections.Generic;

/// <summary>
/// Un profil par avion : s'il est actif, et ses valeurs triées par clé.
/// </summary>
public sealed class ProfilAvion
{
    public bool Actif { get; set; }
    /// <summary>
    /// Ordinal sorting orders keys by code point, so uppercase precedes lowercase.
    /// </summary>
    public SortedDictionary<string, string> Valeurs { get; } = new(StringComparer.Ordinal);
}

public sealed record ReglagesAvionFabriques(string Contenu, int Reglages, int Ecartes);
