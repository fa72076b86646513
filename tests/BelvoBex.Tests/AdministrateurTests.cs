/*
 * Tests the two checks in Administrateur. One reads and clears the RunAsUser bit at offset 0x14 of
 * a bare .lnk header written to a test folder. The other, Refus740, keeps only launcher log lines
 * dated from the launch time and finds a standalone 740 after the 19-character timestamp.
 */
using BelvoBex.Licence;

namespace BelvoBex.Tests;

public class AdministrateurTests
{
    /// <summary>Un .lnk réduit à son en-tête Shell Link : taille 0x4C, puis LinkFlags à 0x14.</summary>
    private static string Raccourci(int drapeaux)
    {
        var entete = new byte[0x4C];
        entete[0] = 0x4C;
        BitConverter.GetBytes(drapeaux).CopyTo(entete, 0x14);
        var lnk = Path.Combine(Essai.Dossier(), "X-Plane.lnk");
        File.WriteAllBytes(lnk, entete);
        return lnk;
    }

    [Fact]
    public void Le_drapeau_RunAs_d_un_raccourci_se_lit_et_se_retire_seul()
    {
        var lnk = Raccourci(0x2000 | 0x1 | 0x4);
        Assert.True(Administrateur.RaccourciEnAdministrateur(lnk));
        Administrateur.RetirerDrapeauRunAs(lnk);
        Assert.False(Administrateur.RaccourciEnAdministrateur(lnk));
        // Only bit 0x2000 is cleared; the other flags, 0x1 and 0x4, are still at offset 0x14 after
        // the rewrite.
        Assert.Equal(0x1 | 0x4, BitConverter.ToInt32(File.ReadAllBytes(lnk), 0x14));
        Assert.False(Administrateur.RaccourciEnAdministrateur(Raccourci(0x1)));
    }

    [Fact]
    public void Refus740_ne_compte_que_les_lignes_datees_depuis_le_lancement()
    {
        var depuis = new DateTime(2026, 12, 14, 10, 0, 0);
        string[] avant = ["2026-12-14 09:59:59 CreateProcess X-Plane.exe error=740"];
        // The 09:00:00 line is before depuis and has no 740. The second line is dated exactly at
        // depuis and still counts, because the check is date >= depuis.
        string[] apres = ["2026-12-14 09:00:00 start", "2026-12-14 10:00:00 CreateProcess X-Plane.exe error=740"];
        Assert.False(Administrateur.Refus740(avant, depuis));
        Assert.True(Administrateur.Refus740(apres, depuis));
        // This line is dated after depuis, but the text after the first 19 characters holds no
        // 740. The digits of 10:07:40 sit inside the timestamp, which Erreur740 never searches.
        Assert.False(Administrateur.Refus740(["2026-12-14 10:07:40 start ok"], depuis));
        Assert.False(Administrateur.Refus740(null, depuis));
    }
}
