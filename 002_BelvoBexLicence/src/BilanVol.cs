using System.Collections.Generic;

namespace BelvoBex.Licence;

/// <summary>Depouillement du vol en cours : duree, debit, cout, actions et ce qui expliquait la lenteur du moment.</summary>
public sealed record BilanVol(
    double                       Minutes,
    double                       ImagesParSeconde,
    double                       PluginMs,       // cout des effets seuls, en millisecondes par image
    double                       PartPourcent,   // leur part dans le debit global
    int                          ACoups,
    IReadOnlyList<string>        Effets,         // les plus lourds, du plus au moins lourd
    IReadOnlyList<string>        Meteo);         // les seuils meteo franchis pendant le vol
