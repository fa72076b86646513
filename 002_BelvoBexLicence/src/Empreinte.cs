/*
 * Builds a machine fingerprint from hardware and OS identifiers on Windows, Linux and macOS.
 * DeCePc picks the platform reader (ValeursDeCePc, ValeursDeCeLinux or ValeursDeCeMac), which
 * collects raw values from the registry, the SMBIOS firmware table, CPUID, volume data, system
 * files, ioreg or sysctl. The matching Composants method trims, case-folds and drops empty or
 * placeholder values, then hashes each remaining value into a Composant. EmpreinteDe hashes the
 * ordered name=hash pairs into one lowercase hex SHA-256 string. Parcourir is the SMBIOS walker
 * that SmbiosChaine and SmbiosUuid share, and only constant tables are shared between calls.
 */
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BelvoBex.Licence;

public static class Empreinte
{
    /// <summary>
    /// Firmware table provider signature passed to both GetSystemFirmwareTable calls to fetch the
    /// raw SMBIOS data.
    /// </summary>
    private const uint SignatureRSMB = 0x52534D42;
    /// <summary>
    /// The ASCII whitespace that Rogner strips and that the processor vendor Trim removes.
    /// </summary>
    private static readonly char[] Blancs = [' ', '\t', '\n', '\v', '\f', '\r'];

    /// <summary>
    /// Uppercase filler serials that firmware can leave unset; matched exactly against text that is
    /// already uppercased and trimmed.
    /// </summary>
    private static readonly string[] Remplissage =
    [
        "TO BE FILLED BY O.E.M.",
        "DEFAULT STRING",
        "NONE",
        "NOT SPECIFIED",
        "NOT APPLICABLE",
        "N/A",
        "NA",
        "SYSTEM SERIAL NUMBER",
        "BASE BOARD SERIAL NUMBER",
        "123456789",
        "OEM",
        "O.E.M.",
        "INVALID",
        "UNKNOWN",
        "SERIAL",
        "CHASSIS SERIAL NUMBER"
    ];

