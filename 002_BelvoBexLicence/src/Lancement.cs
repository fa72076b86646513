using System.Diagnostics;
namespace BelvoBex.Licence;
/// <summary>
///     Un lancement d'X-Plane : la façon de lancer, la commande, un avertissement éventuel, et s'il se fait sans la
///     couche.
/// </summary>
public sealed record Lancement(FaconLancement Facon, ProcessStartInfo Commande, string? Avertissement, bool SansLaCouche = false);
