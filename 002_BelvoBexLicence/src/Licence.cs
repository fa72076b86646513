/*
 * Checks a licence kept on this PC without contacting a server and turns each outcome into a
 * translated message. Verifier unwraps an armoured base64 JSON envelope and checks an ECDSA
 * signature over the encrypted payload. It then decrypts that payload with an AES-GCM key derived
 * from the canonical key and the fingerprint, and checks the version, product, fingerprint and
 * time window. It returns the first failing state, with the decoded content attached once
 * decryption succeeded. EstCePc separately decides whether any stored content belongs to the
 * licence's active machine.
 */
namespace BelvoBex.Licence;

public enum CauseOuvert { Ferme, XPlane, XPlaneIllisible, Lanceur, LanceurIllisible }

public enum EtatSuivi
{
    AJour,
    EnRetard,
    EnRetardOuvert,
    Ecartee,
    FichierDifferent,
    PlusRecente,
    FicheIllisible,
    MiseAJourEnCours,
    MiseAJourAuLancement
}

public enum EtatFiche { Absente, Lisible, Illisible }
public enum EtatPoint { Bon, Attention, Info }
public enum FaconLancement { Steam, Lanceur, XPlaneSeul, Administrateur, Bloque }
public enum Langue { Francais, Anglais }

/// <summary>
/// Emis and Expire are Unix seconds, compared against ToUnixTimeSeconds of the caller's clock.
/// </summary>
public sealed record ContenuLicence(string Licence, string Empreinte, string Machine, long Emis, long Expire);

public sealed record ResultatVerification(EtatLicence Etat, ContenuLicence? Contenu);

public enum EtatLicence
{
    Valide,
    Absente,
    FormatInvalide,
    AlgorithmeInattendu,
    SignatureInvalide,
    AutreMachine,
    ProduitInattendu,
    EmpreinteDifferente,
    EmisDansLeFutur,
    Expire,
    /// <summary>Le serveur d'activation a refusé la licence : suspendue, révoquée, ou cette machine désactivée.</summary>
    Refusee,
    Avertissement
}

/// <summary>
/// Vérifie une licence telle qu'elle est conservée sur le PC de l'utilisateur, sans passer par
/// le serveur d'activation.
///
/// Deux épreuves : la signature prouve que le contenu chiffré vient bien de la clé publique
/// connue ; le déchiffrement, qu'il l'a été pour la clé et l'empreinte de ce PC. L'empreinte
/// comparée ensuite est celle du PC qui vérifie : recopier une licence d'un PC à un autre ne
/// suffit pas.
/// </summary>
public static class VerificationLicence
{
    public const string Algorithme = "aes-256-gcm+es256";
    public const string Produit = "belvobex";
    /// <summary>
    /// Slack of 300 s (five minutes) allowed for an issue time ahead of this PC's clock.
    /// </summary>
    public const long ToleranceHorlogeS = 300;
    /// <summary>
    /// Slack of 600 s (ten minutes) allowed for an issue time earlier than the recorded activation.
    /// </summary>
    public const long ToleranceActivationS = 600;