    [DllImport("kernel32.dll", EntryPoint = "GetSystemFirmwareTable", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint signature, uint id, byte[]? tampon, uint taille);

    [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(
        string racine,
        StringBuilder? nom,
        int tailleNom,
        out uint serie,
        out uint longueurMax,
        out uint drapeaux,
        StringBuilder? systeme,
        int tailleSysteme);

    /// <summary>
    /// True for empty text, an exact listed placeholder, or one repeated character, so "0000000" or
    /// "FFFF" count as filler; the length test runs first, so majuscules[0] is never read on an
    /// empty string. Callers must uppercase first, because the match is case-sensitive.
    /// </summary>
    public static bool ValeurDeRemplissage(string majuscules)
    {
        return majuscules.Length == 0
            || Remplissage.Contains(majuscules)
            || majuscules.All(c => c == majuscules[0]);
    }

    /// <summary>
    /// Shifts only ASCII letters by 32, up when haut is true and down otherwise; every other byte,
    /// including UTF-8 multibyte sequences, is kept as is.
    /// </summary>
    private static byte[] Ascii(byte[] o, bool haut)
    {
        return o.Select(b => haut ? (b is >= (byte)'a' and <= (byte)'z' ? (byte)(b - 32) : b)
            : (b is >= (byte)'A' and <= (byte)'Z' ? (byte)(b + 32) : b)).ToArray();
    }

    /// <summary>
    /// Returns a new array without leading and trailing ASCII whitespace bytes; all-blank input
    /// gives an empty array.
    /// </summary>
    private static byte[] Rogner(byte[] o)
    {
        var debut = 0;
        var fin = o.Length;
        while (debut < fin && Blancs.Contains((char)o[debut]))
        {
            debut++;
        }
        while (fin > debut && Blancs.Contains((char)o[fin - 1]))
        {
            fin--;
        }
        return o[debut..fin];
    }

    /// <summary>
    /// Walks SMBIOS structures: a type byte and a formatted-area length at offsets 0 and 1, then a
    /// string set ended by two zero bytes. f gets the type, the structure start, the formatted
    /// length and the string-set start, and returning true stops the walk. A length below 4, a
    /// structure running past the end or a missing double-zero terminator ends the walk silently.
    /// </summary>
    private static void Parcourir(byte[] t, Func<byte, int, byte, int, bool> f)
    {
        var o = 0;
        while (o + 4 <= t.Length)
        {
            var type = t[o];
            var longueur = t[o + 1];
            if (longueur < 4 || o + longueur > t.Length)
            {
                return;
            }
            var chaines = o + longueur;
            var fin = chaines;
            // With no strings the set is just 00 00, so fin stays at chaines. E.g. start 0, length
            // 27, one string "AB" at 27: fin stops at 29, so the next o is 31.
            while (fin + 1 < t.Length && (t[fin] != 0 || t[fin + 1] != 0))
            {
                fin++;
            }
            if (fin + 1 >= t.Length)
            {
                return;
            }
            if (f(type, o, longueur, chaines))
            {
                return;
            }
            // Type 127 is the SMBIOS end-of-table structure, so any bytes after it are ignored.
            if (type == 127)
            {
                return;
            }
            o = fin + 2;
        }
    }

    /// <summary>
    /// Returns the string that the byte at offset refers to, in the first structure of the given
    /// type, using 1-based string numbers. It returns null when that type is absent, the offset
    /// lies outside the formatted area, the index is 0, or the set has fewer strings.
    /// </summary>
    public static byte[]? SmbiosChaine(byte[] table, byte type, int offset)
    {
        byte[]? res = null;
        Parcourir(table, (ty, debut, longueur, chaines) =>
        {
            if (ty != type)
            {
                return false;
            }
            if (offset >= longueur)
            {
                return true;
            }
            var idx = table[debut + offset];
            if (idx == 0)
            {
                return true;
            }
            var o = chaines;
            // Each pass skips one zero-terminated string; a zero byte where a string should start
            // ends the set.
            var i = 1;
            while (o < table.Length && table[o] != 0)
            {
                var fin = o;
                while (fin < table.Length && table[fin] != 0)
                {
                    fin++;
                }
                if (i == idx)
                {
                    res = table[o..fin];
                    break;
                }
                o = fin + 1;
                i++;
            }
            return true;
        });
        return res;
    }

    /// <summary>
    /// Copies bytes 8 to 23 of the first type 1 structure, its UUID field, or returns null if that
    /// structure is absent or shorter than 24 bytes.
    /// </summary>
    public static byte[]? SmbiosUuid(byte[] table)
    {
        byte[]? res = null;
        Parcourir(table, (ty, debut, longueur, _) =>
        {
            if (ty != 1)
            {
                return false;
            }
            if (longueur >= 24)
            {
                res = table[(debut + 8)..(debut + 24)];
            }
            return true;
        });
        return res;
    }

    private static string Hex(ReadOnlySpan<byte> o)
    {
        return Convert.ToHexString(o).ToLowerInvariant();
    }

    /// <summary>
    /// Hashes "VE1|name|" followed by the value bytes, so equal values under different names give
    /// different hashes.
    /// </summary>
    private static Composant Composant(string nom, byte[] valeur)
    {
        var entree = Encoding.ASCII.GetBytes($"VE1|{nom}|").Concat(valeur).ToArray();
        return new Composant(nom, valeur, Hex(SHA256.HashData(entree)));
    }

    /// <summary>
    /// List order (machine_guid, smbios_uuid, carte_mere, processeur, volume_systeme) is part of
    /// the fingerprint, because EmpreinteDe hashes the entries in order; a missing or filler value
    /// is left out rather than added empty.
    /// </summary>
    public static List<Composant> Composants(ValeursBrutes v)
    {
        var l = new List<Composant>();

        var g = Ascii(Rogner(Encoding.UTF8.GetBytes(v.MachineGuid)), false);
        if (g.Length != 0)
        {
            l.Add(Composant("machine_guid", g));
        }

        // Skipped when there is no type 1 UUID or it is all 0x00 or all 0xFF.
        var u = SmbiosUuid(v.Smbios);
        if (u != null)
        {
            var nul = u.All(b => b == 0);
            var plein = u.All(b => b == 0xFF);
            if (!nul && !plein)
            {
                // Stored as lowercase hex text of the 16 raw bytes in table order, not as a
                // formatted GUID.
                l.Add(Composant("smbios_uuid", Encoding.ASCII.GetBytes(Hex(u))));
            }
        }

        var c = SmbiosChaine(v.Smbios, 2, 7);
        if (c != null)
        {
            var b = Ascii(Rogner(c), true);
            // Latin1 maps each byte to one char, so the placeholder check sees the exact bytes.
            if (!ValeurDeRemplissage(Encoding.Latin1.GetString(b)))
            {
                l.Add(Composant("carte_mere", b));
            }
        }

        if (v.FabricantProcesseur.Length > 0)
        {
            // E.g. vendor V and signature 0x000906EA give "V/000906ea"; the signature is always 8
            // hex digits.
            l.Add(Composant("processeur", Encoding.ASCII.GetBytes($"{v.FabricantProcesseur.Trim(Blancs)}/{v.SignatureProcesseur:x8}")));
        }

        // A null or zero serial is skipped; 0x1A2B3C4D becomes "1a2b3c4d".
        if (v.SerieVolume is { } s && s != 0)
        {
            l.Add(Composant("volume_systeme", Encoding.ASCII.GetBytes($"{s:x8}")));
        }

        return l;
    }

    /// <summary>
    /// Joins "nom=hash" pairs with ';' in list order, prefixes "VE1|" and returns the lowercase hex
    /// SHA-256; an empty list still yields the hash of "VE1|" alone.
    /// </summary>
    public static string EmpreinteDe(IReadOnlyList<Composant> c)
    {
        var domaine = string.Join(';', c.Select(k => $"{k.Nom}={k.Hache}"));
        var flux = Encoding.ASCII.GetBytes($"VE1|{domaine}");
        return Hex(SHA256.HashData(flux));
    }

    /// <summary>
    /// Drops hyphens and uppercases, so an all-zero UUID reduces to one repeated character and
    /// counts as filler.
    /// </summary>
    private static bool IdentifiantNul(byte[] o)
    {
        var miniscules = Encoding.Latin1.GetString(Ascii([.. o.Where(b => b != (byte)'-')], true));
        return ValeurDeRemplissage(miniscules);
    }

    private static byte[] Utf8(string s)
    {
        return Encoding.UTF8.GetBytes(s);
    }

    public static List<Composant> ComposantsLinux(ValeursLinux v)
    {
        var l = new List<Composant>();

        var i = Ascii(Rogner(Utf8(v.MachineId)), false);
        // Rogner first removes the file's trailing newline; only a 32-character hex id that is not
        // filler is kept.
        if (i.Length == 32 && i.All(b => Uri.IsHexDigit((char)b)) && !IdentifiantNul(i))
        {
            l.Add(Composant("machine_id", i));
        }

        if (v.FabricantProcesseur.Length > 0)
        {
            l.Add(Composant("processeur", Encoding.ASCII.GetBytes($"{v.FabricantProcesseur.Trim(Blancs)}/{v.SignatureProcesseur:x8}")));
        }

        // A by-uuid link name, lowercased; it is empty when no root volume matched.
        var volume = Ascii(Rogner(Utf8(v.VolumeUuid)), false);
        if (volume.Length != 0 && !IdentifiantNul(volume))
        {
            l.Add(Composant("volume_systeme", volume));
        }

        return l;
    }

    public static List<Composant> ComposantsMac(ValeursMac v)
    {
        var l = new List<Composant>();

        var u = Ascii(Rogner(Utf8(v.PlateformeUuid)), false);
        if (u.Length != 0 && !IdentifiantNul(u))
        {
            l.Add(Composant("plateforme_uuid", u));
        }

        // An empty serial is rejected too, because ValeurDeRemplissage treats length 0 as filler.
        var s = Ascii(Rogner(Utf8(v.NumeroSerie)), true);
        if (!ValeurDeRemplissage(Encoding.Latin1.GetString(s)))
        {
            l.Add(Composant("numero_serie", s));
        }

        // The brand string is only trimmed, with no case folding.
        var p = Rogner(Utf8(v.NomProcesseur));
        if (p.Length != 0)
        {
            l.Add(Composant("processeur", p));
        }

        return l;
    }

    /// <summary>
    /// Keeps mountinfo lines whose mount point (field 4) is "/", taking the major:minor from field
    /// 2. Optional fields start at index 6 and end with a lone "-", which is followed by the
    /// filesystem type and then the source, hence sep + 2. The last matching line wins; the result
    /// is null if no line matches.
    /// </summary>
    private static (string Source, string MajMin)? RacineDe(string mountinfo)
    {
        (string, string)? res = null;

        foreach (var ligne in mountinfo.Split('\n'))
        {
            var c = ligne.Split([' ', '\t', '\r'], StringSplitOptions.RemoveEmptyEntries);
            if (c.Length < 10 || c[4] != "/")
            {
                continue;
            }
            var sep = Array.IndexOf(c, "-", 6);
            if (sep < 0 || sep + 2 >= c.Length)
            {
                continue;
            }

            // Turns mountinfo's octal escapes, such as \040 for a space, back into characters.
            var source = Regex.Replace(c[sep + 2], @"\\([0-3][0-7][0-7])", m =>
                ((char)Convert.ToInt32(m.Groups[1].Value, 8)).ToString());
            res = (source, c[2]);
        }

        return res;
    }

    public static string SourceDeLaRacine(string mountinfo)
    {
        return RacineDe(mountinfo)?.Source ?? "";
    }

    [SupportedOSPlatform("windows")]
    public static ValeursBrutes ValeursDeCePc()
    {
        var machineGuid = "";
        // The 64-bit registry view is opened explicitly so a 32-bit process is not redirected; a
        // missing key or a non-string value gives "".
        using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var cle = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
        {
            machineGuid = cle?.GetValue("MachineGuid") as string ?? "";
        }

        var smb = Array.Empty<byte>();
        // The first call with a null buffer returns the needed size. The second call fills the
        // buffer and must report that same size, or the table stays empty.
        var taille = GetSystemFirmwareTable(SignatureRSMB, 0, null, 0);
        if (taille > 8)
        {
            var tampon = new byte[taille];
            if (GetSystemFirmwareTable(SignatureRSMB, 0, tampon, taille) == taille)
            {
                // Skips the 8-byte header, whose bytes 4 to 7 hold the table length; the table is
                // sliced only if it fits in the buffer.
                var longueur = BitConverter.ToUInt32(tampon, 4);
                if (8u + longueur <= tampon.Length)
                {
                    smb = tampon[8..(8 + (int)longueur)];
                }
            }
        }

        var fabricant = "";
        uint signature = 0;
        if (X86Base.IsSupported)
        {
            // CPUID leaf 0 gives the vendor string in EBX, EDX, ECX order, and leaf 1 EAX is the
            // signature. Elsewhere the vendor stays empty, so Composants skips processeur.
            var (_, ebx, ecx, edx) = X86Base.CpuId(0, 0);
            var flux = new byte[12];
            BitConverter.GetBytes(ebx).CopyTo(flux, 0);
            BitConverter.GetBytes(edx).CopyTo(flux, 4);
            BitConverter.GetBytes(ecx).CopyTo(flux, 8);
            fabricant = Encoding.ASCII.GetString(flux).TrimEnd('\0');
            var (brut, _, _, _) = X86Base.CpuId(1, 0);
            signature = (uint)brut;
        }

        uint? serie = null;
        // The drive root of the Windows folder, e.g. "C:\"; only the serial is requested, so the
        // name buffers are null with size 0.
        var racine = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        if (!string.IsNullOrEmpty(racine) && GetVolumeInformationW(racine, null, 0, out var s, out _, out _, null, 0))
        {
            serie = s;
        }

        return new ValeursBrutes
        {
            MachineGuid = machineGuid,
            Smbios = smb,
            FabricantProcesseur = fabricant,
            SignatureProcesseur = signature,
            SerieVolume = serie
        };
    }

    public static (string Empreinte, List<Composant> Composants) DeCePc()
    {
        // Any other OS yields an empty list, whose fingerprint is the hash of "VE1|".
        var l = OperatingSystem.IsWindows() ? Composants(ValeursDeCePc())
            : OperatingSystem.IsMacOS() ? ComposantsMac(ValeursDeCeMac())
            : OperatingSystem.IsLinux() ? ComposantsLinux(ValeursDeCeLinux())
            : [];
        return (EmpreinteDe(l), l);
    }

    /// <summary>
    /// The same CPUID reading as ValeursDeCePc; it returns ("", 0) when X86Base is unsupported.
    /// </summary>
    private static (string, uint) Cpuid()
    {
        if (!X86Base.IsSupported)
        {
            return ("", 0);
        }
        var (_, ebx, ecx, edx) = X86Base.CpuId(0, 0);
        var fab = new byte[12];
        BitConverter.GetBytes(ebx).CopyTo(fab, 0);
        BitConverter.GetBytes(edx).CopyTo(fab, 4);
        BitConverter.GetBytes(ecx).CopyTo(fab, 8);
        var (signature, _, _, _) = X86Base.CpuId(1, 0);
        return (Encoding.ASCII.GetString(fab).TrimEnd('\0'), (uint)signature);
    }

    /// <summary>
    /// A missing file, an I/O error or denied access all give "".
    /// </summary>
    private static string LireOuVide(string chemin)
    {
        try
        {
            return File.Exists(chemin) ? File.ReadAllText(chemin) : "";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    /// <summary>
    /// Follows a symlink chain to its final target or makes a plain path absolute; on errors, or if
    /// nothing resolves, it returns the path unchanged.
    /// </summary>
    private static string CheminReel(string chemin)
    {
        try
        {
            var fichier = new FileInfo(chemin);
            return fichier.LinkTarget == null
                ? Path.GetFullPath(chemin)
                : fichier.ResolveLinkTarget(true)?.FullName ?? chemin;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return chemin;
        }
    }

    [SupportedOSPlatform("linux")]
    public static ValeursLinux ValeursDeCeLinux()
    {
        // The second file is tried only when the first is missing, empty or unreadable.
        var identifiant = LireOuVide("/etc/machine-id");
        if (identifiant.Length == 0)
        {
            identifiant = LireOuVide("/var/lib/dbus/machine-id");
        }

        var (fabricant, signature) = Cpuid();

        // Link names, sorted ordinally so that the same link matches first on every run, with
        // hidden entries skipped.
        var symliens = Directory.Exists("/dev/disk/by-uuid")
            ? Directory
                .GetFileSystemEntries("/dev/disk/by-uuid")
                .Select(Path.GetFileName)
                .Where(n => n != null && !n.StartsWith('.'))
                .Select(n => n!)
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList()
            : [];

        var volume = "";
        if (RacineDe(LireOuVide("/proc/self/mountinfo")) is (var brute, var majMin))
        {
            var reel = brute.Length > 0 ? CheminReel(brute) : "";

            // The first try matches a link whose resolved target equals the resolved root source;
            // the reel length test keeps an empty source from matching.
            volume = symliens.FirstOrDefault(n => reel.Length > 0 && CheminReel(Path.Combine("/dev/disk/by-uuid", n)) == reel) ?? "";
            if (volume.Length == 0)
            {
                // Fallback: compare each link target's /sys/class/block/<name>/dev text, e.g.
                // "8:2", with the major:minor from mountinfo.
                volume = symliens.FirstOrDefault(n =>
                    LireOuVide(Path.Combine("/sys/class/block", Path.GetFileName(CheminReel(Path.Combine("/dev/disk/by-uuid", n))), "dev")).Trim() == majMin
                ) ?? "";
            }
        }

        return new ValeursLinux
        {
            MachineId = identifiant,
            FabricantProcesseur = fabricant,
            SignatureProcesseur = signature,
            VolumeUuid = volume
        };
    }

    [SupportedOSPlatform("macos")]
    public static ValeursMac ValeursDeCeMac()
    {
        // Extracts the quoted value from a "name" = "value" line, or "" if there is none.
        string Propriete(string nom, string sortie)
        {
            var m = Regex.Match(sortie, $"\"{nom}\" = \"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : "";
        }

        var sortie = "";
        try
        {
            // If ioreg cannot start, sortie stays empty, so both properties are "" and their
            // components are dropped.
            using var processus = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "/usr/sbin/ioreg",
                Arguments = "-rd1 -c IOPlatformExpertDevice",
                RedirectStandardOutput = true,
                UseShellExecute = false
            });
            if (processus != null)
            {
                // Output is read to the end before waiting, so a full pipe cannot stall the child;
                // the wait is capped at 10 seconds.
                sortie = processus.StandardOutput.ReadToEnd();
                processus.WaitForExit(10000);
            }
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
        }

        var brand = "";
        nuint longueur = 0;
        // The first call gets the size and the second fills the buffer; the text is cut at the
        // first NUL.
        if (SysctlByName("machdep.cpu.brand_string", null, ref longueur, nint.Zero, 0) == 0 && longueur > 0)
        {
            var valeur = new byte[(int)longueur];
            if (SysctlByName("machdep.cpu.brand_string", valeur, ref longueur, nint.Zero, 0) == 0)
            {
                var fin = Array.IndexOf(valeur, (byte)0);
                brand = Encoding.UTF8.GetString(valeur, 0, fin >= 0 ? fin : valeur.Length);
            }
        }

        return new ValeursMac
        {
            PlateformeUuid = Propriete("IOPlatformUUID", sortie),
            NumeroSerie = Propriete("IOPlatformSerialNumber", sortie),
            NomProcesseur = brand
        };
    }

    /// <summary>
    /// Returns 0 on success; a null value buffer requests only the size.
    /// </summary>
    [DllImport("libc", EntryPoint = "sysctlbyname")]
    private static extern int SysctlByName(
        string nom, byte[]? valeur, ref nuint taille, nint nouvelle, nuint tailleNouvelle);
}
