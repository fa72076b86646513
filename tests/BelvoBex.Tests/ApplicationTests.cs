/*
 * Tests the application's process-level services: the file lock that keeps one window open, the
 * error journal with its size rollover and the messages shown to the user, the burst count of
 * repeated errors, how file errors are worded, and the machine fingerprint with its Linux sources.
 * Every file is made under a fresh Essai folder, so nothing lands in the real home.
 */
using System.Security.Cryptography;
using System.Text;
using BelvoBex.Licence;

namespace BelvoBex.Tests;

public class ApplicationTests
{
    [Fact]
    public void Une_seule_fenetre_a_la_fois()
    {
        var verrou = Path.Combine(Essai.Dossier(), InstanceUnique.NomFichier);
        // A zero wait takes the lock at once or gives up. The next attempt waits 300 ms and still
        // gets null while the first handle is held. Once that handle is disposed, a new take
        // succeeds.
        var premiere = InstanceUnique.PrendreFichier(verrou, TimeSpan.Zero);
        Assert.NotNull(premiere);
        Assert.Null(InstanceUnique.PrendreFichier(verrou, TimeSpan.FromMilliseconds(300)));
        premiere.Dispose();
        using var relance = InstanceUnique.PrendreFichier(verrou, TimeSpan.Zero);
        Assert.NotNull(relance);
    }

    [Fact]
    public void Une_erreur_est_notee_et_dite_avec_l_endroit_du_detail()
    {
        var fichier = Path.Combine(Essai.Dossier(), "journal", JournalApplication.NomFichier);
        var erreur = new AggregateException(new InvalidOperationException("la cause"));
        // Noter returns the path it wrote to. The test never creates the "journal" subfolder, yet
        // the file is there afterwards. With the Unix epoch as the instant, the line opens with
        // that time in UTC with a Z, then the source in brackets and the version.
        Assert.Equal(fichier, JournalApplication.Noter("interface", erreur, "1.1.0", fichier, DateTimeOffset.UnixEpoch));
        Assert.StartsWith("1970-01-01 00:00:00Z [interface] BelvoBex 1.1.0 — ", File.ReadAllText(fichier));
        Assert.Contains("la cause", File.ReadAllText(fichier));

        // Au-delà de sa taille, le journal passe à sa sauvegarde et repart à neuf.
        File.AppendAllText(fichier, new string('x', (int)JournalApplication.OctetsMax));
        // Padding by OctetsMax characters pushes the file past its limit. This call therefore
        // moves the old content, still opening with the 1970 line, to NomFichierPrecedent beside
        // it, and the new file carries the [fil] entry.
        JournalApplication.Noter("fil", erreur, "1.1.0", fichier);
        Assert.StartsWith("1970-01-01", File.ReadAllText(Path.Combine(Path.GetDirectoryName(fichier)!, JournalApplication.NomFichierPrecedent)));
        Assert.Contains("[fil]", File.ReadAllText(fichier));

        // The text shows the inner exception's message, not the aggregate's. With true, it
        // announces the close and names the journal path.
        Assert.Equal($"BelvoBex doit se fermer après une erreur inattendue : la cause\nLe détail est noté dans {fichier}.",
            JournalApplication.Message(erreur, fichier, true));
        // Noting under a path whose parent is a file cannot succeed. Message takes what Noter
        // returns as "not noted", and with false it keeps the app open.
        Assert.EndsWith("Le détail n'a pas pu être noté.\nL'application reste ouverte ; si l'erreur revient, relance-la.",
            JournalApplication.Message(erreur, JournalApplication.Noter("fil", erreur, "1.1.0", Path.Combine(fichier, "dessous.log")), false));
    }

