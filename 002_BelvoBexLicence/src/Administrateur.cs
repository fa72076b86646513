using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BelvoBex.Licence;

/// <summary>
/// Le réglage « Exécuter ce programme en tant qu'administrateur » de X-Plane.exe : pour ce compte,
/// pour tous les utilisateurs.
/// </summary>
public sealed record ReglageAdministrateur(bool Utilisateur, bool TousLesUtilisateurs)
{
    /// <summary>Le réglage est posé, d'une façon ou de l'autre.</summary>
    public bool Marque => Utilisateur || TousLesUtilisateurs;
}

/// <summary>
/// Ce qui fait démarrer X-Plane en administrateur : la marque de compatibilité de Windows sur
/// l'exécutable, le drapeau des raccourcis .lnk, l'élévation de l'application elle-même, et le refus
/// 740 que le lanceur note dans son journal.
/// </summary>
public static class Administrateur
{
    /// <summary>Les couches de compatibilité de Windows, une valeur par exécutable (son chemin).</summary>
    private const string CleCouches = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    private const string Couche = "RUNASADMIN";
    /// <summary>LinkFlags dans l'en-tête d'un .lnk, et son bit RunAsUser.</summary>
    private const int PositionDrapeaux = 0x14;
    private const int RunAsUser = 0x2000;
    /// <summary>ERROR_ELEVATION_REQUIRED, en nombre entier dans la ligne.</summary>
    private static readonly Regex Erreur740 = new(@"\b740\b", RegexOptions.CultureInvariant);

    /// <summary>Le réglage de cet exécutable, pour ce compte (HKCU) et pour tous (HKLM).</summary>
    [SupportedOSPlatform("windows")]
    public static ReglageAdministrateur ReglageExe(string exe) =>
        new(AvecCouche(Registry.CurrentUser, exe), AvecCouche(Registry.LocalMachine, exe));

    [SupportedOSPlatform("windows")]
    private static bool AvecCouche(RegistryKey racine, string exe)
    {
        using var cle = racine.OpenSubKey(CleCouches);
        return cle?.GetValue(exe) is string couches && Couches(couches).Contains(Couche, StringComparer.OrdinalIgnoreCase);
    }

    private static string[] Couches(string valeur) => valeur.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Retire RUNASADMIN de la valeur de ce compte ; les autres couches restent, une valeur qui n'en
    /// garde aucune est effacée.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void RetirerMarqueUtilisateur(string exe)
    {
        using var cle = Registry.CurrentUser.OpenSubKey(CleCouches, writable: true);
        if (cle?.GetValue(exe) is not string couches) return;
        var restes = Couches(couches).Where(c => !c.Equals(Couche, StringComparison.OrdinalIgnoreCase)).ToList();
        // "~" (ou "$") ne fait que préfixer les couches : seul, il ne dit plus rien.
        if (restes.All(c => c is "~" or "$")) cle.DeleteValue(exe, throwOnMissingValue: false);
        else cle.SetValue(exe, string.Join(' ', restes), RegistryValueKind.String);
    }

    /// <summary>Cette application tourne en administrateur.</summary>
    public static bool ApplicationElevee => Environment.IsPrivilegedProcess;

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr jeton, int classe, out int valeur, int taille, out int retour);

    /// <summary>
    /// L'élévation est passée par une invite du contrôle de compte : le jeton est la moitié élevée d'un
    /// jeton scindé (TokenElevationType = TokenElevationTypeFull).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool ElevationParUac()
    {
        using var identite = WindowsIdentity.GetCurrent();
        return GetTokenInformation(identite.Token, 18, out var type, sizeof(int), out _) && type == 2;
    }

    /// <summary>Le raccourci a sa case « Exécuter en tant qu'administrateur » (Avancé).</summary>
    public static bool RaccourciEnAdministrateur(string lnk)
    {
        var entete = new byte[PositionDrapeaux + 4];
        using var flux = File.OpenRead(lnk);
        return flux.ReadAtLeast(entete, entete.Length, throwOnEndOfStream: false) == entete.Length
               && (BitConverter.ToInt32(entete, PositionDrapeaux) & RunAsUser) != 0;
    }

    /// <summary>Décoche cette case, dans le fichier même.</summary>
    public static void RetirerDrapeauRunAs(string lnk)
    {
        using var flux = File.Open(lnk, FileMode.Open, FileAccess.ReadWrite);
        var drapeaux = new byte[4];
        flux.Position = PositionDrapeaux;
        if (flux.ReadAtLeast(drapeaux, 4, throwOnEndOfStream: false) < 4) return;
        var valeur = BitConverter.ToInt32(drapeaux) & ~RunAsUser;
        flux.Position = PositionDrapeaux;
        flux.Write(BitConverter.GetBytes(valeur));
    }

    /// <summary>Le journal du lanceur, à côté de ceux de la couche.</summary>
    public static string CheminJournalLanceur(string xplane) =>
        Path.Combine(Installation.DossierPlugin(xplane), "rain_streak_release", "logs", "BelvoBexLauncher.log");

    /// <summary>
    /// Une ligne du journal du lanceur, datée de <paramref name="depuis"/> ou après, note l'erreur 740
    /// de Windows (l'élévation est requise). Sans journal, non.
    /// </summary>
    public static bool Refus740(IReadOnlyList<string>? journal, DateTime? depuis) =>
        journal is not null && journal.Any(l =>
            l.Length >= 19
            && DateTime.TryParseExact(l[..19], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            && (depuis is null || date >= depuis)
            && Erreur740.IsMatch(l[19..]));
}
