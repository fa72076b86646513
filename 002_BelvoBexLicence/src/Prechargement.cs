namespace BelvoBex.Licence;

/// <summary>
/// Le chargement d'avance des assemblies de ce processus : le graphe des références est parcouru
/// de proche en proche, chaque assembly une fois.
/// </summary>
public static class Prechargement
{
	/// <summary>
	/// Charge toutes les assemblies référencées, directement ou non, par celles déjà chargées, et
	/// rend le nombre d'assemblies parcourues. Une référence qui ne se charge pas est passée.
	/// </summary>
	public static int Tout()
	{
		// Keyed on the simple name, so two versions of one assembly are walked once.
		var lus = new HashSet<string>(StringComparer.Ordinal);
		var aParcourir = new Queue<System.Reflection.Assembly>(AppDomain.CurrentDomain.GetAssemblies());
		while (aParcourir.TryDequeue(out var assemblage))
		{
			if (assemblage.IsDynamic) continue; // Reflection.Emit / AssemblyBuilder : pas parcourable
			string? nom = assemblage.GetName().Name;
			// An assembly can be queued twice before it is dequeued. The second Add fails and that
			// copy is skipped.
			if (nom is null || !lus.Add(nom)) continue;
			foreach (var reference in assemblage.GetReferencedAssemblies())
			{
				if (reference.Name is null || lus.Contains(reference.Name)) continue;
				try { aParcourir.Enqueue(System.Reflection.Assembly.Load(reference)); }
				catch (Exception e) when (e is FileNotFoundException or FileLoadException or BadImageFormatException)
				{
					// Référence manquante ou illisible : on passe.
				}
			}
		}
		// The count includes the assemblies that were already loaded at the start.
		return lus.Count;
	}
}
