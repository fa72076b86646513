/*
 * A named, normalized hardware value with the lowercase hex SHA-256 of its name and bytes.
 */
namespace BelvoBex.Licence;

public sealed record Composant(
    string Nom,
    byte[] Valeur,
    string Hache
);
