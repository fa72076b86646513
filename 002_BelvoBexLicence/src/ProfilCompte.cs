/*
 * Immutable account profile holding an email, a tester flag and an optional nickname that is null
 * when omitted.
 */
namespace BelvoBex.Licence
{
public sealed record ProfilCompte(
	string Email,
	bool Testeur,

	string Pseudo = null);
}