    public static ResultatVerification Verifier(string texte, string cleCanonique, string empreinte, string clePubliquePem, DateTimeOffset maintenant)
    {
        // A null or empty text means no licence at all, not a malformed one.
        if (string.IsNullOrEmpty(texte)) return new(EtatLicence.Absente, null);
        try
        {
            var debut = "-----BEGIN BELVOBEX LICENCE-----";
            var fin = "-----END BELVOBEX LICENCE-----";
            var i = texte.IndexOf(debut, StringComparison.Ordinal);
            var j = texte.IndexOf(fin, StringComparison.Ordinal);
            // IndexOf finds the first occurrence of each marker, so an end marker that comes
            // before the start marker is rejected.
            if (i < 0 || j < i) return new(EtatLicence.FormatInvalide, null);

            // Whitespace is stripped so that line-wrapped base64 decodes. Bad base64 or bad JSON
            // throws, and the outer catch reports FormatInvalide.
            using var racine = System.Text.Json.JsonDocument.Parse(Convert.FromBase64String(
                new string(texte.Substring(i + debut.Length, j - i - debut.Length).Where(c => !char.IsWhiteSpace(c)).ToArray())));
            var r = racine.RootElement;
            if (r.ValueKind != System.Text.Json.JsonValueKind.Object) return new(EtatLicence.FormatInvalide, null);

            // A missing field, a field of the wrong kind, another algorithm or a version other
            // than 1 all give AlgorithmeInattendu.
            if (!r.TryGetProperty("alg", out var alg) || !r.TryGetProperty("v", out var ve)
                || alg.ValueKind != System.Text.Json.JsonValueKind.String
                || ve.ValueKind != System.Text.Json.JsonValueKind.Number
                || alg.GetString() != Algorithme || ve.GetInt32() != 1)
                return new(EtatLicence.AlgorithmeInattendu, null);

            // A missing enc or sig throws KeyNotFoundException, and a non-string value throws
            // InvalidOperationException; both are caught below.
            var enc = r.GetProperty("enc").GetString()!;
            var sig = Convert.FromBase64String(r.GetProperty("sig").GetString()!);

            using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            ecdsa.ImportFromPem(clePubliquePem);
            // The signature covers the ASCII bytes of the enc string with this prefix, in the
            // fixed-width r‖s format. It is checked before any decryption is attempted.
            var message = "ve-licence/" + enc;
            if (!ecdsa.VerifyData(System.Text.Encoding.ASCII.GetBytes(message), sig,
                    System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return new(EtatLicence.SignatureInvalide, null);

            // enc holds three base64 parts separated by dots: nonce, ciphertext and tag.
            var morceaux = enc.Split('.');
            if (morceaux.Length != 3) return new(EtatLicence.FormatInvalide, null);
            var nonce = Convert.FromBase64String(morceaux[0]);
            var chiffre = Convert.FromBase64String(morceaux[1]);
            var etiquette = Convert.FromBase64String(morceaux[2]);
            var clair = new byte[chiffre.Length];
            try
            {
                // The key is SHA-256 of "cleCanonique|empreinte", which gives the 32 bytes AES-256
                // needs, and the tag is 16 bytes. A wrong key, fingerprint or associated data
                // fails the tag check and reports AutreMachine.
                using var aes = new System.Security.Cryptography.AesGcm(
                    System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(cleCanonique + "|" + empreinte)), 16);
                aes.Decrypt(nonce, chiffre, etiquette, clair, System.Text.Encoding.ASCII.GetBytes("ve-licence/v1"));
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return new(EtatLicence.AutreMachine, null);
            }

            using var charge = System.Text.Json.JsonDocument.Parse(clair);
            var d = charge.RootElement;
            // The content is built before the version and product checks, so a missing payload
            // field gives FormatInvalide even when the product is wrong.
            var contenu = new ContenuLicence(
                d.GetProperty("licence").GetString()!, d.GetProperty("empreinte").GetString()!,
                d.GetProperty("machine").GetString()!,
                d.GetProperty("emis").GetInt64(), d.GetProperty("expire").GetInt64());
            if (d.GetProperty("v").GetInt32() != 1) return new(EtatLicence.FormatInvalide, null);
            if (d.GetProperty("produit").GetString() != Produit) return new(EtatLicence.ProduitInattendu, contenu);
            // The fingerprint inside the payload must also equal the one passed in, beyond having
            // served to derive the key.
            if (contenu.Empreinte != empreinte) return new(EtatLicence.EmpreinteDifferente, contenu);

            var maintenantS = maintenant.ToUnixTimeSeconds();
            // Example: with now at 1000, an issue time of 1300 passes and 1301 gives
            // EmisDansLeFutur.
            if (contenu.Emis > maintenantS + ToleranceHorlogeS) return new(EtatLicence.EmisDansLeFutur, contenu);
            // Expiry gets no tolerance: an Expire equal to the current second already counts as
            // expired.
            if (contenu.Expire <= maintenantS) return new(EtatLicence.Expire, contenu);
            return new(EtatLicence.Valide, contenu);
        }
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException
            or KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            return new(EtatLicence.FormatInvalide, null);
        }
    }

    /// <summary>
    /// Both machine-mismatch states share one message. FormatInvalide, AlgorithmeInattendu,
    /// SignatureInvalide, ProduitInattendu and Avertissement fall through to the generic
    /// invalid-file message.
    /// </summary>
    public static string Message(EtatLicence e) => e switch
    {
        EtatLicence.Valide => Textes.T("Licence valide."),
        EtatLicence.Absente => Textes.T("Ce PC n'est pas activé."),
        EtatLicence.Expire => Textes.T("La licence n'a pas été renouvelée depuis 30 jours : lance X-Plane avec Internet, il la renouvelle."),
        EtatLicence.AutreMachine or EtatLicence.EmpreinteDifferente => Textes.T("La licence présente n'est pas celle de ce PC : active-le."),
        EtatLicence.EmisDansLeFutur => Textes.T("L'horloge de ce PC semble reculée : remets-la à l'heure."),
        EtatLicence.Refusee => Textes.T("La licence a été refusée par le serveur (suspendue, révoquée, ou ce PC désactivé) : réactive ce PC, ou contacte le support."),
        _ => Textes.T("Le fichier de licence est invalide : réactive ce PC.")
    };

    /// <summary>Le message après une activation : la licence reçue vient d'être émise, seul un
    /// problème d'horloge se corrige sur ce PC ; tout le reste renvoie au support.</summary>
    public static string MessageApresActivation(EtatLicence e) => e switch
    {
        EtatLicence.EmisDansLeFutur => Message(e),
        EtatLicence.Expire => Textes.T("L'horloge de ce PC semble avancée : remets-la à l'heure."),
        _ => Textes.T("Le fichier reçu ne se vérifie pas sur ce PC : contacte le support (code {0}).", e)
    };

    /// <summary>
    /// La licence est-elle celle de cet ordinateur ? Une licence conservée ici doit porter son
    /// identifiant et l'empreinte de ce PC, et avoir été émise au plus tôt à l'activation de la
    /// machine, à la tolérance près.
    /// </summary>
    public static bool EstCePc(VueLicence licence, IEnumerable<ContenuLicence> ici, string empreinte)
    {
        var machine = licence.MachineActive;
        // Without an active machine, no stored content can match.
        if (machine == null) return false;
        var activee = machine.ActiveeLe;
        // An Unspecified time is taken as UTC, not local time, while Local is converted. Example:
        // an activation at 1000000 s accepts contents issued at 999400 s or later.
        if (activee.Kind == DateTimeKind.Unspecified) activee = DateTime.SpecifyKind(activee, DateTimeKind.Utc);
        else activee = activee.ToUniversalTime();
        var t = new DateTimeOffset(activee).ToUnixTimeSeconds();
        // One matching content among those stored is enough, and an empty sequence gives false.
        return ici.Any(c => c.Licence == licence.Id && c.Empreinte == empreinte && c.Emis >= t - ToleranceActivationS);
    }
}
