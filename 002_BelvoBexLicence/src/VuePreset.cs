using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelvoBex.Licence;

/// <summary>
/// One row of a preset listing; the full Contenu comes only with VuePresetComplet.
/// </summary>
public sealed record VuePreset(
    string Id, string Pseudo, string Nom, string Description,
    int Reglages, int Telechargements, string Application, DateTime Modifie,
    bool Mien, bool Signale);
