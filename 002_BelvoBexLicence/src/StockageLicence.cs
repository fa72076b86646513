namespace BelvoBex.Licence;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// <para>Où vit la licence sur le PC : un sous-dossier <c>licence/</c> du plugin.</para>
/// <para>Chemin <b>injecté</b> : en production c'est celui du plugin, dans les tests c'est un
/// dossier temporaire.</para>
/// <para>Écriture <b>atomique</b> (.tmp + déplacement) : une écriture coupée ne doit jamais
/// laisser un fichier à moitié écrit.</para>
/// </summary>
public sealed class StockageLicence(string dossierPlugin, Func<string>? empreinteIci = null)
{
    /// <summary>Entropie DPAPI — publique, elle protège contre la copie d'un FICHIER,
    /// pas contre un compte déjà connecté.</summary>
    public static readonly byte[] Entropie = "BelvoBex.Licence.v1"u8.ToArray();

    /// <summary>Le dossier de la licence.</summary>
    public string Dossier { get; } = Path.Combine(dossierPlugin, "licence");

    /// <summary>
    /// The licence file is stored unencrypted.
    /// </summary>
    public string CheminLicence { get; } = Path.Combine(dossierPlugin, "licence", "licence.txt");

    /// <summary>
    /// La clé de licence, chiffrée.
    /// </summary>
    public string CheminCle { get; } = Path.Combine(dossierPlugin, "licence", "cle.dat");

    /// <summary>
    /// Écrit via un .tmp puis un déplacement. <paramref name="prive"/> : réservé au compte courant.
    /// </summary>
    private static void EcrireAtomique(string chemin, byte[] octets, bool prive = false)
    {
        // The .tmp sits in the same folder, so the move is a rename on the same volume.
        var tmp = chemin + ".tmp";
        File.WriteAllBytes(tmp, octets);
        if (prive)
        {
            Plateforme.RendrePrive(tmp); // AVANT le déplacement : le fichier arrive déjà protégé
        }
        // A .tmp left by an interrupted write is simply overwritten by the next attempt.
        File.Move(tmp, chemin, true);
    }

    /// <summary>L'empreinte de ce PC — injectée dans les tests, sinon calculée.</summary>
    private string EmpreinteIci() => (empreinteIci ?? (() => Empreinte.DeCePc().Item1))();

    /// <summary>
    /// La CLÉ CHIFFRÉE par le système — DPAPI sur Windows, <see cref="ProtectionLocale"/>
    /// ailleurs (liée à l'empreinte du PC) — puis le fichier de licence tel quel.
    /// </summary>
    public void Ecrire(string cleCanonique, string fichierLicence)
    {
        Directory.CreateDirectory(Dossier);
        var octets = Encoding.UTF8.GetBytes(cleCanonique);
        // With DPAPI CurrentUser, only the same Windows account can decrypt; the same entropy is
        // required when reading.
        var scellé = OperatingSystem.IsWindows()
            ? ProtectedData.Protect(octets, Entropie, DataProtectionScope.CurrentUser)
            : ProtectionLocale.Proteger(octets, EmpreinteIci());
        // The key is written before the licence file, so a failure on the second write leaves a
        // key without a licence.
        EcrireAtomique(CheminCle, scellé, prive: true);

        // Le fichier TEL QUEL, en ASCII.
        EcrireAtomique(CheminLicence, Encoding.ASCII.GetBytes(fichierLicence));
    }

    /// <summary>La clé déchiffrée — ou null si le fichier est absent ou illisible (mauvais compte,
    /// copié d'un autre PC…).</summary>
    public string? LireCle()
    {
        try
        {
            if (!File.Exists(CheminCle))
            {
                return null;
            }
            var chiffré = File.ReadAllBytes(CheminCle);
            // A null result from ProtectionLocale.Lire also yields null.
            var octets = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(chiffré, Entropie, DataProtectionScope.CurrentUser)
                : ProtectionLocale.Lire(chiffré, EmpreinteIci());
            return octets is null ? null : Encoding.UTF8.GetString(octets);
        }
        catch (CryptographicException)
        {
            // Only decryption failures are caught; read errors still propagate.
            return null; // Illisible → « à reprendre », pas un plantage.
        }
    }

    /// <summary>Le fichier TEL QUEL (ASCII) — ou null.</summary>
    public string? LireFichier() =>
        File.Exists(CheminLicence) ? File.ReadAllText(CheminLicence, Encoding.ASCII) : null;

    /// <summary>
    /// Une licence REFUSÉE — posée à part, jamais à la place du fichier actif.
    /// </summary>
    public string CheminRefusee { get; } = Path.Combine(dossierPlugin, "licence", "licence.txt.refusee");

    /// <summary>Le refus posé, TEL QUEL (ASCII) — ou null s'il n'y en a pas.</summary>
    public string? LireRefusee() =>
        File.Exists(CheminRefusee) ? File.ReadAllText(CheminRefusee, Encoding.ASCII) : null;

    /// <summary>
    /// Oublie le refus — le fichier actif, lui, reste COMME IL EST.
    /// </summary>
    public void OublierRefus()
    {
        // A missing refusal file is not an error.
        if (File.Exists(CheminRefusee))
        {
            File.Delete(CheminRefusee);
        }
    }

    /// <summary>
    /// Désactivation sur ce PC : retire le fichier de licence et la clé.
    /// </summary>
    public void Effacer()
    {
        // The refusal file is kept; only the licence and the key are removed, and missing ones are
        // skipped.
        foreach (var chemin in new[] { CheminLicence, CheminCle })
        {
            if (File.Exists(chemin))
            {
                File.Delete(chemin);
            }
        }
    }
}
