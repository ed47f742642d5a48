/*
 * Backs up and restores data as a zip holding a snapshot of the SQLite database plus the product
 * image files under an images/ prefix. Creer snapshots into a unique temporary file, writes the
 * archive and returns how many images it added. Restaurer validates the archived database before
 * copying it over the live file, then extracts the images. Temporary files are deleted in finally
 * blocks.
 */
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using SyvaLor.Data;
using Microsoft.Data.Sqlite;
namespace SyvaLor.Services;
public static class Sauvegarde
{
    public const string Extension = ".dallelinbackup";
    public const string FiltreFichiers = "Sauvegarde Dallelin (*.dallelinbackup)|*.dallelinbackup";
    private const string EntreeBase = "dallelin.db";
    private const string PrefixeImages = "images/";
    
    public static string NomFichierPropose()
        => $"dallelin-{DateTime.Now:yyyy-MM-dd-HHmm}{Extension}";
    
    public static int Creer(string cheminArchive)
    {
        string temp = Path.Combine(Path.GetTempPath(), $"dallelin-backup-{Guid.NewGuid():N}.db");
        try
        {
            ExporterBase(temp);
            // ZipArchiveMode.Create needs a file that does not exist yet, so any earlier archive
            // at that path is removed first.
            if (File.Exists(cheminArchive))
            {
                File.Delete(cheminArchive);
            }

            int images = 0;
            using (var archive = ZipFile.Open(cheminArchive, ZipArchiveMode.Create))
            {
                archive.CreateEntryFromFile(temp, EntreeBase, CompressionLevel.Optimal);
                if (Directory.Exists(ImagesProduits.Dossier))
                {
                    foreach (string image in Directory.GetFiles(ImagesProduits.Dossier))
                    {
                        archive.CreateEntryFromFile(image, PrefixeImages + Path.GetFileName(image),
                            CompressionLevel.Optimal);
                        images++;
                    }
                }
            }
            return images;
        }
        finally
        {
            SupprimerAuMieux(temp);
        }
    }
    
    public static void Restaurer(string cheminArchive)
    {
        using var archive = ZipFile.OpenRead(cheminArchive);
        var entree = archive.GetEntry(EntreeBase)
            ?? throw new InvalidOperationException(
                "Ce fichier n'est pas une sauvegarde Dallelin valide (base de données absente).");

        // Pooled connections can keep the database file open; clearing the pools lets File.Copy
        // overwrite it.
        SqliteConnection.ClearAllPools();

        string temp = Path.Combine(Path.GetTempPath(), $"dallelin-restore-{Guid.NewGuid():N}.db");
        entree.ExtractToFile(temp, overwrite: true);
        try
        {
            // If the check throws, the live database and images are left untouched.
            VerifierBase(temp);
            File.Copy(temp, Database.DbPath, overwrite: true);
            // The old database's write-ahead log and shared-memory files are removed so SQLite
            // does not open the restored file together with them.
            SupprimerSiPresent(Database.DbPath + "-wal");
            SupprimerSiPresent(Database.DbPath + "-shm");

            // Images are overwritten by name; files that are not in the archive stay in the
            // folder.
            RestaurerImages(archive);
        }
        finally
        {
            SupprimerAuMieux(temp);
        }
    }
    
    private static void ExporterBase(string destination)
    {
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // VACUUM INTO writes a compact copy of the open database to a file that must not already
        // exist, which the GUID-based temp name ensures.
        cmd.CommandText = "VACUUM INTO $destination";
        cmd.Parameters.AddWithValue("$destination", destination);
        cmd.ExecuteNonQuery();
    }
    
    private static void VerifierBase(string chemin)
    {
        // Read-only and without pooling, so no handle stays open and the temp file can be deleted
        // afterwards.
        using var conn = new SqliteConnection($"Data Source={chemin};Mode=ReadOnly;Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' "
            + "AND name IN ('ventes','produits','societe')";
        int trouvees = Convert.ToInt32(cmd.ExecuteScalar());
        // The IN list names three distinct tables, so a count below 3 means at least one is
        // missing.
        if (trouvees < 3)
        {
            throw new InvalidOperationException("La base contenue dans cette sauvegarde ne correspond pas à SyvaLor.");
        }
    }
    
    private static void RestaurerImages(ZipArchive archive)
    {
        Directory.CreateDirectory(ImagesProduits.Dossier);
        foreach (var entree in archive.Entries)
        {
            if (!entree.FullName.StartsWith(PrefixeImages, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Keeps only the file name, so subfolders inside images/ are flattened; a directory
            // entry ends in a slash and yields an empty name.
            string nomFichier = Path.GetFileName(entree.FullName);
            if (string.IsNullOrEmpty(nomFichier))
            {
                continue;
            }
            entree.ExtractToFile(Path.Combine(ImagesProduits.Dossier, nomFichier), overwrite: true);
        }
    }

    private static void SupprimerSiPresent(string chemin)
    {
        if (File.Exists(chemin)) File.Delete(chemin);
    }

    private static void SupprimerAuMieux(string chemin)
    {
        try { SupprimerSiPresent(chemin); } catch { /* fichier verrouillé : le système nettoiera */ }
    }
}
