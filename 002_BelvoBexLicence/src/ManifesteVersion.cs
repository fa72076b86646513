namespace BelvoBex.Licence;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Le manifeste de version publié : lu, écrit à l'octet près et vérifié par une signature
/// ECDSA P-256 avant d'être cru.
/// </summary>
/// <remarks>
/// Les octets signés sont le JSON du manifeste précédé de la chaîne de <see cref="Domaine"/> ;
/// la signature est au format brut de 64 octets (R||S).
/// </remarks>
public sealed record ManifesteVersion
{
    /// <summary>Les plateformes des paquets, dans l'ordre d'écriture.</summary>
    public static readonly string[] RolesPlateformes = ["plugin-mac", "plugin-linux", "application-mac", "application-linux"];
    
    /// <summary>Taille et SHA-256 du paquet d'un rôle : <c>plugin</c>, <c>application</c> ou une plateforme de <see cref="RolesPlateformes"/> ; <c>null</c> s'il n'y est pas.</summary>
    public PaquetVersion? Paquet(string role) => role switch
    {
        "plugin" =>
        new PaquetVersion(TaillePlugin, Sha256Plugin),
        "application" =>
        new PaquetVersion(TailleApplication, Sha256Application),
        _ =>
        Paquets.TryGetValue(role, out var paquet) ? paquet : null
    };

    /// <summary>Le numéro de version a la forme attendue (trois nombres d'au plus quatre chiffres).</summary>
    public static bool EstNumero(string? v) => v is not null && Numero.IsMatch(v);

    /// <summary>L'ordre des numéros : comparaison composante par composante avec <c>System.Version</c> — la chaîne triait <c>9.9.0 > 9.10.0</c> à l'envers.</summary>
    public static int Comparer(string a, string b) => System.Version.Parse(a).CompareTo(System.Version.Parse(b));

    /// <summary>Le manifeste annonce un numéro <b>strictement plus récent</b> que celui donné.</summary>
    public bool PlusRecenteQue(string actuelle) => Comparer(Version, actuelle) > 0;

    /// <summary>L'identifiant du produit dans le manifeste.</summary>
    public const string Produit = "belvobex";

    /// <summary>Le préfixe des octets signés du manifeste.</summary>
    public const string Domaine = "ve-version/v1\n";
    
    /// <summary>Les paquets par plateforme, d'après <see cref="RolesPlateformes"/>.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, PaquetVersion> Paquets { get; init; } =
        new System.Collections.Generic.Dictionary<string, PaquetVersion>();
    
    /// <summary>Le SHA-256 du paquet Windows, s'il y en a un.</summary>
    public string? WinSha256 { get; init; }
    
    /// <summary>Le format d'un numéro de version.</summary>
    private static readonly Regex Numero = new(@"^\d{1,4}\.\d{1,4}\.\d{1,4}$", RegexOptions.Compiled);

    /// <summary>Un SHA-256 en 64 caractères hexadécimaux minuscules.</summary>
    private static readonly Regex Hex64 = new(@"^[0-9a-f]{64}$", RegexOptions.Compiled);
    
    /// <summary>Les nouveautés de la version, en français.</summary>
    public string NouveautesFr { get; init; } = "";
    
    /// <summary>Taille du <b>plugin</b>.</summary>
    public long TaillePlugin { get; init; }

    /// <summary>SHA-256 du <b>plugin</b>.</summary>
    public string Sha256Plugin { get; init; } = "";
    
    /// <summary>Taille et SHA-256 de l'<b>application</b>.</summary>
    public long TailleApplication { get; init; }

    /// <summary>
    /// Must be 64 lowercase hex characters, or Ecrire throws and Lire returns null.
    /// </summary>
    public string Sha256Application { get; init; } = "";
    
    /// <summary>Les nouveautés de la version, en anglais.</summary>
    public string NouveautesEn { get; init; } = "";
    /// <summary>
    /// Written to the second, in UTC, so fractions of a second are lost and a Lire after Ecrire may
    /// not be Equal.
    /// </summary>
    public DateTimeOffset Publie { get; init; }
    
    /// <summary>Le canal de publication.</summary>
    public string Canal { get; init; } = "";
    
    /// <summary>Le numéro de version.</summary>
    public string Version { get; init; } = "";

    /// <summary>
    /// Paquets and WinSha256 keep their defaults: empty and null.
    /// </summary>
    public ManifesteVersion(string Version, string Canal, DateTimeOffset Publie, string NouveautesFr, string NouveautesEn, long TaillePlugin, string Sha256Plugin, long TailleApplication, string Sha256Application)
    {
        this.Version = Version;
        this.Canal = Canal;
        this.Publie = Publie;
        this.NouveautesFr = NouveautesFr;
        this.NouveautesEn = NouveautesEn;
        this.TaillePlugin = TaillePlugin;
        this.Sha256Plugin = Sha256Plugin;
        this.TailleApplication = TailleApplication;
        this.Sha256Application = Sha256Application;
    }

