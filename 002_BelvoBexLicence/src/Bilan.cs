using System.Collections.Generic;

namespace BelvoBex.Licence;

/// <summary>
/// Ce que les Etats meteo deviennent une fois sortis du diagnostic : la timeline et le
/// depouillement du vol.
/// </summary>
public sealed record Bilan(
    IReadOnlyList<PointBilan> Points,
    BilanVol                  Vol,
    bool                      LancementLu = true);
