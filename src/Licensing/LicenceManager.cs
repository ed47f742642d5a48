/*
 * Keeps a local licence as the single row with id 1 of the licence table, plus a machine
 * identifier held in a text file. Initialize creates the trial row once. GetStatus reads that row,
 * counts products and returns a LicenceStatus; the Verifier guards turn an invalid status into
 * LicenceBloqueeException. Activer checks an ECDSA signature over the machine identifier against
 * the embedded public key, then marks the row active. Every method opens its own connection
 * through Database.GetConnection, so Database.Initialize must have created the tables first.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SyvaLor.Data;
using Microsoft.Data.Sqlite;

namespace SyvaLor.Licensing;

/// <summary>
/// Gestion de la licence : période d'essai avec quotas, puis activation
/// par une clé signée liée à la machine.
/// </summary>
public static class LicenceManager
{
    /// <summary>
    /// Quotas block on reaching the limit (&gt;=). With 19 documents counted the trial is still
    /// valid, and at 20 it is blocked. With 5 products it is blocked.
    /// </summary>
    private const int EssaiJours = 7;
    private const int EssaiDocumentsMax = 20;
    private const int EssaiProduitsMax = 5;

    // Clé PUBLIQUE ECDSA P-256, utilisée uniquement pour vérifier les clés d'activation.
    private const string ClePubliqueBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEuO2xyWlgoZza1BkxAnLLFZt5A6xqK7P6b9mnpUoiHyqntFtFG6W4DfVPhm9ytvtLazg1siAjAR78ynxVERrRdA==";

    public static void Initialize()
    {
        using var conn = Database.GetConnection();
        conn.Open();

        using var checkCmd = conn.CreateCommand();
        checkCmd.CommandText = "SELECT COUNT(*) FROM licence WHERE id = 1";
        // An existing row means the trial has already started, so its start and end dates are
        // never reset on later calls.
        if ((long)checkCmd.ExecuteScalar()! > 0) return;

        var machineId = GetOrCreateMachineId();
        // The end date is computed in UTC and stored in round-trip "o" format, which GetStatus
        // parses with RoundtripKind so it compares directly with DateTime.UtcNow.
        var essaiFin = DateTime.UtcNow.AddDays(EssaiJours);

        using var insertCmd = conn.CreateCommand();
        insertCmd.CommandText = @"INSERT INTO licence (id, machine_id, statut, essai_debut, essai_fin, documents_utilises)
VALUES (1, $machineId, 'essai', datetime('now'), $essaiFin, 0)";
        insertCmd.Parameters.AddWithValue("$machineId", machineId);
        insertCmd.Parameters.AddWithValue("$essaiFin", essaiFin.ToString("o"));
        insertCmd.ExecuteNonQuery();
    }

    // -----------------------------------------------------------------------
    // Empreinte machine
    // -----------------------------------------------------------------------
    public static string GetMachineId() => GetOrCreateMachineId();

    private static string GetOrCreateMachineId()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SyvaLor");
        var path = Path.Combine(dir, "machine.id");
        // An existing file is reused, trimmed of surrounding whitespace, and a new GUID is written
        // only when the file is absent. Activation signatures are checked against this exact
        // string, so a different identifier makes a stored key fail verification.
        if (File.Exists(path)) return File.ReadAllText(path).Trim();

        var id = Guid.NewGuid().ToString();
        Directory.CreateDirectory(dir);
        File.WriteAllText(path, id);
        return id;
    }

    // -----------------------------------------------------------------------
    // Statut
    // -----------------------------------------------------------------------

    /// <summary>
    /// Calcule le statut : licence active, ou essai avec jours et quotas restants.
    /// </summary>
    public static LicenceStatus GetStatus()
    {
        using var conn = Database.GetConnection();
        conn.Open();

        DateTime? essaiFin;
        int documentsUtilises;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT statut, essai_fin, documents_utilises FROM licence WHERE id = 1";
            using var reader = cmd.ExecuteReader();

            // Without the id 1 row the status is neither valid nor in trial, and the reason is
            // "non_initialisee".
            if (!reader.Read()) return new LicenceStatus(false, false, 0, 0, 0, "non_initialisee");

            // An activated licence returns at once, with no expiry or quota checks.
            if (reader.GetString(0) == "active") return new LicenceStatus(true, false, 0, 0, 0, null);

            // A NULL end date means the trial never expires, and JoursRestants then reports 0.
            essaiFin = reader.IsDBNull(1)
                ? (DateTime?)null
                : DateTime.Parse(reader.GetString(1), null, System.Globalization.DateTimeStyles.RoundtripKind);
            documentsUtilises = reader.GetInt32(2);
        }

        var produitsUtilises = CompterProduits(conn);

        var essaiExpire = essaiFin.HasValue && DateTime.UtcNow > essaiFin.Value;
        var quotaDocumentsAtteint = documentsUtilises >= EssaiDocumentsMax;
        var quotaProduitsAtteint = produitsUtilises >= EssaiProduitsMax;

        if (essaiExpire || quotaDocumentsAtteint || quotaProduitsAtteint)
        {
            // When several limits are hit at once, the reason is chosen in this order: expiry
            // first, then documents, then products.
            var raison = essaiExpire
                ? "essai_expire"
                : quotaDocumentsAtteint
                    ? "quota_documents_atteint"
                    : "quota_produits_atteint";
            return new LicenceStatus(false, true, 0, 0, 0, raison);
        }

        // Rounds partial days up. For example, 2.1 days left gives 3. Math.Max keeps the result at
        // zero or above.
        var jours = essaiFin.HasValue
            ? Math.Max(0, (int)Math.Ceiling((essaiFin.Value - DateTime.UtcNow).TotalDays))
            : 0;

        return new LicenceStatus(
            Valide: true,
            EnEssai: true,
            JoursRestants: jours,
            DocumentsRestants: EssaiDocumentsMax - documentsUtilises,
            ProduitsRestants: EssaiProduitsMax - produitsUtilises,
            Raison: null);
    }

    private static int CompterProduits(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM produits";
        // SQLite returns COUNT(*) as a long, so it is unboxed as long before narrowing to int.
        return (int)(long)cmd.ExecuteScalar()!;
    }

    // -----------------------------------------------------------------------
    // Activation
    // -----------------------------------------------------------------------

    /// <summary>
    /// Vérifie la signature ECDSA de <paramref name="cleActivation"/> par
    /// rapport au MachineId, puis active la licence. Seule la clé publique
    /// est embarquée côté client.
    /// </summary>
    public static (bool Succes, string? Erreur) Activer(string cleActivation)
    {
        // Removes all whitespace so keys pasted across several lines still decode. The stripped
        // text is what gets stored in cle_activation.
        var signatureBase64 = new string(cleActivation.Where(c => !char.IsWhiteSpace(c)).ToArray());
        byte[] signature;
        try { signature = Convert.FromBase64String(signatureBase64); }
        catch (FormatException) { return (false, "Clé de licence invalide (format incorrect)."); }

        // Verification happens before any write, so a rejected key leaves the licence row
        // unchanged.
        if (!SignatureValide(signature))
            return (false, "Clé de licence invalide pour cette machine.");

        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE licence SET statut = 'active', cle_activation = $cle, activee_le = datetime('now') WHERE id = 1";
        cmd.Parameters.AddWithValue("$cle", signatureBase64);
        cmd.ExecuteNonQuery();
        return (true, null);
    }

    private static bool SignatureValide(byte[] signature)
    {
        try
        {
            // Any exception, such as a malformed key or a signature of the wrong length, is caught
            // and reported as invalid. VerifyData hashes the UTF-8 bytes of the machine identifier
            // with SHA-256.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ClePubliqueBase64), out _);
            var machineIdBytes = Encoding.UTF8.GetBytes(GetOrCreateMachineId());
            return ecdsa.VerifyData(machineIdBytes, signature, HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    // -----------------------------------------------------------------------
    // Garde-fous
    // -----------------------------------------------------------------------

    public static void VerifierPeutCreerDocument()
    {
        // Both guards test only the overall validity, so reaching either quota blocks both
        // document and product creation.
        var statut = GetStatus();
        if (!statut.Valide) throw new LicenceBloqueeException(MessageBlocage(statut.Raison));
    }

    public static void VerifierPeutCreerProduit()
    {
        var statut = GetStatus();
        if (!statut.Valide) throw new LicenceBloqueeException(MessageBlocage(statut.Raison));
    }

    /// <summary>
    /// Unknown reasons such as "non_initialisee" or null fall to the generic message.
    /// </summary>
    private static string MessageBlocage(string? raison) => raison switch
    {
        "essai_expire"             => $"Période d'essai terminée ({EssaiJours} jours). Activez votre licence pour continuer.",
        "quota_documents_atteint"  => $"Quota d'essai atteint ({EssaiDocumentsMax} documents). Activez votre licence pour continuer.",
        "quota_produits_atteint"   => $"Quota d'essai atteint ({EssaiProduitsMax} produits). Activez votre licence pour continuer.",
        _                          => "Licence invalide : impossible de continuer.",
    };

    /// <summary>
    /// Incrémente de 1 le compteur de documents utilisés.
    /// </summary>
    public static void IncrementerDocumentsUtilises()
    {
        // Adds one without checking the quota. The counter only affects GetStatus, which blocks
        // once it reaches EssaiDocumentsMax.
        using var conn = Database.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE licence SET documents_utilises = documents_utilises + 1 WHERE id = 1";
        cmd.ExecuteNonQuery();
    }
}
