namespace BelvoBex.Licence
{
    /// <summary>Un processus aperçu : son nom, son identifiant, son départ et son chemin.</summary>
    public sealed record ProcessusVu(
        string Nom,
        int Id,
        DateTime? Depart,
        string? Chemin);
}