    [Fact]
    public void Cinq_erreurs_en_trente_secondes_font_une_rafale()
    {
        var rafale = new RafaleErreurs();
        var t = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Five errors at 0, 10, 20, 31 and 40 s never reach a burst. A sixth at 40 s gives five
        // within 30 s: 10, 20, 31, 40 and 40.
        Assert.DoesNotContain(true, new[] { 0, 10, 20, 31, 40 }.Select(s => rafale.Noter(t.AddSeconds(s))));
        // Celle d'il y a 30 secondes tout juste compte encore.
        Assert.True(rafale.Noter(t.AddSeconds(40)));
    }

    [Fact]
    public void Une_erreur_de_fichier_se_dit_par_sa_raison_celle_de_la_bibliotheque_telle_quelle()
    {
        // The library text goes in parentheses with its trailing period and space dropped, after a
        // phrase the test ties to this HResult.
        Assert.Equal("L'opération n'a pas abouti : le disque est plein (No space left).",
            Erreurs.Message(new IOException("No space left. ", -2147024784)));
        // The exception SauvegarderDans throws for a fresh Essai X-Plane is one whose message
        // Erreurs.Message passes through unchanged.
        var propre = Assert.Throws<InvalidOperationException>(() =>
            SauvegardeReglages.SauvegarderDans(Essai.XPlane(), Path.Combine(Essai.Dossier(), "r.zip"), DateTime.UtcNow, "PC"));
        Assert.Equal(propre.Message, Erreurs.Message(propre));
    }

    [Fact]
    public void L_empreinte_de_ce_PC_est_stable_et_hache_chaque_composant_sous_son_nom()
    {
        // Two calls must agree, and EmpreinteDe must rebuild the same fingerprint from the
        // components alone.
        var (empreinte, composants) = Empreinte.DeCePc();
        Assert.Equal(empreinte, Empreinte.DeCePc().Empreinte);
        Assert.Equal(empreinte, Empreinte.EmpreinteDe(composants));
        // Each component hash is lowercase-hex SHA-256 over the ASCII prefix VE1|name| followed by
        // the raw value bytes.
        Assert.All(composants, c => Assert.Equal(
            Convert.ToHexStringLower(SHA256.HashData([.. Encoding.ASCII.GetBytes($"VE1|{c.Nom}|"), .. c.Valeur])), c.Hache));
        // A machine_id component exists exactly when /etc/machine-id holds 32 characters after
        // trimming. Otherwise id is empty and none may appear.
        var id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
        Assert.Equal(id.Length == 32, composants.Any(c => c.Nom == "machine_id" && Encoding.ASCII.GetString(c.Valeur) == id));
    }

    [Fact]
    public void Les_identifiants_Linux_vides_ou_de_remplissage_ne_comptent_pas()
    {
        // Lus feeds ComposantsLinux with given values instead of system reads, and returns the
        // name and value pairs as text.
        List<(string, string)> Lus(string id, string volume) => Empreinte.ComposantsLinux(new ValeursLinux { MachineId = id, VolumeUuid = volume })
            .Select(c => (c.Nom, Encoding.ASCII.GetString(c.Valeur))).ToList();
        // The id is trimmed and lowercased and the volume lowercased, with machine_id first.
        Assert.Equal([("machine_id", "3d1219c7c4c5404aaa1f6d2a48adfda4"), ("volume_systeme", "1a2b-3c4d")], Lus(" 3D1219C7C4C5404AAA1F6D2A48ADFDA4\n", "1A2B-3C4D"));
        // All-zero filler yields nothing; so does an id shorter than 32 characters with an empty
        // volume.
        Assert.Empty(Lus(new string('0', 32), "0000-0000"));
        Assert.Empty(Lus("3d1219c7c4c5404aaa1f6d2a48adfd", ""));
        // La source de la racine : le dernier montage sur « / », ses espaces déséchappés.
        Assert.Equal("/dev/disk b", Empreinte.SourceDeLaRacine(
            "22 1 8:2 / / rw shared:1 - ext4 /dev/sda2 rw\n23 22 8:4 / /home rw - ext4 /dev/sda4 rw\n25 22 8:3 / / rw - ext4 /dev/disk\\040b rw\n"));
    }
}
