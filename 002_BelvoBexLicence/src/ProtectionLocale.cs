using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace BelvoBex.Licence;

/// <summary>
/// Un emballage chiffré en AES-256-GCM, lié au poste : la clé dérive de l'empreinte du poste et
/// une donnée associée fixe accompagne le chiffrement ; un emballage étranger ou venu d'un autre
/// poste ne se déchiffre donc pas.
/// </summary>
public static class ProtectionLocale
{
    /// <summary>
    /// The header is 4 magic + 12 IV + 16 tag = 32 bytes, so an empty plaintext gives a 32-byte
    /// package.
    /// </summary>
    private const int TailleIv = 12;
    private const int TailleEtiquette = 16;
    private static readonly byte[] Magie = "VEP1"u8.ToArray();
    private static readonly byte[] DonneesAssociees = "ve-protection/v1"u8.ToArray();

    /// <summary>
    /// SHA-256 yields the 32 bytes that AES-256 needs. Any change in the fingerprint changes the
    /// key.
    /// </summary>
    private static byte[] Cle(string empreinte)
        => SHA256.HashData(Encoding.UTF8.GetBytes("BelvoBex.Licence.v1|" + empreinte));

    /// <summary>L'emballage : magie, IV, étiquette, texte chiffré - avec une donnée associée fixe.</summary>
    public static byte[] Proteger(byte[] clair, string empreinte, byte[]? iv = null)
    {
        // A fresh random IV on each call unless the caller gives one, which must be 12 bytes.
        iv ??= RandomNumberGenerator.GetBytes(TailleIv);
        if (iv.Length != TailleIv)
        {
            throw new ArgumentException($"iv de {TailleIv} octets attendu", nameof(iv));
        }
        var chiffre = new byte[clair.Length];
        var etiquette = new byte[TailleEtiquette];
        using (var aes = new AesGcm(Cle(empreinte), TailleEtiquette))
        {
            aes.Encrypt(iv, clair, chiffre, etiquette, DonneesAssociees);
        }
        var protege = new List<byte>();
        protege.AddRange(Magie);
        protege.AddRange(iv);
        protege.AddRange(etiquette);
        protege.AddRange(chiffre);
        return protege.ToArray();
    }

    /// <summary>
    /// Le texte en clair, ou null : pas notre emballage, autre poste, ou emballage altéré - à
    /// traiter comme l'abonnement absent, jamais comme une erreur.
    /// </summary>
    public static byte[]? Lire(byte[] protege, string empreinte)
    {
        // Input shorter than 32 bytes or with the wrong magic is rejected without trying to
        // decrypt.
        if (protege.Length < Magie.Length + TailleIv + TailleEtiquette
            || !protege.AsSpan(0, Magie.Length).SequenceEqual(Magie))
        {
            return null;
        }
        var iv = protege.AsSpan(Magie.Length, TailleIv);
        var etiquette = protege.AsSpan(Magie.Length + TailleIv, TailleEtiquette);
        // The ciphertext is everything after the header and may be empty.
        var chiffre = protege.AsSpan(Magie.Length + TailleIv + TailleEtiquette);
        var clair = new byte[chiffre.Length];
        try
        {
            using var aes = new AesGcm(Cle(empreinte), TailleEtiquette);
            aes.Decrypt(iv, chiffre, etiquette, clair, DonneesAssociees);
            return clair;
        }
        catch (CryptographicException)
        {
            return null; // empreinte changée (autre poste) ou emballage altéré : protection levée
        }
    }
}
