/*
 * Immutable activation result with a message, licence file string, activations used versus
 * maximum, other machine and key.
 */
namespace BelvoBex.Licence
{
public sealed record ReponseActivation(
	string Message,
	string FichierLicence,
	int ActivationsUtilisees,
	int ActivationsMax,
	string AutreMachine,
	string Cle);
}
