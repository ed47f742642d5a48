namespace SyvaLor.Licensing;

/// <summary>
/// Statut de licence calculé à partir de la ligne de licence locale.
/// </summary>
public record LicenceStatus(
    bool Valide,
    bool EnEssai,
    int JoursRestants,
    int DocumentsRestants,
    int ProduitsRestants,
    string? Raison);
