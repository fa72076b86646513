using System.Collections.Generic;

namespace BelvoBex.Licence
{
    /// <summary>
    /// Le bilan d'une mise à jour, par nom — pour que l'interface puisse le dire, pas seulement
    /// le journal.
    /// </summary>
    public sealed record ResultatPartout(
        List<string> MisAJour,
        List<string> Ouverts,
        List<string> AJour)
    {
        /// <summary>Pourquoi chaque échec — vide quand tout s'est bien passé.</summary>
        public Dictionary<string, EchecPose> Echecs { get; } =
            new(StringComparer.OrdinalIgnoreCase);
    }
}
