/*
 * Immutable record pairing an Avion string with its Partages count.
 */
namespace BelvoBex.Licence
{
public sealed record VueAvionFeux(
	string Avion,
	int Partages);
}
