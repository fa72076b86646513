using System;

namespace BelvoBex.Licence
{
// Metadonnees d'un partage public.
public sealed record VuePartageFeux(
	string Id,
	string Pseudo,
	string Avion,
	string Dossier,
	string Description,
	int Feux,
	int Telechargements,
	DateTime MisAJourLe,
	bool Mien,
	bool Signale,
	string Etat,
	int Reglages = 0);

// Version complete (contenu du flux).
public sealed record VuePartageFeuxComplet(
	string Id,
	string Pseudo,
	string Avion,
	string Dossier,
	string Description,
	int Feux,
	string Contenu,
	string ContenuReglages = null);
}
