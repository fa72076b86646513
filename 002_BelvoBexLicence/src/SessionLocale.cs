using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BelvoBex.Licence;

/// <summary>
///     La session, sur cet ordinateur : l'email et le jeton de renouvellement.
///     <para>
///         Les deux tiennent ensemble en un seul fichier, écrit et relu ensemble.
///     </para>
///     <para>
///         Sous windows, le fichier est protégé par <c>DPAPI</c> (<see cref="ProtectedData" />) ;
///         ailleurs, par <see cref="ProtectionLocale" />, avec l'empreinte de cet ordinateur.
///     </para>
/// </summary>
public sealed class SessionLocale
{
    /// <summary>
    /// On Windows these bytes are part of the protection. Changing them makes every existing
    /// session file unreadable, and Lire then returns null.
    /// </summary>
    private static readonly byte[] Entropie = System.Text.Encoding.ASCII.GetBytes("BelvoBex.Session.v1");

    private readonly Func<string>? _empreinteIci;

    /// <param name="fichier">Défaut : <c>session.dat</c> dans <see cref="Plateforme.DossierDonnees" />.</param>
    /// <param name="empreinteIci">Défaut : l'empreinte de cet ordinateur.</param>
    public SessionLocale(string? fichier = null, Func<string>? empreinteIci = null)
    {
        _empreinteIci = empreinteIci;
        Fichier = fichier ?? Path.Combine(Plateforme.DossierDonnees, "session.dat");
    }

    /// <summary>Chemin du fichier chiffré de session.</summary>
    public string Fichier { get; }

    private string EmpreinteIci()
    {
        // The fingerprint is taken at each call. A supplied function replaces it.
        Func<string> empreinte = _empreinteIci ?? (() => Empreinte.DeCePc()
                                                                  .Item1);
        return empreinte();
    }

    /// <summary>Mémorise l'email et le jeton de renouvellement, sur cet ordinateur.</summary>
    /// <param name="email">L'email du compte.</param>
    /// <param name="jetonRenouvellement">Le jeton durable de cet ordinateur-là.</param>
    public void Enregistrer(string email, string jetonRenouvellement)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Fichier)!);
        string tmp = Fichier + ".tmp";
        // The email must not contain '\n'. LireTexte splits at the first one, so the token may
        // contain it but the email may not.
        byte[] brut = Encoding.UTF8.GetBytes(email + "\n" + jetonRenouvellement);
        byte[] protege = OperatingSystem.IsWindows()
                             ? ProtectedData.Protect(brut, Entropie, DataProtectionScope.CurrentUser)
                             : ProtectionLocale.Proteger(brut, EmpreinteIci());
        File.WriteAllBytes(tmp, protege);
        // This is applied to the temporary file before the move, so the final name never appears
        // without it.
        Plateforme.RendrePrive(tmp);
        // An interrupted write leaves the previous session file in place.
        File.Move(tmp, Fichier, true);
    }

    /// <summary>Restaure l'email et le jeton de renouvellement, ou <c>null</c>.</summary>
    /// <returns>
    ///     Le couple, ou <c>null</c> : fichier absent, altéré, ou écrit sur un autre ordinateur.
    /// </returns>
    public (string Email, string? JetonRenouvellement)? Lire()
    {
        try {
            if (!File.Exists(Fichier)) {
                return null;
            }
            byte[] protege = File.ReadAllBytes(Fichier);
            return OperatingSystem.IsWindows()
                       ? LireTexte(ProtectedData.Unprotect(protege, Entropie, DataProtectionScope.CurrentUser))
                       : LireTexte(ProtectionLocale.Lire(protege,
                                                         EmpreinteIci()));
        } catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException) {
            // A file that cannot be unprotected or read counts as no session instead of throwing.
            return null;
        }
    }

    /// <summary>
    ///     Efface la session.
    ///     <para>
    ///         Absente n'est pas une erreur ; une erreur de disque non plus : le fichier reste alors.
    ///     </para>
    /// </summary>
    public void Oublier()
    {
        try {
            if (File.Exists(Fichier)) {
                File.Delete(Fichier);
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
        }
    }

    /// <summary>Découpe le texte clair en email et jeton de renouvellement.</summary>
    /// <param name="brut">Les octets déchiffrés.</param>
    /// <returns>Le couple, ou <c>null</c> si le texte n'a pas deux champs non vides séparés par une ligne.</returns>
    private static (string Email, string? JetonRenouvellement)? LireTexte(byte[]? brut)
    {
        if (brut is null) {
            return null;
        }
        string    texte = Encoding.UTF8.GetString(brut);
        int       ligne = texte.IndexOf('\n');
        // Both the email (ligne > 0) and the token (ligne < Length - 1) must be non-empty. "e\nt"
        // gives ("e", "t"); "e\n" and "\nt" give null.
        return ligne > 0 && ligne < texte.Length - 1
                   ? (texte[..ligne], texte[(ligne + 1)..])
                   : null;
    }
}
