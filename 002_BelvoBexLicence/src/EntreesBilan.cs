using System.Collections.Generic;

namespace BelvoBex.Licence;

/// <summary>
/// Les observables qui tombent d'un diagnostic complet : le log du plugin, la couche posee sur le projet,
/// les versions installee et de l'application, l'etat de la carte et la plateforme. Reunies ici plutot que
/// transportees en arguments separes, parce qu'elles partent toujours ensemble.
/// </summary>
public sealed record EntreesBilan(
    IReadOnlyList<string> Log,
    IReadOnlyList<string> Couche,
    string                VersionInstallee,
    string                VersionApplication,
    bool?                 CarteEnPlace,
    string                Plateforme,
    IReadOnlyList<string> Lanceur = null,
    bool                  Xpme = false);