    /// <summary>
    /// Packages are compared by key and content, so two separately read manifests with the same
    /// platforms are equal.
    /// </summary>
    public bool Equals(ManifesteVersion? autre) => autre is not null && Version == autre.Version && Canal == autre.Canal && Publie == autre.Publie && NouveautesFr == autre.NouveautesFr && NouveautesEn == autre.NouveautesEn && TaillePlugin == autre.TaillePlugin && Sha256Plugin == autre.Sha256Plugin && TailleApplication == autre.TailleApplication && Sha256Application == autre.Sha256Application && WinSha256 == autre.WinSha256 && Paquets.Count == autre.Paquets.Count && Paquets.All(p => autre.Paquets.TryGetValue(p.Key, out var a) && a == p.Value);

    /// <summary>
    /// Hashes only fields that Equals also compares, so equal manifests always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Version, Canal, Publie, TaillePlugin, Sha256Plugin, TailleApplication, Sha256Application);

    /// <summary>Le nom du champ du JSON pour une plateforme : les tirets deviennent des soulignés.</summary>
    private static string Champ(string role) => role.Replace('-', '_');

    /// <summary>
    /// Validation runs before anything is written, so an invalid manifest throws ArgumentException
    /// and never yields partial bytes.
    /// </summary>
    public byte[] Ecrire()
    {
        if (!EstNumero(Version)) throw new ArgumentException("numéro de version invalide : " + Version);
        if (!Hex64.IsMatch(Sha256Plugin) || !Hex64.IsMatch(Sha256Application)) throw new ArgumentException("SHA-256 attendu en 64 caractères hexadécimaux minuscules");
        using var flux = new MemoryStream();
        using var ecrit = new Utf8JsonWriter(flux, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        ecrit.WriteStartObject();
        // The format number that Lire requires to be exactly 1.
        ecrit.WriteNumber("v", 1);
        ecrit.WriteString("produit", Produit);
        ecrit.WriteString("version", Version);
        ecrit.WriteString("canal", Canal);
        ecrit.WriteString("publie", Publie.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        ecrit.WriteString("nouveautes_fr", NouveautesFr);
        ecrit.WriteString("nouveautes_en", NouveautesEn);
        ecrit.WriteNumber("plugin_taille", TaillePlugin);
        ecrit.WriteString("plugin_sha256", Sha256Plugin);
        ecrit.WriteNumber("application_taille", TailleApplication);
        ecrit.WriteString("application_sha256", Sha256Application);
        // Only written when set, and checked first.
        if (WinSha256 is { } w) { if (!Hex64.IsMatch(w)) throw new ArgumentException("win_sha256 attendu en 64 caractères hexadécimaux minuscules"); ecrit.WriteString("win_sha256", w); }
        // Walks RolesPlateformes rather than the dictionary, so the field order, and therefore the
        // signed bytes, is stable.
        foreach (var r in RolesPlateformes)
        {
            // An absent platform writes no field at all.
            if (!Paquets.TryGetValue(r, out var p)) continue;
            if (!Hex64.IsMatch(p.Sha256)) throw new ArgumentException("SHA-256 attendu en 64 caractères hexadécimaux minuscules (" + r + ")");
            // Example: "plugin-mac" gives "plugin_mac_taille" and "plugin_mac_sha256".
            ecrit.WriteNumber(Champ(r) + "_taille", p.Taille);
            ecrit.WriteString(Champ(r) + "_sha256", p.Sha256);
        }

        ecrit.WriteEndObject();
        // The writer buffers. Without Flush the stream could still be empty at ToArray.
        ecrit.Flush();
        return flux.ToArray();
    }

    /// <summary>Lit un manifeste, ou <c>null</c> si ces octets n'en sont pas un valable ; les paquets par plateforme dont le SHA-256 est mal formé sont écartés.</summary>
    public static ManifesteVersion? Lire(byte[] octets)
    {
        try
        {
            using var doc = JsonDocument.Parse(octets);
            var r = doc.RootElement;
            // A missing field throws KeyNotFoundException, a non-string field
            // InvalidOperationException, and a JSON null FormatException. All three end as null
            // below.
            string Texte(string e) => r.GetProperty(e).GetString() ?? throw new FormatException(e);
            var format = r.GetProperty("v").GetInt32();
            // Any other format number or product is refused without an exception.
            if (format != 1 || Texte("produit") != Produit) return null;
            var version = Texte("version");
            var canal = Texte("canal");
            // A date without an offset is read as UTC.
            var publie = DateTimeOffset.Parse(Texte("publie"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            var nouveautesFr = Texte("nouveautes_fr");
            var nouveautesEn = Texte("nouveautes_en");
            var taillePlugin = r.GetProperty("plugin_taille").GetInt64();
            var sha256Plugin = Texte("plugin_sha256");
            var tailleApplication = r.GetProperty("application_taille").GetInt64();
            var m = new ManifesteVersion(version, canal, publie, nouveautesFr, nouveautesEn, taillePlugin, sha256Plugin, tailleApplication, Texte("application_sha256"));
            var paquets = new System.Collections.Generic.Dictionary<string, PaquetVersion>();
            foreach (var role in RolesPlateformes)
            {
                // A platform needs both its size and its hash; with only one it is skipped
                // silently.
                if (!r.TryGetProperty(Champ(role) + "_taille", out var taille) || !r.TryGetProperty(Champ(role) + "_sha256", out var sha)) continue;
                var hex = sha.GetString();
                // A malformed hash drops only that platform. A non-integer size still throws and
                // voids the whole manifest.
                if (hex is not null && Hex64.IsMatch(hex)) paquets[role] = new PaquetVersion(taille.GetInt64(), hex);
            }

            // The Windows hash is optional; like a platform's, a malformed one is dropped.
            var win = r.TryGetProperty("win_sha256", out var w) ? w.GetString() : null;
            m = m with { Paquets = paquets, WinSha256 = win is not null && Hex64.IsMatch(win) ? win : null };
            // The version and both main hashes are checked last, so a bad value gives null rather
            // than an exception.
            return EstNumero(m.Version) && Hex64.IsMatch(m.Sha256Plugin) && Hex64.IsMatch(m.Sha256Application) ? m : null;
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or FormatException or InvalidOperationException) { return null; }
    }

    /// <summary>Les octets signés : le domaine suivi du manifeste.</summary>
    private static byte[] AvecDomaine(byte[] manifeste) => Encoding.ASCII.GetBytes(Domaine).Concat(manifeste).ToArray();

    /// <summary>Signe le manifeste avec la clé privée ECDSA P-256 : les 64 octets bruts R||S.</summary>
    public static byte[] Signer(byte[] manifeste, ECDsa clePrivee) => clePrivee.SignData(AvecDomaine(manifeste), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    /// <summary>La signature du manifeste est valable pour cette clé publique P-256 donnée en PEM ; une clé d'une autre taille est rejetée.</summary>
    public static bool SignatureValide(byte[] manifeste, byte[] signature, string clePubliquePem)
    {
        using var cle = ECDsa.Create();
        // A malformed PEM throws here, since no exception is caught in this method.
        cle.ImportFromPem(clePubliquePem.AsSpan());
        // Rejects keys on other curves even if their signature would verify.
        if (cle.KeySize != 256) return false;
        return signature.Length == 64 && cle.VerifyData(AvecDomaine(manifeste), signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>Le manifeste lu si sa signature (en Base64) est valable pour la clé publique, sinon <c>null</c>.</summary>
    public static ManifesteVersion? Verifier(byte[] manifeste, string? signatureBase64, string clePubliquePem)
    {
        byte[] signature;
        // No signature at all is as good as a bad one.
        if (signatureBase64 is null) return null;
        // Trim allows a trailing newline or spaces around the Base64.
        try { signature = Convert.FromBase64String(signatureBase64!.Trim()); }
        catch (FormatException) { return null; }
        // The signature is checked on the raw bytes before any parsing, so unsigned bytes never
        // reach the JSON reader.
        return !SignatureValide(manifeste, signature, clePubliquePem) ? null : Lire(manifeste);
    }
    
    /// <summary>
    /// Same order as the constructor. Paquets and WinSha256 are not produced.
    /// </summary>
    public void Deconstruct(out string Version, out string Canal, out DateTimeOffset Publie, out string NouveautesFr, out string NouveautesEn, out long TaillePlugin, out string Sha256Plugin, out long TailleApplication, out string Sha256Application)
    {
        Version = this.Version;
        Canal = this.Canal;
        Publie = this.Publie;
        NouveautesFr = this.NouveautesFr;
        NouveautesEn = this.NouveautesEn;
        TaillePlugin = this.TaillePlugin;
        Sha256Plugin = this.Sha256Plugin;
        TailleApplication = this.TailleApplication;
        Sha256Application = this.Sha256Application;
    }
}

/// <summary>Taille et SHA-256 d'un paquet d'une plateforme donnée.</summary>
public sealed record PaquetVersion(long Taille, string Sha256);
