/*
 * Hacher derives 32 bytes with PBKDF2-SHA256 from a new 16-byte random salt, using 100,000
 * iterations. It writes the iteration count and the salt into the stored string. Verifier reads
 * them back through Decouper, so each stored hash is checked with its own iteration count.
 */
using System.Security.Cryptography;
using System.Text;
namespace SyvaLor.Services;

/// <summary>
/// Hachage des mots de passe (PBKDF2-SHA256 salé), au format « pbkdf2$iterations$sel$hash ».
/// Un mot de passe initial stocké en clair est encore accepté : il impose alors un changement.
/// </summary>
public static class MotDePasse
{
    private const string Prefixe = "pbkdf2";
    private const int Iterations = 100_000;
    private const int TailleSel = 16;
    private const int TailleHash = 32;

    public static string Hacher(string motDePasse)
    {
        byte[] sel = RandomNumberGenerator.GetBytes(TailleSel);
        byte[] hash = Deriver(motDePasse, sel, Iterations);
        return $"{Prefixe}${Iterations}${Convert.ToBase64String(sel)}${Convert.ToBase64String(hash)}";
    }

    public static bool EstHache(string? hash) => Decouper(hash) != null;

    public static bool Verifier(string motDePasse, string? hash)
    {
        if (string.IsNullOrEmpty(hash)) return false;
        // Any value Decouper rejects is compared byte for byte as UTF-8 text, in constant time.
        if (Decouper(hash) is not var (iterations, sel, attendu))
        {
            // Mot de passe initial, non haché.
            return CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(motDePasse), Encoding.UTF8.GetBytes(hash));
        }
        // The salt and iteration count come from the stored string, not from the constants above.
        return CryptographicOperations.FixedTimeEquals(Deriver(motDePasse, sel, iterations), attendu);
    }

    private static byte[] Deriver(string motDePasse, byte[] sel, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(motDePasse, sel, iterations, HashAlgorithmName.SHA256, TailleHash);

    private static (int Iterations, byte[] Sel, byte[] Hash)? Decouper(string? hash)
    {
        var parties = hash?.Split('$');
        // A valid value splits into exactly four parts: the prefix, an integer count, and two
        // Base64 fields; anything else returns null.
        if (parties is not { Length: 4 } || parties[0] != Prefixe || !int.TryParse(parties[1], out int iterations))
            return null;
        try { return (iterations, Convert.FromBase64String(parties[2]), Convert.FromBase64String(parties[3])); }
        catch (FormatException) { return null; }
    }
}
