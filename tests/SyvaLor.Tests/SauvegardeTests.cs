/*
 * Tests backup and restore: an archive brings back both the database and the product images, while
 * an archive without the expected content, or with another SQLite database, is refused and the
 * live data is kept.
 */
using System.IO.Compression;
using SyvaLor.Data;
using SyvaLor.Models;
using SyvaLor.Services;

namespace SyvaLor.Tests;

public class SauvegardeTests : Base
{
    [Fact]
    public void Sauvegarde_PuisRestauration_RetrouveDonneesEtImages()
    {
        // Enregistrer decodes with WPF, which does not run here: the picture is put in place directly.
        string logo = "logo-test.png";
        Directory.CreateDirectory(ImagesProduits.Dossier);
        // Only the file's existence is checked after the restore.
        File.WriteAllBytes(ImagesProduits.CheminComplet(logo)!, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        Repository.SaveSociete(new Societe { Nom = "Avant", LogoPath = logo });

        string archive = Path.Combine(Path.GetTempPath(), Sauvegarde.NomFichierPropose());
        Assert.Equal(1, Sauvegarde.Creer(archive));

        Repository.SaveSociete(new Societe { Nom = "Après" });
        // Both the data and the image change after the backup, so the restore has to bring both
        // back.
        File.Delete(ImagesProduits.CheminComplet(logo)!);
        Sauvegarde.Restaurer(archive);

        Assert.Equal("Avant", Repository.GetSociete()!.Nom);
        Assert.True(File.Exists(ImagesProduits.CheminComplet(logo)));
    }

    [Fact]
    public void Restauration_RefuseUnFichierQuiNEstPasUneSauvegarde()
    {
        Repository.SaveSociete(new Societe { Nom = "Intacte" });
        string archive = Path.Combine(Path.GetTempPath(), "autre-" + Guid.NewGuid().ToString("N") + Sauvegarde.Extension);
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            zip.CreateEntry("notes.txt");
        // An archive holding only an unrelated file is refused.
        Assert.Throws<InvalidOperationException>(() => Sauvegarde.Restaurer(archive));

        // Une base SQLite étrangère est refusée avant de remplacer la base en service.
        string etrangere = Path.Combine(Path.GetTempPath(), "etrangere-" + Guid.NewGuid().ToString("N") + ".db");
        // Pooling=False releases the file when the connection closes, so the archive can read it.
        using (var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={etrangere};Pooling=False"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // This database has a ventes table, yet it is still refused.
            cmd.CommandText = "CREATE TABLE ventes (id INTEGER)";
            cmd.ExecuteNonQuery();
        }
        // Opening a zip in Create mode fails if the file already exists, so the old archive is
        // deleted first.
        File.Delete(archive);
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            zip.CreateEntryFromFile(etrangere, "dallelin.db");
        Assert.Throws<InvalidOperationException>(() => Sauvegarde.Restaurer(archive));
        // After the refusal, the live database is unchanged.
        Assert.Equal("Intacte", Repository.GetSociete()!.Nom);
    }
}
