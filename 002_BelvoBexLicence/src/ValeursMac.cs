/*
 * Raw macOS readings that ComposantsMac trims, case-folds and filters.
 */
namespace BelvoBex.Licence;

public sealed class ValeursMac
{
    public string PlateformeUuid { get; init; } = "";
    public string NumeroSerie { get; init; } = "";
    public string NomProcesseur { get; init; } = "";
}
